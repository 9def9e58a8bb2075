/*
 * Draws a floating power card above each of the four nearest live Tram Nodes within range, during
 * the GUI pass. Draw checks that no menu, chat or placement is active and then uses the shared
 * s_near buffer in a fixed order: Collect fills and sorts it, a projection pass gives each entry a
 * screen rect and marks it Shown, Separate pushes overlapping cards apart, and DrawCard paints
 * them. Textures and GUIStyles are built lazily on the first frame that has something to show,
 * then cached in static fields.
 */
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// A small live power readout above every Tram Node in range: stored charge against
/// capacity, and generation against use per minute.
///
/// It reads positions once a frame rather than working them out, shows the four
/// nearest, and moves a card up or down whenever two would overlap.
/// </summary>
internal static class TramPowerMonitor
{
    /// <summary>
    /// Cards is the size of s_near and so caps how many nodes are kept and drawn; Width and Height
    /// are card sizes in GUI pixels.
    /// </summary>
    private const int Cards             = 4;
    private const float Width           = 228f;
    private const float Height          = 74f;

    /// <summary>
    /// One candidate card: Sqr is squared distance to the player, and Shown is set only when the
    /// node projected onto the screen this frame.
    /// </summary>
    private struct Near
    {
        public TramNode Node;
        public float Sqr;
        public Rect Rect;
        public bool Shown;
    }

    /// <summary>
    /// Reused every frame to avoid allocation; only the first count entries returned by Collect are
    /// valid.
    /// </summary>
    private static readonly Near[] s_near = new Near[Cards];

    private static Texture2D s_white;
    private static GUIStyle  s_kicker;
    private static GUIStyle  s_name;
    private static GUIStyle  s_nums;
    private static GUIStyle  s_flow;
    private static bool      s_styles;

    internal static void Draw()
    {
        if (DvergrSkyTramPlugin.PowerMonitor != null && !DvergrSkyTramPlugin.PowerMonitor.Value) { return; }
        if (TramNodePanel.IsOpen || Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible()) { return; }
        if (TextInput.IsVisible() || Minimap.IsOpen()) { return; }
        if (Chat.instance != null && Chat.instance.HasFocus()) { return; }

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.InPlaceMode()) { return; }

        Camera cam = Camera.main;
        if (cam == null) { return; }

        // The range is clamped to 8–80 m, or is 32 m when the setting is absent; squaring it lets
        // Collect compare against sqrMagnitude without a square root.
        float range = DvergrSkyTramPlugin.PowerMonitorRange != null
            ? Mathf.Clamp(DvergrSkyTramPlugin.PowerMonitorRange.Value, 8f, 80f)
            : 32f;
        int count = Collect(player.transform.position, range * range);
        if (count == 0) { return; }

        EnsureStyles();

        int shown = 0;
        for (int i = 0; i < count; i++)
        {
            TramNode node = s_near[i].Node;
            if (node == null) { continue; }

            // The anchor sits 3.6 m above the node's origin, where the card is pinned.
            Vector3 anchor = node.transform.position + Vector3.up * 3.6f;
            Vector3 screen = cam.WorldToScreenPoint(anchor);
            // A z of 0.2 or less means the point is behind or almost at the camera; points up to
            // 80 px off screen are kept so that cards near an edge still clamp into view.
            if (screen.z <= 0.2f
                || screen.x < -80f || screen.y < -80f
                || screen.x > Screen.width + 80f || screen.y > Screen.height + 80f)
            {
                continue;
            }

            float x = screen.x - Width * 0.5f;
            // Screen space has y up but GUI space has y down, so it is flipped; the card then sits
            // Height + 6 px above the anchor.
            float y = Screen.height - screen.y - Height - 6f;
            // Mathf.Max keeps the upper bound at 8 or more on a screen smaller than a card, so
            // Clamp gets a valid range. Example: width 1920 and screen.x 960 give x = 846.
            x = Mathf.Clamp(x, 8f, Mathf.Max(8f, Screen.width - Width - 8f));
            y = Mathf.Clamp(y, 8f, Mathf.Max(8f, Screen.height - Height - 8f));

            s_near[i].Rect  = new Rect(x, y, Width, Height);
            s_near[i].Shown = true;
            shown++;
        }
        if (shown == 0) { return; }

        Separate(count);

