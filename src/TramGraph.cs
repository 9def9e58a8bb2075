/*
 * Builds a fresh graph of tram stops each time a route is asked for, then hands it to TramRouter
 * as flat position and edge arrays. Prepare first takes live loaded nodes, then scans the ZDO
 * directory for the built-in prefabs and any registered foreign ones, skipping stops already
 * added. Edges are read from each stop's node or ZDO and kept once per unordered pair. FillTrips
 * and TryPath both rebuild through Prepare before routing, and At resolves the router's indices.
 * Those indices stay valid only until the next Prepare, because every list here is static and
 * reused.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrSkyTram
{
    // Every tram stop in the world, built and loaded or not.
    //
    // A stop that nothing is close to is not guaranteed to be in memory, so
    // the graph cannot stop at loaded handles. Reading the ZDO directory
    // covers loaded and unloaded stops alike.
    public static class TramGraph
    {
        /// <summary>
        /// One stop in the current build; its position in s_stops is the node number the router
        /// works with.
        /// </summary>
        internal sealed class Stop
        {
            public ZDOID Id;
            public string Name;
            public bool Depot;
            public Vector3 Anchor;
            public TramNode Node;       // null for a ghost not in memory
        }

        /// <summary>
        /// Rebuilt by each Prepare: loaded handles come first, then scanned stops in Collect order.
        /// </summary>
        private static readonly List<Stop> s_stops = new List<Stop>(32);
        /// <summary>
        /// Scratch buffer, cleared and refilled by every Collect call.
        /// </summary>
        private static readonly List<ZDO> s_found = new List<ZDO>(32);

        /// <summary>
        /// Parallel lists: edge k joins stop s_edgeA[k] to stop s_edgeB[k].
        /// </summary>
        private static readonly List<int> s_edgeA = new List<int>(64);
        private static readonly List<int> s_edgeB = new List<int>(64);
        /// <summary>
        /// Holds an order-independent key per joined pair, so each pair of stops yields at most one
        /// edge.
        /// </summary>
        private static readonly HashSet<string> s_pairs = new HashSet<string>();

        private struct Foreign
        {
            public string Prefab;
            public bool Depot;
            public float Lift;
            public string Label;
        }

        private static readonly List<Foreign> s_foreign = new List<Foreign>(4);

        // Beyond the prefabs the mod knows about, the graph will route through
        // any prefab registered here as a stop. Registering the same prefab
        // again replaces the earlier entry.
        internal static void RegisterForeign(string prefab, bool depot, float lift, string label)
        {
            // An empty prefab is ignored and registers nothing.
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            var entry = new Foreign
            {
                Prefab = prefab,
                Depot = depot,
                Lift = lift,
                Label = string.IsNullOrEmpty(label) ? prefab : label,
            };

            // Linear search keeps at most one entry per prefab.
            for (int i = 0; i < s_foreign.Count; i++)
            {
                if (s_foreign[i].Prefab == prefab)
                {
                    s_foreign[i] = entry;
                    return;
                }
            }

            s_foreign.Add(entry);
        }

        // The registration of another plug-in's prefab, read by a loaded node of it so that it
        // has the depot flag and label the ZDO scan gives it unloaded.
        internal static bool TryForeign(string prefab, out bool depot, out string label)
        {
            // When the prefab is not registered, this returns false with depot false and label
            // null.
            int i = s_foreign.FindIndex(f => f.Prefab == prefab);
            depot = i >= 0 && s_foreign[i].Depot;
            label = i >= 0 ? s_foreign[i].Label : null;
            return i >= 0;
        }

        internal struct Trip
        {
            public ZDOID Dest;
            public string Name;
            public float Metres;
            public int Hops;
            public int Cores;
            public bool Affordable;
        }

        // From here, every depot the line set can reach, shortest ride first,
        // keeping at most eight.
        internal static void FillTrips(TramNode origin, int stock, float fuelPerKm,
            List<Trip> into)
        {
            // Cleared up front, so every early return leaves the caller an empty list.
            into.Clear();

            // Only a depot can start a trip.
            if (origin == null || !origin.IsDepot)
            {
                return;
            }

            // Prepare fails when the origin is not among the rebuilt stops, and then no edges
            // exist.
            if (!Prepare(origin.Id))
            {
                return;
            }

            int from = IndexOf(origin.Id);
            if (from < 0)
            {
                return;
            }

            // Built once and shared by every Route call in the loop below.
            float[] pos = Positions();
            int[] edgeA = s_edgeA.ToArray();
            int[] edgeB = s_edgeB.ToArray();

            // Every other depot is routed separately, while pylons and relays serve only as
            // waypoints.
            for (int i = 0; i < s_stops.Count; i++)
            {
                if (i == from || !s_stops[i].Depot)
                {
                    continue;
                }

                float metres;
                int hops;
                TramRouter.RouteResult reason;
                int[] path = TramRouter.Route(s_stops.Count, pos, edgeA, edgeB, from, i,
                    out metres, out hops, out reason);

                // Unreachable depots are dropped rather than listed.
                if (path == null || reason != TramRouter.RouteResult.Ok)
                {
                    continue;
                }

                var trip = new Trip
                {
                    Dest = s_stops[i].Id,
                    Name = s_stops[i].Name,
                    Metres = metres,
                    Hops = hops,
                    Cores = TramRouter.CoresForMetres(metres, fuelPerKm),
                };
                // The trip is affordable when stock covers the cores: stock 3 with cores 3 is
                // affordable, and stock 2 is not.
                trip.Affordable = stock >= trip.Cores;
                Insert(into, trip);
                // Insert keeps the list sorted, so trimming the last entry drops the longest ride
                // once a ninth is added.
                if (into.Count > 8)
                {
                    into.RemoveAt(into.Count - 1);
                }
            }
        }

        /// <summary>
        /// Rebuilds the graph and routes between two stop ids. The path holds indices into s_stops,
        /// which At resolves until the next rebuild.
        /// </summary>
        internal static bool TryPath(ZDOID origin, ZDOID dest, out int[] path,
            out float metres, out int hops)
        {
            path = null;
            metres = 0f;
            hops = 0;

            if (!Prepare(origin))
            {
                return false;
            }

            int a = IndexOf(origin);
            int b = IndexOf(dest);
            // An unknown stop or a trip to itself yields false with a null path.
            if (a < 0 || b < 0 || a == b)
            {
                return false;
            }

            TramRouter.RouteResult reason;
            path = TramRouter.Route(s_stops.Count, Positions(),
                s_edgeA.ToArray(), s_edgeB.ToArray(), a, b, out metres, out hops, out reason);
            return path != null && reason == TramRouter.RouteResult.Ok;
        }

        internal static Stop At(int index)
        {
            // Out-of-range indices give null instead of throwing.
            return index >= 0 && index < s_stops.Count ? s_stops[index] : null;
        }

        // Keeps the list ordered by ride length, shortest first.
        private static void Insert(List<Trip> into, Trip trip)
        {
            int at = 0;
            // Equal lengths go after existing entries. With rides of 100 and 250 metres already
            // listed, a new 250 lands at index 2.
            while (at < into.Count && into[at].Metres <= trip.Metres)
            {
                at++;
            }

            into.Insert(at, trip);
        }

        // ---- build ------------------------------------------------------------

        private static bool Prepare(ZDOID origin)
        {
            s_stops.Clear();

            // Handles first - a tram just built is authoritative on its own edges.
            for (int i = 0; i < TramNode.All.Count; i++)
            {
                TramNode node = TramNode.All[i];
                // A node skipped here can still enter through the scan below as a ghost with a
                // null Node.
                if (node != null && node.IsLive && !node.Id.IsNone())
                {
                    s_stops.Add(FromNode(node));
                }
            }

            // Loaded handles are already in s_stops, and Collect skips ids it finds there, so
            // loaded stops are not added twice.
            Collect("DFG_SkyTramDepot", true);
            Collect("DFG_SkyTramDock4", true);
            Collect("DFG_SkyTramPower", true);
            Collect("DFG_SkyTramPylon", false);
            Collect("DFG_SkyTramRelay", false);

            for (int i = 0; i < s_foreign.Count; i++)
            {
                // Foreign prefabs keep unowned ZDOs and use their registered lift and label.
                Collect(s_foreign[i].Prefab, s_foreign[i].Depot, true,
                    s_foreign[i].Lift, s_foreign[i].Label);
            }

            if (IndexOf(origin) < 0)
            {
                return false;
            }

            // Edges are built only after the stop list is complete, because IndexOf and Nearest
            // search the whole list.
            s_edgeA.Clear();
            s_edgeB.Clear();
            s_pairs.Clear();

            for (int i = 0; i < s_stops.Count; i++)
            {
                AddEdges(i);
            }

            return true;
        }

        private static void AddEdges(int index)
        {
            Stop stop = s_stops[index];
            int count;

            if (stop.Node != null)
            {
                count = stop.Node.EdgeCount;
            }
            else
            {
                ZDO zdo = ZdoOf(stop.Id);
                // The stored count is clamped to 0..64. A negative value gives no edges, and a
                // missing ZDO does too.
                count = zdo == null ? 0 : Mathf.Clamp(zdo.GetInt("tram_edges", 0), 0, 64);
            }

            for (int e = 0; e < count; e++)
            {
                int to = IndexOf(EdgeAt(stop, e));

                // A target that has gone missing does not orphan the stop - it
                // still points at where the target was, and a nearby stop there
                // is still reachable.
                if (to < 0)
                {
                    // Falls back to the closest other stop within 6 metres of the stored edge
                    // position.
                    to = Nearest(EdgePos(stop, e), index, 6f);
                }

                // Self-loops are dropped.
                if (to < 0 || to == index)
                {
                    continue;
                }

                ZDOID otherId = s_stops[to].Id;
                string key = Pair(stop.Id, otherId);
                // When two stops both list each other, the second listing hits the same key and
                // adds nothing.
                if (!s_pairs.Add(key))
                {
                    continue;
                }

                s_edgeA.Add(index);
                s_edgeB.Add(to);
            }
        }

        private static ZDOID EdgeAt(Stop stop, int index)
        {
            if (stop.Node != null)
            {
                return stop.Node.EdgeTarget(index);
            }

            ZDO zdo = ZdoOf(stop.Id);
            // An unloaded stop reads its edge target from the keyed ZDO value.
            return zdo == null ? ZDOID.None : zdo.GetZDOID(TramNode.KeyEdge(index));
        }

        private static ZDO ZdoOf(ZDOID id)
        {
            ZDOMan man = ZDOMan.instance;
            // Without a ZDO manager, every lookup returns null.
            return man == null ? null : man.GetZDO(id);
        }

        private static string Pair(ZDOID a, ZDOID b)
        {
            string sa = a.ToString();
            string sb = b.ToString();
            // Ordinal order makes the key the same either way round, so ids "2:5" and "1:9" always
            // give "1:9|2:5".
            return string.CompareOrdinal(sa, sb) <= 0 ? sa + "|" + sb : sb + "|" + sa;
        }

        private static Stop FromNode(TramNode node)
        {
            return new Stop
            {
                Id = node.Id,
                Name = node.DisplayName,
                Depot = node.IsDepot,
                Anchor = node.Anchor,
                Node = node,
            };
        }

        private static void Collect(string prefab, bool depot)
        {
            // Built-in prefabs drop unowned ZDOs and use the default lift and naming below.
            Collect(prefab, depot, false, -1f, null);
        }

        // The ZDO directory is the only place an unloaded tram is guaranteed
        // to still exist.
        private static void Collect(string prefab, bool depot, bool keepUnowned,
            float liftOverride, string fallback)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null)
            {
                return;
            }

            // The paged call appends to s_found, so the buffer must start empty.
            s_found.Clear();
            int skip = 0;
            // The scan is paged through skip and runs until the directory is exhausted, as stops
            // outside the sectors come only with the last call.
            while (!man.GetAllZDOsWithPrefabIterative(prefab, s_found, ref skip))
            {
            }

            for (int i = 0; i < s_found.Count; i++)
            {
                ZDO zdo = s_found[i];
                if (zdo == null || zdo.m_uid.IsNone())
                {
                    continue;
                }

                // Only stops with a creator, unless the caller keeps unowned ones.
                if (!keepUnowned && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                {
                    continue;
                }

                // Skips loaded stops and ids found by earlier Collect calls.
                if (IndexOf(zdo.m_uid) >= 0)
                {
                    continue;
                }

                string name = zdo.GetString("tram_name", string.Empty);
                if (string.IsNullOrEmpty(name))
                {
                    // An empty stored name falls back to the caller's label, then to a name chosen
                    // by prefab and depot flag.
                    name = !string.IsNullOrEmpty(fallback)
                        ? fallback
                        : prefab == "DFG_SkyTramDock4"
                            ? "Sky-Tram Quay"
                        : prefab == "DFG_SkyTramPower"
                            ? "Base Power"
                        : depot ? "Tram Depot" : "Tram Pylon";
                }

                // A negative override selects the defaults: 6 for the quay, 2.5 for depots and 9
                // otherwise. A foreign depot registered with lift -1 therefore gets 2.5.
                float lift = liftOverride >= 0f
                    ? liftOverride
                    : prefab == "DFG_SkyTramDock4" ? 6f : depot ? 2.5f : 9f;

                // The power unit's anchor is a stored local offset, turned with
                // the piece's rotation.
                Vector3 anchor = zdo.GetPosition() + Vector3.up * lift;
                if (prefab == "DFG_SkyTramPower")
                {
                    // Without stored values, the local offset is (0, 28, 0), which replaces the
                    // lift above entirely.
                    var local = new Vector3(
                        zdo.GetFloat("tram_ax", 0f),
                        zdo.GetFloat("tram_ay", 28f),
                        zdo.GetFloat("tram_az", 0f));
                    anchor = zdo.GetPosition() + zdo.GetRotation() * local;
                }

                var stop = new Stop
                {
                    Id = zdo.m_uid,
                    Name = name,
                    Depot = depot,
                    Anchor = anchor,
                };
                // Node stays null, marking a ghost whose edges are read from its ZDO.
                s_stops.Add(stop);
            }
        }

        private static int IndexOf(ZDOID id)
        {
            if (id.IsNone())
            {
                return -1;
            }

            // Identity only: stops that different players or sessions made share numbers under
            // other user parts.
            for (int i = 0; i < s_stops.Count; i++)
            {
                // Stops are matched by full ZDOID equality.
                if (s_stops[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }

        private static Vector3 EdgePos(Stop stop, int index)
        {
            if (stop.Node != null)
            {
                return stop.Node.EdgePosition(index);
            }

            ZDO zdo = ZdoOf(stop.Id);
            return zdo == null
                ? stop.Anchor
                : zdo.GetVec3(TramNode.KeyEdgePos(index), stop.Anchor);
        }

        private static int Nearest(Vector3 point, int except, float metres)
        {
            int best = -1;
            // Starting from the radius squared means only stops strictly inside the radius
            // qualify. The closest one wins, and a tie keeps the lower index.
            float bestSq = metres * metres;
            for (int i = 0; i < s_stops.Count; i++)
            {
                if (i == except)
                {
                    continue;
                }

                float sq = (s_stops[i].Anchor - point).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }

            return best;
        }

        private static float[] Positions()
        {
            // Flat triples: stop i occupies entries 3i, 3i+1 and 3i+2, so stop 2 fills entries 6
            // to 8.
            var pos = new float[s_stops.Count * 3];
            for (int i = 0; i < s_stops.Count; i++)
            {
                Vector3 a = s_stops[i].Anchor;
                pos[i * 3] = a.x;
                pos[i * 3 + 1] = a.y;
                pos[i * 3 + 2] = a.z;
            }

            return pos;
        }
    }
}
