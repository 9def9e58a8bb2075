/*
 * Lays out a node terminal with Unity's IMGUI and turns each click into a call on TramRpc,
 * TramYard, TramHold, TramSeat or TramUpgrades, then shows the answer as a timed note. Set Target
 * before calling Open, which seeds the name field from the node's ZDO. Tick must run every frame
 * to close the panel when its node dies, the player leaves or Escape is pressed. Draw is called
 * from an OnGUI pass and paints a centred frame, the shared header and rename row, the tab strip
 * and one tab body. All state is static and shared by every method: target, tab, chosen hull, name
 * buffer, note, reused lists and lazily built styles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// The terminal of a tram node: opened by using a node or an airship, drawn with IMGUI while
/// open. Every action goes through the existing requests (TramRpc, TramYard, TramHold, TramSeat,
/// TramRoutes); the panel itself only lays them out and shows the answer each one leaves.
///
/// Tabs: Cables and Machines on every node; Ship, Upgrades and Routes on a depot, quay or
/// Base Power as well.
/// </summary>
public static class TramNodePanel
{
    /// <summary>
    /// Size of the centred frame in GUI pixels. Row is the vertical step between list rows, a
    /// little taller than the 26-pixel buttons.
    /// </summary>
    private const float Width = 780f;
    private const float Height = 600f;
    private const float Row = 30f;
    // Farther than this from the node and the panel closes; the same reach an airship asks of its
    // depot before it opens the panel.
    private const float Reach = 12f;
    // A note stays on the panel this long, in seconds.
    private const float NoteSeconds = 8f;

    /// <summary>
    /// Tab indices must match the switch in Draw. A node that is not a depot shows only the first
    /// two.
    /// </summary>
    private static readonly string[] s_tabs = { "Cables", "Machines", "Ship", "Upgrades", "Routes" };
    /// <summary>
    /// These lists are refilled on each draw rather than allocated per frame. s_wired is filled by
    /// FindMachines, s_machines holds a copy of what FindMachines returns, s_trips is filled by
    /// TramGraph.FillTrips and s_stored by TramYard.FillStored.
    /// </summary>
    private static readonly List<TramNetwork.Candidate> s_wired = new List<TramNetwork.Candidate>();
    private static readonly List<TramNetwork.Candidate> s_machines = new List<TramNetwork.Candidate>();
    private static readonly List<TramGraph.Trip> s_trips = new List<TramGraph.Trip>();
    private static readonly List<TramYard.KeptShip> s_stored = new List<TramYard.KeptShip>();

    /// <summary>
    /// Survives between frames and resets to 0 on each Open. Draw clamps it to the tabs the current
    /// node shows.
    /// </summary>
    private static int s_tab;
    // Hull code handed to TramYard.TryBuild: 1 the small airship, 0 the large one, and
    // TramHeavy.HullCode(tier) a heavy rig.
    private static int s_hull = 1;
    /// <summary>
    /// Text-field buffer shared by the node's Rename and the docked ship's "Rename ship". Open
    /// refills it, so an unsent edit is lost on reopen.
    /// </summary>
    private static string s_name = string.Empty;
    /// <summary>
    /// The note shows only while Time.time is below s_noteUntil. A null or empty note shows
    /// nothing.
    /// </summary>
    private static string s_note;
    private static float s_noteUntil;

    /// <summary>
    /// Built once by EnsureStyles. s_white doubles as the "already built" flag.
    /// </summary>
    private static GUIStyle s_ok;
    private static GUIStyle s_row;
    private static GUIStyle s_dim;
    private static GUIStyle s_small;
    private static Texture2D s_white;

    public static bool IsOpen { get; private set; }

    /// <summary>
    /// Callers set this before Open. Close clears it, so every Open needs a fresh Target.
    /// </summary>
    public static TramNode Target { get; set; }

    // Rich text, since the routes tab writes <b> and <color> into its rows.
    public static GUIStyle OkStyle { get { EnsureStyles(); return s_ok; } }
    public static GUIStyle RowStyle { get { EnsureStyles(); return s_row; } }
    public static GUIStyle DimStyle { get { EnsureStyles(); return s_dim; } }
    public static GUIStyle SmallStyle { get { EnsureStyles(); return s_small; } }

    /// <summary>
    /// With no Target the panel stays closed. Otherwise it starts on the first tab with no note,
    /// and the name field holds the stored name, or is empty when the node has no ZDO.
    /// </summary>
    public static void Open()
    {
        if (Target == null)
        {
            return;
        }
        IsOpen = true;
        s_tab = 0;
        s_note = null;
        ZDO zdo = Target.Zdo;
        s_name = zdo != null ? zdo.GetString(TramNode.KeyName, string.Empty) : string.Empty;
    }

    public static void Close()
    {
        IsOpen = false;
        Target = null;
    }

    /// <summary>
    /// Replaces any earlier note and restarts the timer. A call at Time.time 100 keeps the note up
    /// until 108.
    /// </summary>
    public static void ShowNote(string note)
    {
        s_note = note;
        s_noteUntil = Time.time + NoteSeconds;
    }

    /// <summary>
    /// Per frame while open: the panel closes when its node is gone, the player walks away or
    /// Escape is pressed.
    /// </summary>
    internal static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        // Any one condition closes the panel. Distance is a straight line between transforms, so a
        // player 12.5 m away is out of reach.
        if (Target == null || !Target.IsLive || player == null || Input.GetKeyDown(KeyCode.Escape)
            || Vector3.Distance(player.transform.position, Target.transform.position) > Reach)
        {
            Close();
        }
    }

    /// <summary>
    /// Returns at once when closed. Everything after BeginGroup is placed relative to the frame's
    /// top-left corner.
    /// </summary>
    internal static void Draw()
    {
        if (!IsOpen || Target == null)
        {
            return;
        }
        EnsureStyles();
        // Centres the frame. On a 1920×1080 screen it starts at (570, 240).
        Rect frame = new Rect((Screen.width - Width) * 0.5f, (Screen.height - Height) * 0.5f, Width, Height);
        DrawBox(frame, new Color(0.04f, 0.05f, 0.07f, 0.94f));
        DrawOutline(frame, new Color(1f, 0.84f, 0.38f, 0.7f));
        // Every exit from here must call EndGroup, which is why the Close branch ends the group
        // before returning.
        GUI.BeginGroup(frame);

        GUI.Label(new Rect(14, 10, Width - 120, 24), "<b>" + Target.DisplayName + "</b>   " + Target.NodeKind, OkStyle);
        if (DrawButton(new Rect(Width - 96, 8, 84, 26), "Close"))
        {
            GUI.EndGroup();
            Close();
            return;
        }

        // The name is on every tab: a node or depot can be renamed from any of them.
        s_name = GUI.TextField(new Rect(14, 40, 300, 24), s_name ?? string.Empty, 24);
        if (DrawButton(new Rect(322, 39, 90, 26), "Rename"))
        {
            TramRpc.RequestName(Target.Id, s_name);
            ShowNote("Renamed to " + Target.DisplayName + ".");
        }

        // Clamping pulls a stale index back into range. Tab 4 left over from a depot becomes tab 1
        // on a plain node.
        int tabs = Target.IsDepot ? s_tabs.Length : 2;
        s_tab = Mathf.Clamp(s_tab, 0, tabs - 1);
        for (int i = 0; i < tabs; i++)
        {
            string label = i == s_tab ? "[" + s_tabs[i] + "]" : s_tabs[i];
            if (DrawButton(new Rect(14 + i * 112, 74, 106, 26), label))
            {
                s_tab = i;
            }
        }

        // The body runs from y 108 to y 560 (Height − 148 = 452 tall). That leaves the strip at
        // Height − 36 for the note.
        Rect area = new Rect(0, 108, Width, Height - 148);
        switch (s_tab)
        {
            case 0: DrawCables(area); break;
            case 1: DrawMachines(area); break;
            case 2: DrawAirship(area); break;
            case 3: DrawUpgrades(area); break;
            // Index 4, Routes, is drawn by TramRoutes into the same area.
            default: TramRoutes.Draw(Target, area); break;
        }

        if (!string.IsNullOrEmpty(s_note) && Time.time < s_noteUntil)
        {
            GUI.Label(new Rect(14, Height - 36, Width - 28, 28), s_note, RowStyle);
        }
        GUI.EndGroup();
    }

    /// <summary>
    /// Lists existing cables first, with no height cap, then towers in reach from
    /// TramNetwork.FindCandidates. The tower rows stop before running past the body.
    /// </summary>
    private static void DrawCables(Rect area)
    {
        float y = area.y;
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>CABLES</b>", OkStyle);
        y += 24;
        if (Target.EdgeCount == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No cables yet.", DimStyle);
            y += Row;
        }
        for (int i = 0; i < Target.EdgeCount; i++)
        {
            // An edge whose other end has no TramNode is shown as a plain tower.
            ZDOID other = Target.EdgeTarget(i);
            TramNode node = TramNode.Find(other);
            // Straight-line length from this node's anchor to the edge point. An anchor at
            // (0,10,0) and an edge at (30,10,40) give 50 m.
            float metres = (Target.EdgePosition(i) - Target.Anchor).magnitude;
            if (ListRow(y, (node != null ? node.DisplayName : "Tower") + "   " + metres.ToString("0") + " m", RowStyle, "Unlink"))
            {
                TramRpc.RequestUnlink(Target.Id, other);
                ShowNote("Cable to " + (node != null ? node.DisplayName : "the tower") + " taken down.");
            }
            y += Row;
        }

        y += 8;
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>TOWERS IN REACH</b>", OkStyle);
        y += 24;
        List<TramNetwork.Candidate> candidates = TramNetwork.FindCandidates(Target);
        if (candidates.Count == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No tower in reach.", DimStyle);
        }
        // With area.yMax at 560, tower rows stop once y reaches 530.
        for (int i = 0; i < candidates.Count && y < area.yMax - Row; i++)
        {
            TramNetwork.Candidate c = candidates[i];
            if (ListRow(y, InReach(c), RowStyle, "Link"))
            {
                TramRpc.RequestLink(Target.Id, c.Node.Id);
                ShowNote("Cable to " + c.Name + " requested.");
            }
            y += Row;
        }
    }

    private static void DrawMachines(Rect area)
    {
        float y = area.y;
        // Header and optional flow line come straight from TramPower for this node's ZDO.
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>" + TramPower.Hover(Target.Zdo) + "</b>", OkStyle);
        y += 24;
        string flow = TramPower.Flow(Target.Zdo);
        if (!string.IsNullOrEmpty(flow))
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), flow, SmallStyle);
            y += 24;
        }

        // FindMachines refills one shared list, so it is copied before any button can call again.
        s_machines.Clear();
        // Besides returning the machines in reach, this call fills s_wired with the machines
        // already wired here.
        s_machines.AddRange(TramNetwork.FindMachines(Target, s_wired));

        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>WIRED HERE</b>", OkStyle);
        y += 24;
        if (s_wired.Count == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No machine is wired to this node.", DimStyle);
            y += Row;
        }
        // Wired rows are not capped by the area's height. Only the in-reach list below is.
        for (int i = 0; i < s_wired.Count; i++)
        {
            TramNetwork.Candidate c = s_wired[i];
            if (ListRow(y, c.Name + "   " + c.Distance.ToString("0") + " m", RowStyle, "Unwire"))
            {
                TramRpc.RequestUnwire(Target.Id, c.Plant);
                ShowNote(c.Name + " unwired.");
            }
            y += Row;
        }

        y += 8;
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>MACHINES IN REACH</b>", OkStyle);
        y += 24;
        if (s_machines.Count == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No machine in reach.", DimStyle);
        }
        for (int i = 0; i < s_machines.Count && y < area.yMax - Row; i++)
        {
            TramNetwork.Candidate c = s_machines[i];
            if (ListRow(y, InReach(c), RowStyle, "Wire"))
            {
                TramRpc.RequestWire(Target.Id, c.Plant);
                ShowNote(c.Name + " wired to " + Target.DisplayName + ".");
            }
            y += Row;
        }
    }

    /// <summary>
    /// Draws four stacked sections: build a hull, send the docked ship, act on the docked ship, and
    /// place a stored ship. The ship may be null throughout, and every control that needs it is
    /// greyed.
    /// </summary>
    private static void DrawAirship(Rect area)
    {
        Player player = Player.m_localPlayer;
        float y = area.y;
        ZDOID parked = Target.ParkedId();
        TramShip ship = TramShip.Find(parked);
        // A non-null flight status takes the place of the docked / empty-pad text.
        string status = TramFlight.FlightStatus(Target);
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>AIRSHIP</b>   "
            + (status ?? (ship != null ? ship.DisplayName + " is docked." : "No airship on the pad.")), OkStyle);
        y += 28;

        // Build: the hull choice, its quote and what is short.
        float x = 20;
        x = HullButton(x, y, 1, "Small airship");
        x = HullButton(x, y, 0, "Airship");
        // Asks for heavy tiers 1, 2, … until Detail returns an empty string. Each tier adds a
        // 126-pixel button to the row.
        for (int tier = 1; TramHeavy.Detail(tier).Length > 0; tier++)
        {
            x = HullButton(x, y, TramHeavy.HullCode(tier), TramHeavy.NameOf(tier));
        }
        y += Row;
        // Reads a hull code of 2 as heavy tier 1 and 3 as tier 2. Codes 0 and 1 give no rig, so
        // the detail line and build lock are skipped.
        int rig = s_hull >= 2 ? s_hull - 1 : 0;
        if (rig > 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), TramHeavy.Detail(rig) + "   " + TramHeavy.Badge(rig), SmallStyle);
            y += 22;
        }
        // Joins each bill as "Name have/need", for example "Wood 12/20, Iron 3/5".
        List<TramYard.Bill> bills = TramYard.Quote(Target, player);
        string cost = string.Empty;
        for (int i = 0; i < bills.Count; i++)
        {
            cost += (i > 0 ? ", " : string.Empty) + bills[i].Name + " " + bills[i].Have + "/" + bills[i].Need;
        }
        // Payable only colours the cost row and picks which message goes underneath. It does not
        // disable Build.
        bool payable = TramYard.CanPay(bills) || (player != null && player.NoCostCheat());
        GUI.Label(new Rect(20, y, Width - 160, 22), "Cost: " + cost, payable ? RowStyle : DimStyle);
        string locked = rig > 0 ? TramHeavy.BuildLock(rig) : null;
        // Build is greyed only when a heavy rig reports a lock reason. TryBuild's returned text
        // becomes the note.
        GUI.enabled = locked == null;
        if (DrawButton(new Rect(Width - 120, y - 2, 100, 26), "Build"))
        {
            ShowNote(TramYard.TryBuild(Target, s_hull));
        }
        GUI.enabled = true;
        y += Row;
        // When the bills can be paid, the line shows the rig's lock reason, if any. Otherwise it
        // shows what is short, with line breaks flattened to fit one label.
        string shortfall = payable ? locked : TramYard.Shortfall(bills);
        if (!string.IsNullOrEmpty(shortfall))
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), shortfall.Replace("\n", "  "), DimStyle);
            y += 24;
        }

        // Trips: every depot the cables reach, with its length and fare in cores.
        int hold = 0;
        int pockets = 0;
        string coreName;
        TramHold.Count(ship, player, out hold, out pockets, out coreName);
        // Fuel per kilometre comes from the plug-in's config, or 0.25 when that entry is missing.
        // Trips are priced against hold plus pocket cores together.
        float perKm = DvergrSkyTramPlugin.FuelPerKm != null ? DvergrSkyTramPlugin.FuelPerKm.Value : 0.25f;
        TramGraph.FillTrips(Target, hold + pockets, perKm, s_trips);
        GUI.Label(new Rect(14, y, Width - 200, 22), "<b>SEND</b>   " + coreName + ": " + hold + " in hold, " + pockets + " in pockets", OkStyle);
        if (DrawButton(new Rect(Width - 230, y - 2, 210, 26), "Call nearest airship"))
        {
            TramRpc.RequestCall(Target.Id);
            // Shows the request's last recorded result when there is one, else a generic line.
            ShowNote(TramRpc.LastCallResult ?? "Calling the nearest airship.");
        }
        y += Row;
        if (s_trips.Count == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No other depot on this cable network.", DimStyle);
            y += Row;
        }
        for (int i = 0; i < s_trips.Count; i++)
        {
            TramGraph.Trip trip = s_trips[i];
            // Send needs a docked ship. GUI.enabled is global IMGUI state, so it is restored after
            // every row.
            GUI.enabled = ship != null;
            if (ListRow(y, trip.Name + "   " + trip.Metres.ToString("0") + " m   " + trip.Cores + " core(s)",
                trip.Affordable ? RowStyle : DimStyle, "Send"))
            {
                TramRpc.RequestDispatch(Target.Id, trip.Dest);
                ShowNote(TramRpc.LastDispatchResult ?? "Sending the airship to " + trip.Name + ".");
            }
            GUI.enabled = true;
            y += Row;
        }

        // The docked ship: its hold, a seat, storage.
        y += 4;
        GUI.enabled = ship != null;
        if (DrawButton(new Rect(20, y, 140, 26), "Open hold"))
        {
            // The panel closes before the hold or seat takes over. GUI.enabled is restored before
            // returning so later GUI is not left greyed.
            Close();
            TramHold.Open(player, ship);
            GUI.enabled = true;
            return;
        }
        if (DrawButton(new Rect(170, y, 140, 26), "Take a seat"))
        {
            // Picks the free seat nearest the player. A missing player gives no seat, which shows
            // the "taken" note.
            TramSeat seat = player != null ? TramSeat.NearestFree(ship, player.transform.position) : null;
            if (seat == null)
            {
                ShowNote("Every seat is taken.");
            }
            else
            {
                Close();
                seat.Sit(player);
                GUI.enabled = true;
                return;
            }
        }
        if (DrawButton(new Rect(320, y, 140, 26), "Store"))
        {
            TramRpc.RequestStore(parked);
            ShowNote(TramRpc.LastStoreResult ?? "Storing the airship.");
        }
        // The name field above names the docked ship too.
        if (DrawButton(new Rect(470, y, 140, 26), "Rename ship"))
        {
            // Sends the shared name buffer to the parked ship's ZDOID, not to the node.
            TramRpc.RequestName(parked, s_name);
            ShowNote("The airship is now " + ship.DisplayName + ".");
        }
        GUI.enabled = true;
        y += Row + 4;

        // Storage is listed whether or not a ship is docked. Rows stop at the body's bottom.
        TramYard.FillStored(s_stored);
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>IN STORAGE</b>", OkStyle);
        y += 24;
        if (s_stored.Count == 0)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "No airship in storage.", DimStyle);
        }
        for (int i = 0; i < s_stored.Count && y < area.yMax - Row; i++)
        {
            TramYard.KeptShip kept = s_stored[i];
            if (ListRow(y, kept.Name, RowStyle, "Place here"))
            {
                TramRpc.RequestPlace(Target.Id, kept.Id);
                ShowNote(TramRpc.LastPlaceResult ?? "Placing " + kept.Name + ".");
            }
            y += Row;
        }
    }

    /// <summary>
    /// Draws one hull choice, bracketed when selected, and returns the x for the next button.
    /// Starting at 20, buttons land at 20, 146, 272, …
    /// </summary>
    private static float HullButton(float x, float y, int hull, string label)
    {
        float w = 120f;
        if (DrawButton(new Rect(x, y, w, 26), hull == s_hull ? "[" + label + "]" : label))
        {
            s_hull = hull;
        }
        return x + w + 6f;
    }

    private static void DrawUpgrades(Rect area)
    {
        Player player = Player.m_localPlayer;
        float y = area.y;
        ZDOID parked = Target.ParkedId();
        // Reads the parked ship's ZDO directly. The result is null when nothing is parked or
        // ZDOMan is not up, and then the three track rows are skipped.
        ZDO ship = parked.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(parked);
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>AIRSHIP UPGRADES</b>", OkStyle);
        y += 26;
        if (ship == null)
        {
            GUI.Label(new Rect(20, y, Width - 40, 22), "Dock an airship here to upgrade it.", DimStyle);
            y += Row;
        }
        // Tracks 0–2, each taking a 50-pixel block: title with tier/cap and description, next
        // cost, and a Buy button enabled by CanBuy.
        for (int track = 0; track < 3 && ship != null; track++)
        {
            int tier = TramUpgrades.Tier(ship, track);
            GUI.Label(new Rect(20, y, 520, 22), TramUpgrades.Title(track) + " " + tier + "/" + TramUpgrades.Cap(track, ship)
                + "   " + TramUpgrades.Describe(track, tier, ship), RowStyle);
            GUI.Label(new Rect(20, y + 20, 520, 20), "Next: " + TramUpgrades.NextCost(player, ship, track), SmallStyle);
            GUI.enabled = TramUpgrades.CanBuy(player, ship, track);
            if (DrawButton(new Rect(Width - 120, y + 4, 100, 26), "Buy " + TramUpgrades.Title(track)))
            {
                TramRpc.RequestUpgrade(parked, track);
                // When the request leaves no result text, the note shows nothing.
                ShowNote(TramRpc.LastUpgradeResult);
            }
            GUI.enabled = true;
            y += Row + 20;
        }

        y += 8;
        ZDO depot = Target.Zdo;
        int dock = TramUpgrades.DockTier(depot);
        GUI.Label(new Rect(14, y, Width - 28, 22), "<b>DOCK STORE</b>   tier " + dock + "   " + TramUpgrades.DockDescribe(dock), OkStyle);
        GUI.Label(new Rect(20, y + 22, 520, 20), "Next: " + TramUpgrades.NextDockCost(player, depot), SmallStyle);
        GUI.enabled = TramUpgrades.CanBuyDock(player, depot);
        if (DrawButton(new Rect(Width - 120, y + 6, 100, 26), "Buy dock store"))
        {
            // The dock store upgrade goes to the depot's own Id, with TramUpgrades.DockStore as
            // the track.
            TramRpc.RequestUpgrade(Target.Id, TramUpgrades.DockStore);
            ShowNote(TramRpc.LastUpgradeResult);
        }
        GUI.enabled = true;
    }

    // One row of a list: its text on the left, its button on the right; true when clicked.
    private static bool ListRow(float y, string text, GUIStyle style, string button)
    {
        // Text takes a 480-pixel column. The button is right-aligned at the same x as every other
        // right-hand button.
        GUI.Label(new Rect(20, y, 480, 22), text, style);
        return DrawButton(new Rect(Width - 120, y - 2, 100, 26), button);
    }

    /// <summary>
    /// Adds a red "blocked" tag when the candidate's path is not clear. It relies on a rich-text
    /// style to render the color tag.
    /// </summary>
    private static string InReach(TramNetwork.Candidate c)
    {
        return c.Name + "   " + c.Distance.ToString("0") + " m"
            + (c.Clear ? string.Empty : "   <color=#ff8060>blocked</color>");
    }

    /// <summary>
    /// Tints the 1×1 white texture with GUI.color, then restores the previous colour so later
    /// controls are not tinted.
    /// </summary>
    public static void DrawBox(Rect rect, Color color)
    {
        EnsureStyles();
        Color was = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, s_white);
        GUI.color = was;
    }

    /// <summary>
    /// Four 1-pixel strips laid just inside the rectangle's edges.
    /// </summary>
    public static void DrawOutline(Rect rect, Color color)
    {
        DrawBox(new Rect(rect.x, rect.y, rect.width, 1f), color);
        DrawBox(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), color);
        DrawBox(new Rect(rect.x, rect.y, 1f, rect.height), color);
        DrawBox(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), color);
    }

    public static bool DrawButton(Rect rect, string text)
    {
        return GUI.Button(rect, text);
    }

    /// <summary>
    /// Built lazily because GUI.skin may only be read during an OnGUI pass, which is also why every
    /// style getter calls this first.
    /// </summary>
    private static void EnsureStyles()
    {
        if (s_white != null)
        {
            return;
        }
        s_white = new Texture2D(1, 1);
        s_white.SetPixel(0, 0, Color.white);
        s_white.Apply();
        s_ok = Style(14, new Color(1f, 0.84f, 0.38f));
        s_row = Style(13, Color.white);
        s_dim = Style(13, new Color(0.6f, 0.62f, 0.66f));
        s_small = Style(11, new Color(0.8f, 0.82f, 0.86f));
    }

    private static GUIStyle Style(int size, Color color)
    {
        // Copies the skin's label style with rich text on and wrapping off, so long rows overflow
        // rather than wrap.
        GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = size, richText = true, wordWrap = false };
        style.normal.textColor = color;
        return style;
    }
}