        // Farthest first, so the nearest card is drawn on top.
        for (int i = count - 1; i >= 0; i--)
        {
            if (!s_near[i].Shown || s_near[i].Node == null) { continue; }
            DrawCard(s_near[i].Rect, s_near[i].Node);
        }
    }

    // Keeps the nearest live nodes within range, sorted nearest first.
    private static int Collect(Vector3 origin, float rangeSqr)
    {
        int count = 0;
        for (int n = 0; n < TramNode.All.Count; n++)
        {
            TramNode node = TramNode.All[n];
            if (node == null || !node.IsLive) { continue; }

            float sqr = (node.transform.position - origin).sqrMagnitude;
            if (sqr > rangeSqr) { continue; }
            // When the buffer is full, a node no nearer than the current farthest cannot get in.
            if (count >= Cards && sqr >= s_near[count - 1].Sqr) { continue; }

            // When full, the new node takes the last slot, which drops the farthest, and then
            // shifts toward the front. Example: Sqr [4, 9, 16, 25] plus 10 becomes [4, 9, 10, 16].
            int slot = count < Cards ? count : Cards - 1;
            if (count < Cards) { count++; }

            while (slot > 0 && sqr < s_near[slot - 1].Sqr)
            {
                s_near[slot] = s_near[slot - 1];
                slot--;
            }

            s_near[slot].Node  = node;
            s_near[slot].Sqr   = sqr;
            // Every slot below count is written during this call, so no Shown flag carries over
            // from the last frame.
            s_near[slot].Shown = false;
        }
        return count;
    }

    private static void Separate(int count)
    {
        // Three fixed passes let a card moved by one neighbour be checked again, but overlaps may
        // still remain after them.
        for (int pass = 0; pass < 3; pass++)
        {
            for (int i = 0; i < count; i++)
            {
                if (!s_near[i].Shown) { continue; }
                for (int j = 0; j < i; j++)
                {
                    if (!s_near[j].Shown) { continue; }

                    Rect mine  = s_near[i].Rect;
                    Rect other = s_near[j].Rect;
                    // Strict comparisons mean that rects which only touch count as overlapping.
                    if (mine.xMax < other.x || other.xMax < mine.x
                        || mine.yMax < other.y || other.yMax < mine.y)
                    {
                        continue;
                    }

                    // Only the farther card (i) moves, and only vertically, 6 px above the nearer
                    // one. If that would cross the 8 px top margin, it goes below instead.
                    // Example: other.y 50 gives −30, so mine.y becomes 124 + 6 = 130.
                    mine.y = other.y - mine.height - 6f;
                    if (mine.y < 8f) { mine.y = other.yMax + 6f; }
                    s_near[i].Rect = mine;
                }
            }
        }
    }

    private static void DrawCard(Rect area, TramNode node)
    {
        TramPower.Meter meter = TramPower.Measure(node.Zdo);
        // The 0.01 floor avoids dividing by zero for a node with no capacity, and fill is held in
        // 0–1.
        float cap  = Mathf.Max(0.01f, meter.Cap);
        float fill = Mathf.Clamp01(meter.Stored / cap);

        // Red when under 15% full, else amber when use exceeds generation by more than 0.05/min,
        // else green.
        Color bar = fill < 0.15f
            ? new Color(0.86f, 0.34f, 0.28f, 1f)
            : meter.Use > meter.Gen + 0.05f
                ? new Color(0.95f, 0.72f, 0.28f, 1f)
                : new Color(0.45f, 0.86f, 0.42f, 1f);

        Fill(area, new Color(0.07f, 0.08f, 0.1f, 0.9f));
        Outline(area, new Color(1f, 0.84f, 0.38f, 0.7f));

        GUI.Label(new Rect(area.x + 10f, area.y + 4f, area.width - 20f, 14f), "POWER", s_kicker);
        GUI.Label(new Rect(area.x + 10f, area.y + 18f, area.width - 20f, 18f), node.DisplayName, s_name);

        Rect track = new Rect(area.x + 10f, area.y + 40f, 118f, 8f);
        Fill(track, new Color(1f, 1f, 1f, 0.12f));
        // The bar width is 118 × fill, so 40 of 100 stored gives 47.2 px.
        Fill(new Rect(track.x, track.y, track.width * fill, track.height), bar);

        GUI.Label(new Rect(area.x + 134f, area.y + 34f, 84f, 18f),
            meter.Stored.ToString("0") + " / " + meter.Cap.ToString("0"), s_nums);
        GUI.Label(new Rect(area.x + 10f, area.y + 50f, area.width - 20f, 18f),
            "<color=#8dff6a>+" + meter.Gen.ToString("0.0") + "</color>    <color=#ffb0a0>-" + meter.Use.ToString("0.0") + "</color> /min",
            s_flow);
    }

    /// <summary>
    /// Tints the shared white texture through GUI.color and then restores the previous colour, so
    /// later GUI drawing is not tinted.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, White());
        GUI.color = previous;
    }

    /// <summary>
    /// Four 1 px strips drawn inside the rect's edges.
    /// </summary>
    private static void Outline(Rect rect, Color color)
    {
        Fill(new Rect(rect.x, rect.y, rect.width, 1f), color);
        Fill(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), color);
        Fill(new Rect(rect.x, rect.y, 1f, rect.height), color);
        Fill(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), color);
    }

    /// <summary>
    /// A 1×1 white texture, created once and cached in s_white.
    /// </summary>
    private static Texture2D White()
    {
        if (s_white != null) { return s_white; }
        s_white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        s_white.SetPixel(0, 0, Color.white);
        s_white.Apply();
        return s_white;
    }

    /// <summary>
    /// The styles copy GUI.skin.label, so they are built on the first call from Draw, inside the
    /// GUI pass.
    /// </summary>
    private static void EnsureStyles()
    {
        if (s_styles) { return; }

        s_kicker = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(1f, 0.84f, 0.38f, 0.9f) }
        };
        s_name = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            normal = { textColor = new Color(0.93f, 0.91f, 0.84f, 1f) }
        };
        s_nums = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.93f, 0.91f, 0.84f, 1f) }
        };
        // Rich text is enabled so that the colour tags in the flow line render instead of showing
        // as text.
        s_flow = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            richText = true,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.85f, 0.86f, 0.8f, 1f) }
        };
        s_styles = true;
    }
}
