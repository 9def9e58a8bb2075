namespace DvergrSkyTram;

/// <summary>
/// The line's geography: shortest routes between Tram Nodes over the cables that
/// join them, what a span costs in Core Fuel, and how far a span sags.
///
/// Everything here takes plain arrays and holds no state; nothing is allocated per
/// call except the returned path.
/// </summary>
public static class TramRouter
{
    /// <summary>The outcome of <see cref="Route"/>.</summary>
    public enum RouteResult
    {
        /// <summary>A route was found.</summary>
        Ok,
        /// <summary>Both endpoints are on the line and there is no run of cables between them</summary>
        NoPath,
        /// <summary>Not enough to look at - a null array, a non-positive count, mismatched
        /// edge arrays, or an endpoint outside <c>nodeCount</c>.</summary>
        BadInput,
        /// <summary>Asked about one node. Distinct from <see cref="Ok"/> so a caller that
        /// mistakes "where am I" for "where are you going" finds out.</summary>
        SameNode
    }

    /// <summary>
    /// How much Core Fuel it costs to carry the given metres of span, rounded <i>up</i>
    /// to a whole bar. Never negative; zero when either input is not positive.
    /// </summary>
    public static int CoresForMetres(float metres, float fuelPerKm)
    {
        if (fuelPerKm <= 0f || metres <= 0f) { return 0; }
        // The 0.0001 subtracted first keeps float noise from rounding an exact result up: 500 m at
        // 2 per km is 1.0, which stays 1 and does not become 2.
        int cores = (int)System.Math.Ceiling(metres / 1000f * fuelPerKm - 0.0001f);
        return cores >= 0 ? cores : 0;
    }

    /// <summary>
    /// The metres that one bar of Core Fuel buys at this rate.
    ///
    /// <see cref="float.MaxValue"/> when the line is free (<c>fuelPerKm</c> is not
    /// positive), rather than dividing by zero.
    /// </summary>
    public static float MetresPerCore(float fuelPerKm)
    {
        if (fuelPerKm <= 0f) { return float.MaxValue; }
        return 1000f / fuelPerKm;
    }

    /// <summary>
    /// The downward offset on a span's axis at <paramref name="t"/> (0 at node A, 1 at
    /// node B), where <paramref name="spanMetres"/> is measured between the two nodes
    /// that bound the span.
    /// </summary>
    public static float SagOffset(float t, float sagFraction, float spanMetres)
    {
        if (spanMetres <= 0f) { return 0f; }

        // t is clamped only for the sag, so both ends stay at zero droop.
        float u = t < 0f ? 0f : t > 1f ? 1f : t;

        // The parabola peaks at mid-span and lifts back to zero at both ends.
        return -4f * sagFraction * u * (1f - u) * spanMetres;
    }

    /// <summary>
    /// The point at <paramref name="t"/> along the span from <paramref name="a"/> to
    /// <paramref name="b"/>, lowered by the span's sag, written into
    /// <paramref name="into"/>. Bad arrays give the origin.
    /// </summary>
    public static void PointOnSpan(
        float[] a,
        float[] b,
        float t,
        float sagFraction,
        float[] into)
    {
        if (into == null || into.Length < 3
            || a == null || b == null || a.Length < 3 || b.Length < 3)
        {
            if (into != null && into.Length >= 3) { into[0] = into[1] = into[2] = 0f; }
            return;
        }

        float dx = b[0] - a[0];
        float dy = b[1] - a[1];
        float dz = b[2] - a[2];
        // The sag scales with the straight 3D span length, slope included, not with the horizontal
        // distance.
        float len = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);

        float sag = SagOffset(t, sagFraction, len);

        // The straight part uses the raw t, so a t outside 0-1 extends the line while its sag
        // stays zero.
        into[0] = a[0] + dx * t;
        into[1] = a[1] + dy * t + sag;
        into[2] = a[2] + dz * t;
    }

    /// <summary>
    /// The straight-line distance between nodes <paramref name="a"/> and <paramref
    /// name="b"/>, whose positions are stored as x, y, z triples.
    /// </summary>
    public static float Distance(float[] positions, int a, int b)
    {
        // There are no bounds checks here; callers keep a and b inside the position array.
        int i = a * 3;
        int j = b * 3;
        float dx = positions[j]     - positions[i];
        float dy = positions[j + 1] - positions[i + 1];
        float dz = positions[j + 2] - positions[i + 2];
        return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// The path from <paramref name="start"/> to <paramref name="goal"/> over the undirected
    /// graph given by <paramref name="edgeA"/>/<paramref name="edgeB"/>, weighted by the
    /// distance between the nodes at each end.
    ///
    /// Dijkstra, with a linear scan rather than a priority queue: a line has only a
    /// handful of nodes.
    ///
    /// A span at index <c>i</c> is a cable joining the nodes at <c>edgeA[i]</c> and
    /// <c>edgeB[i]</c>; a span whose far end is <c>-1</c> or out of range is skipped.
    /// </summary>
    public static int[] Route(
        int nodeCount,
        float[] positions,
        int[] edgeA,
        int[] edgeB,
        int start,
        int goal,
        out float metres,
        out int hops,
        out RouteResult result)
    {
        metres = 0f;
        hops   = 0;
        result = RouteResult.BadInput;

        if (nodeCount <= 0 || positions == null || edgeA == null || edgeB == null) { return null; }
        if (edgeA.Length != edgeB.Length)               { return null; }
        // Each node takes three floats, so the array must hold at least nodeCount·3.
        if (positions.Length < nodeCount * 3)           { return null; }
        if (start < 0 || start >= nodeCount)            { return null; }
        if (goal  < 0 || goal  >= nodeCount)            { return null; }

        if (start == goal)
        {
            // Not NoPath: there is a node, it is just not a route anywhere.
            result = RouteResult.SameNode;
            return null;
        }

        float[] dist = new float[nodeCount];
        int[]   prev = new int[nodeCount];
        bool[]  done = new bool[nodeCount];
        for (int i = 0; i < nodeCount; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
        dist[start] = 0f;

        for (int round = 0; round < nodeCount; round++)
        {
            // The next node to settle is the closest one not yet settled, and it is settled:
            // every span behind it has already been relaxed. O(n^2) keeps the whole thing in
            // readable C#.
            int pick = -1;
            float best = float.MaxValue;
            for (int i = 0; i < nodeCount; i++)
            {
                if (!done[i] && dist[i] < best) { best = dist[i]; pick = i; }
            }
            // Stopping when the goal is picked is safe because its distance is final. A pick of -1
            // means every node left is unreachable.
            if (pick < 0 || pick == goal) { break; }

            done[pick] = true;

            for (int e = 0; e < edgeA.Length; e++)
            {
                int other = Neighbour(edgeA[e], edgeB[e], pick);
                // Edges with an end at or beyond nodeCount are skipped here. An end of -1 is
                // caught only when the other end is not -1.
                if (other < 0 || other >= nodeCount) { continue; }

                float len = Distance(positions, pick, other);
                float via = dist[pick] + len;
                // Only a strictly shorter route replaces an earlier one, so of two equal routes
                // the first found stays.
                if (via >= dist[other]) { continue; }

                dist[other] = via;
                prev[other] = pick;
            }
        }

        if (dist[goal] == float.MaxValue) { result = RouteResult.NoPath; return null; }

        // Count first, then read it back goal-to-start - the list has to come out in line order.
        int count = 0;
        int node = goal;
        // The walk ends at start, the only reached node whose prev is still -1.
        while (node >= 0) { count++; node = prev[node]; }

        int[] path = new int[count];
        node = goal;
        for (int i = count - 1; i >= 0; i--)
        {
            path[i] = node;
            node = prev[node];
        }

        metres = dist[goal];
        hops   = count - 1;   // count is nodes, not jumps
        result = RouteResult.Ok;
        return path;
    }

    // The node at the far end of a span, from one end of it; -1 when the node is
    // not one of this span's ends.
    private static int Neighbour(int a, int b, int from)
    {
        if (a == from) { return b; }
        if (b == from) { return a; }
        return -1;
    }
}
