/*
 * Shows a placement aid for sky-tram pieces and strings cables from newly placed cable towers.
 * When Tick is called, it first runs the pending link jobs, then reads the local player's
 * placement ghost through a Harmony field reference. UpdateGhost sorts the ghost into a kind by
 * name prefix, measures its anchor, scans TramNode.All and picks a GuideStatus; the LineRenderers
 * and the IMGUI banner and badge read that shared static state. For cable pieces, ArmPlace ranks
 * reachable nodes nearest first, CommitPlace turns that result into a PendingSpan, and
 * FlushPending resends link requests through TramRpc until the edges exist or an 8 second deadline
 * passes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram;

public static class TramBuildGuide
{
    /// <summary>
    /// Number of points sampled along a sagging preview cable; dividing by CableSegments - 1 makes
    /// t run from 0 to 1 inclusive, so the first and last points land exactly on the two anchors.
    /// </summary>
    private const int CableSegments = 16;
    /// <summary>
    /// Points around each marker ring; the ring is drawn with loop on, so the last point joins back
    /// to the first.
    /// </summary>
    private const int RingSegments = 24;

    /// <summary>
    /// True while UpdateGhost is showing a recognised ghost; Hide returns early when it is false,
    /// so repeated calls cost nothing.
    /// </summary>
    private static bool s_active;
    /// <summary>
    /// Distance from the ghost anchor to s_targetNode, or 0 for FirstPiece; the banner and badge
    /// print it and subtract it from s_maxRange.
    /// </summary>
    private static float s_nearestDist;
    private static TramNode s_targetNode;
    /// <summary>
    /// World-space cable anchor of the ghost, from MeasureGhostAnchor.
    /// </summary>
    private static Vector3 s_ghostAnchor;
    /// <summary>
    /// Anchor of the chosen target node; only meaningful when s_targetNode is set.
    /// </summary>
    private static Vector3 s_targetAnchor;

    /// <summary>
    /// FirstPiece means no other live node exists at all, OutOfRange means nodes exist but none is
    /// within s_maxRange, Blocked means the best in-range node has no clear path.
    /// </summary>
    public enum GuideStatus { None, FirstPiece, InRange, Blocked, OutOfRange }
    private static GuideStatus s_status = GuideStatus.None;
    private static string s_pieceLabel = string.Empty;
    /// <summary>
    /// Range for the current ghost kind: cable span for towers, bind range for machines; 120
    /// matches the fallback in GetMaxCableDistance.
    /// </summary>
    private static float s_maxRange = 120f;
    /// <summary>
    /// In-range candidates from the last UpdateGhost, sorted clear first and then by distance;
    /// entries 0 to 2 feed the three cable lines.
    /// </summary>
    private static readonly List<CandidateInfo> s_reachable = new List<CandidateInfo>(8);

    /// <summary>
    /// Parent of all guide LineRenderers, created by EnsureVisuals; its presence is what tells
    /// EnsureVisuals the lines already exist.
    /// </summary>
    private static Transform s_root;
    private static Material s_material;
    private static LineRenderer s_cableLine;
    private static LineRenderer s_extraLine1;
    private static LineRenderer s_extraLine2;
    private static LineRenderer s_targetRing;
    private static LineRenderer s_targetPillar;
    private static LineRenderer s_ghostRing;
    /// <summary>
    /// Shared 1x1 white texture, used both as the line material texture and as the fill for IMGUI
    /// boxes.
    /// </summary>
    private static Texture2D s_white;
    private static GUIStyle s_titleStyle;
    private static GUIStyle s_subStyle;
    private static GUIStyle s_reticleStyle;
    /// <summary>
    /// Set once EnsureStyles has built the three GUIStyles.
    /// </summary>
    private static bool s_stylesReady;

    /// <summary>
    /// One node within range of the ghost, with whether the line of sight to it is clear (always
    /// true when line of sight is not required).
    /// </summary>
    private struct CandidateInfo
    {
        public TramNode Node;
        public float Distance;
        public bool Clear;
    }

    /// <summary>
    /// Scratch entry for ArmPlace's nearest-first ranking.
    /// </summary>
    private struct Rank
    {
        public ZDOID Id;
        public float Distance;
    }

    // ---- Build-time wiring ---------------------------------------------------
    // When a cable piece is placed, remember the reachable towers at that spot, then
    // string cables to them once the new piece exists as a real node.

    // A freshly placed cable tower waiting for its ZDO to come into existence.
    private sealed class PendingSpan
    {
        public Vector3 At;                 // where the ghost was
        public string Prefab;              // which tram piece it is (identifies its ZDO)
        /// <summary>
        /// Node ids to link the new piece to, copied from s_arm at commit time so a later ArmPlace
        /// cannot change them.
        /// </summary>
        public readonly List<ZDOID> Targets = new List<ZDOID>();
        public int LiveBefore;             // live pieces of that kind before the placement
        /// <summary>
        /// Time.time deadline, set 8 seconds after CommitPlace; past it the span is dropped.
        /// </summary>
        public float Until;
        public float NextSend;             // next (re)send of the link calls
        public bool Announced;             // has the info message been shown yet?
    }

    /// <summary>
    /// Spans waiting for their piece or their links; FlushPending walks it backwards so RemoveAt
    /// does not skip entries.
    /// </summary>
    private static readonly List<PendingSpan> s_pending = new List<PendingSpan>();

    /// <summary>
    /// Ids chosen by the most recent ArmPlace, nearest first, at most TramNode.MaxLinks of them.
    /// </summary>
    private static readonly List<ZDOID> s_arm = new List<ZDOID>();

    /// <summary>
    /// Reused buffer holding every eligible node before the cap is applied.
    /// </summary>
    private static readonly List<Rank> s_rank = new List<Rank>();

    // The towers a placed cable piece would string to, nearest first.
    internal static void ArmPlace(string pieceName, GameObject ghost, Vector3 fallback)
    {
        // Disarm first, so a call that returns early leaves nothing for CommitPlace to commit.
        s_armed = false;
        s_arm.Clear();

        // Only the five cable kinds arm; machines and other pieces return here with nothing armed.
        if (!CablePrefab(pieceName, out string prefab)) return;

        Vector3 pos;
        Vector3 anchor;
        Transform own = null;
        if (ghost != null)
        {
            pos = ghost.transform.position;
            // Cable pieces always use the tower anchor, so isMachine is false here.
            anchor = MeasureGhostAnchor(ghost, ghost.name, false);
            own = ghost.transform;
        }
        else
        {
            // Without a ghost, both the search origin and the placement point fall back to the
            // same position.
            pos = fallback;
            anchor = fallback;
        }

        float max = GetMaxCableDistance();
        // Line of sight counts as required when the setting is missing or turned on.
        bool los = DvergrSkyTramPlugin.RequireLineOfSight == null || DvergrSkyTramPlugin.RequireLineOfSight.Value;

        s_rank.Clear();
        for (int i = 0; i < TramNode.All.Count; i++)
        {
            TramNode node = TramNode.All[i];
            if (node == null || !node.IsLive || node.gameObject == null) continue;
            // Skip the ghost itself and anything parented under it.
            if (own != null && (node.transform == own || node.transform.IsChildOf(own))) continue;
            if (node.Id.IsNone()) continue;

            float d = Vector3.Distance(anchor, node.Anchor);
            // Nodes within 0.5 m are left out as being the same spot. With a 120 m span, a node
            // 130 m away is dropped and one 119 m away is kept.
            if (d > max || d < 0.5f) continue;
            // With line of sight required, a node is only linked when TramNode.HasClearPath says
            // nothing solid lies between the two anchors.
            if (los && !TramNode.HasClearPath(anchor, node.Anchor, own, node.transform)) continue;

            s_rank.Add(new Rank { Id = node.Id, Distance = d });
        }
        if (s_rank.Count == 0) return;

        // Ascending distance, so the nearest towers win when the cap cuts the list.
        s_rank.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        int cap = TramNode.MaxLinks;
        // Keep at most MaxLinks: with five candidates and a cap of three, the three nearest are
        // armed.
        int wanted = s_rank.Count < cap ? s_rank.Count : cap;
        for (int i = 0; i < wanted; i++) s_arm.Add(s_rank[i].Id);

        s_armed = true;
        s_armAt = pos;
        s_armPrefab = prefab;
        // Snapshot the live count of this kind so FlushPending can tell when the new node has
        // appeared.
        s_armLive = CountLive(prefab);
    }

    /// <summary>
    /// Arm state captured by ArmPlace and consumed by CommitPlace; s_armed guards it so each arm is
    /// committed at most once.
    /// </summary>
    private static Vector3 s_armAt;
    private static string s_armPrefab;
    private static int s_armLive;
    private static bool s_armed;

    // The placement went through: hand the armed targets to the pending link pass.
    internal static void CommitPlace()
    {
        // No armed placement: drop any leftover ids and do nothing.
        if (!s_armed)
        {
            s_arm.Clear();
            return;
        }
        s_armed = false;

        PendingSpan p = new PendingSpan
        {
            At = s_armAt,
            Prefab = s_armPrefab,
            LiveBefore = s_armLive,
            Until = Time.time + 8f
        };
        // Copy rather than share, because s_arm is cleared and reused right after.
        for (int i = 0; i < s_arm.Count; i++) p.Targets.Add(s_arm[i]);
        s_arm.Clear();
        s_pending.Add(p);
    }

    private static void FlushPending()
    {
        // No pending spans, so there is no work and no scan of TramNode.All.
        if (s_pending.Count == 0) return;
        // On the server, the link requests take effect during this pass, so the span is removed
        // after one attempt.
        bool server = ZNet.instance != null && ZNet.instance.IsServer();

        for (int i = s_pending.Count - 1; i >= 0; i--)
        {
            PendingSpan p = s_pending[i];

            // Identify the new piece: one more live tower of that kind than before,
            // right where the player clicked.
            bool appeared = CountLive(p.Prefab) > p.LiveBefore;
            // FindPlaced runs only once the live count has risen, which avoids matching an older
            // tower of the same kind.
            TramNode placed = appeared ? FindPlaced(p) : null;

            if (!appeared || placed == null)
            {
                // Piece not found yet: keep waiting until the deadline, then log a warning and
                // drop the span.
                if (Time.time > p.Until)
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: the new " + Friendly(p.Prefab) + " never appeared, so no cable was saved.");
                else
                    continue;
                s_pending.RemoveAt(i);
                continue;
            }

            // Keep resending the missing links until every requested edge exists.
            if (Time.time >= p.NextSend)
            {
                // Throttle resends to one batch every 1.2 seconds while waiting for edges to show
                // up.
                p.NextSend = Time.time + 1.2f;

                int sent = 0;
                for (int t = 0; t < p.Targets.Count; t++)
                {
                    ZDOID tid = p.Targets[t];
                    // Skip empty ids, a link to itself and edges that already exist, so only
                    // missing links are requested.
                    if (tid.IsNone() || tid == placed.Id || placed.HasEdgeTo(tid)) continue;
                    TramRpc.RequestLink(placed.Id, tid);
                    sent++;
                }

                // The info log is written once per span, on the first batch that actually sent
                // something.
                if (sent > 0 && !p.Announced)
                {
                    p.Announced = true;
                    DvergrSkyTramPlugin.Log.LogInfo(
                        "Sky-Tram: stringing " + sent + " cable(s) from the new " + Friendly(p.Prefab) + ".");
                }
            }

            // Checked every pass, including passes that sent nothing, so a span finishes as soon
            // as the last edge arrives.
            bool done = AllLinked(placed, p);
            bool giveUp = Time.time > p.Until;

            // On the server the requests are handled directly, so one pass is enough.
            if (server || done || giveUp)
            {
                // The player is told only when the deadline ran out with edges still missing; a
                // server pass that ends early removes the span without a message.
                if (!done && giveUp)
                {
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: the server did not keep the cable from the new " + Friendly(p.Prefab) + ".");
                    Player self = Player.m_localPlayer;
                    if (self != null)
                        self.Message(MessageHud.MessageType.Center,
                            "The server did not keep that Sky-Tram cable.", 0, null);
                }
                s_pending.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// True when every target other than empty ids and the piece itself has an edge; an empty
    /// target list counts as linked.
    /// </summary>
    private static bool AllLinked(TramNode placed, PendingSpan p)
    {
        for (int t = 0; t < p.Targets.Count; t++)
        {
            ZDOID tid = p.Targets[t];
            if (tid.IsNone() || tid == placed.Id) continue;
            if (!placed.HasEdgeTo(tid)) return false;
        }
        return true;
    }

    // The live tower of this kind closest to where the player clicked, within 2.5 m,
    // skipping the towers it is meant to be linked to.
    private static TramNode FindPlaced(PendingSpan p)
    {
        TramNode best = null;
        // Squared distances avoid a square root; a node must be strictly closer than 2.5 m, and
        // among several the nearest wins.
        float bd = 6.25f; // 2.5 m squared
        for (int i = 0; i < TramNode.All.Count; i++)
        {
            TramNode n = TramNode.All[i];
            if (n == null || !n.IsLive || n.gameObject == null) continue;
            // Match by name prefix, so any suffix on the instance name still counts as this kind.
            if (!n.gameObject.name.StartsWith(p.Prefab, StringComparison.Ordinal)) continue;
            if (Listed(p, n.Id)) continue; // one of the link targets

            // Measured from the tower's transform position to the ghost position saved at arm
            // time, not from the anchors.
            float d = (n.transform.position - p.At).sqrMagnitude;
            if (d >= bd) continue;
            bd = d;
            best = n;
        }
        return best;
    }

    /// <summary>
    /// Linear scan; the list holds at most MaxLinks ids.
    /// </summary>
    private static bool Listed(PendingSpan p, ZDOID id)
    {
        for (int i = 0; i < p.Targets.Count; i++)
            if (p.Targets[i] == id) return true;
        return false;
    }

    /// <summary>
    /// Counts live nodes whose object name starts with the prefix; an empty list gives 0.
    /// </summary>
    private static int CountLive(string prefab)
    {
        int n = 0;
        for (int i = 0; i < TramNode.All.Count; i++)
        {
            TramNode node = TramNode.All[i];
            if (node == null || !node.IsLive || node.gameObject == null) continue;
            if (node.gameObject.name.StartsWith(prefab, StringComparison.Ordinal)) n++;
        }
        return n;
    }

    // Which cable prefab a build menu selection is.
    private static bool CablePrefab(string name, out string prefab)
    {
        prefab = null;
        if (string.IsNullOrEmpty(name)) return false;
        // First prefix that matches wins, and the canonical prefix, not the full name, is returned
        // so counts and lookups cover every instance.
        string[] kinds =
        {
            "DFG_SkyTramRelay",
            "DFG_SkyTramPylon",
            "DFG_SkyTramDock4",
            "DFG_SkyTramPower",
            "DFG_SkyTramDepot"
        };
        for (int i = 0; i < kinds.Length; i++)
        {
            if (name.StartsWith(kinds[i], StringComparison.Ordinal)) { prefab = kinds[i]; return true; }
        }
        return false;
    }

    /// <summary>
    /// Short label for log and message text; any unknown prefix reads as "node".
    /// </summary>
    private static string Friendly(string prefab)
    {
        if (prefab == "DFG_SkyTramPylon") return "pylon";
        if (prefab == "DFG_SkyTramRelay") return "relay";
        if (prefab == "DFG_SkyTramDock4") return "quay";
        if (prefab == "DFG_SkyTramPower") return "base power";
        if (prefab == "DFG_SkyTramDepot") return "depot";
        return "node";
    }

    /// <summary>
    /// Compiled accessor for Player's private m_placementGhost field, built once when the class is
    /// first used.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_placementGhostRef =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    public static void Tick()
    {
        // Pending links are served before any player or ghost checks, so they keep going even when
        // no ghost is shown.
        FlushPending();

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Hide();
            return;
        }

        // Allow toggling the cable guide with a customizable key
        if (DvergrSkyTramPlugin.BuildGuideToggleKey != null &&
            DvergrSkyTramPlugin.BuildGuideToggleKey.Value != KeyCode.None &&
            Input.GetKeyDown(DvergrSkyTramPlugin.BuildGuideToggleKey.Value))
        {
            if (DvergrSkyTramPlugin.BuildGuideEnabled != null)
            {
                DvergrSkyTramPlugin.BuildGuideEnabled.Value = !DvergrSkyTramPlugin.BuildGuideEnabled.Value;
                string state = DvergrSkyTramPlugin.BuildGuideEnabled.Value ? "ENABLED" : "DISABLED";
                player.Message(MessageHud.MessageType.TopLeft, $"Sky-Tram Cable Guide: {state}", 0, null);
            }
        }

        // An inactive ghost counts as no ghost, and the guide is hidden.
        GameObject ghost = s_placementGhostRef != null ? s_placementGhostRef(player) : null;
        if (ghost == null || !ghost.activeSelf)
        {
            Hide();
            return;
        }

        UpdateGhost(ghost);
    }

    /// <summary>
    /// Hides the guide, then destroys the root, whose child objects hold the lines, and the
    /// material; EnsureVisuals rebuilds them on next use because s_root is null again.
    /// </summary>
    public static void Shutdown()
    {
        Hide();
        if (s_root != null)
        {
            UnityEngine.Object.Destroy(s_root.gameObject);
            s_root = null;
        }
        if (s_material != null)
        {
            UnityEngine.Object.Destroy(s_material);
            s_material = null;
        }
    }

    /// <summary>
    /// Clears the status and candidates and disables every line; the objects are kept for reuse.
    /// </summary>
    public static void Hide()
    {
        if (!s_active) return;
        s_active = false;
        s_status = GuideStatus.None;
        s_targetNode = null;
        s_reachable.Clear();

        if (s_cableLine != null) s_cableLine.enabled = false;
        if (s_extraLine1 != null) s_extraLine1.enabled = false;
        if (s_extraLine2 != null) s_extraLine2.enabled = false;
        if (s_targetRing != null) s_targetRing.enabled = false;
        if (s_targetPillar != null) s_targetPillar.enabled = false;
        if (s_ghostRing != null) s_ghostRing.enabled = false;
    }
    public static void UpdateGhost(GameObject ghost)
    {
        // Same guard as Tick, for callers that pass a ghost directly.
        if (ghost == null || !ghost.activeSelf)
        {
            Hide();
            return;
        }

        // A missing setting counts as enabled; only an explicit off hides the guide.
        if (DvergrSkyTramPlugin.BuildGuideEnabled != null && !DvergrSkyTramPlugin.BuildGuideEnabled.Value)
        {
            Hide();
            return;
        }

        string name = ghost.name;
        bool isTower = false;
        bool isMachine = false;

        // Tower kinds all use the clamped cable span; the order of tests does not matter because
        // no prefix is the start of another.
        if (name.StartsWith("DFG_SkyTramPylon", StringComparison.Ordinal))
        {
            isTower = true;
            s_pieceLabel = "Cable Pylon";
            s_maxRange = GetMaxCableDistance();
        }
        else if (name.StartsWith("DFG_SkyTramRelay", StringComparison.Ordinal))
        {
            isTower = true;
            s_pieceLabel = "Relay Tower";
            s_maxRange = GetMaxCableDistance();
        }
        else if (name.StartsWith("DFG_SkyTramDepot", StringComparison.Ordinal))
        {
            isTower = true;
            s_pieceLabel = "Tram Depot";
            s_maxRange = GetMaxCableDistance();
        }
        else if (name.StartsWith("DFG_SkyTramDock4", StringComparison.Ordinal))
        {
            isTower = true;
            s_pieceLabel = "Tram Quay";
            s_maxRange = GetMaxCableDistance();
        }
        else if (name.StartsWith("DFG_SkyTramPower", StringComparison.Ordinal))
        {
            isTower = true;
            s_pieceLabel = "Base Power";
            s_maxRange = GetMaxCableDistance();
        }
        else if (name.StartsWith("ELVOTIA_SkyTramTurbine", StringComparison.Ordinal))
        {
            isMachine = true;
            s_pieceLabel = "Water Turbine";
            // Turbines and vents bind within TurbineBindRange, never below 5 m: a setting of 2
            // gives 5, and a missing setting gives 30.
            s_maxRange = DvergrSkyTramPlugin.TurbineBindRange != null ? Mathf.Max(5f, DvergrSkyTramPlugin.TurbineBindRange.Value) : 30f;
        }
        else if (name.StartsWith("ELVOTIA_SkyTramVent", StringComparison.Ordinal))
        {
            isMachine = true;
            s_pieceLabel = "Geothermal Generator";
            s_maxRange = DvergrSkyTramPlugin.TurbineBindRange != null ? Mathf.Max(5f, DvergrSkyTramPlugin.TurbineBindRange.Value) : 30f;
        }
        else if (name.StartsWith("ELVOTIA_SkyTramFurnace", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramHearth", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramSpindle", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramDynamo", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramCell", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramCoal", StringComparison.Ordinal) ||
                 name.StartsWith("ELVOTIA_SkyTramTar", StringComparison.Ordinal))
        {
            isMachine = true;
            s_pieceLabel = "Grid Machine";
            // Grid machines use PowerBindRange, with the same 5 m floor and a 12 m fallback.
            s_maxRange = DvergrSkyTramPlugin.PowerBindRange != null ? Mathf.Max(5f, DvergrSkyTramPlugin.PowerBindRange.Value) : 12f;
        }
        else
        {
            // Any other ghost is not a tram piece, so the guide hides.
            Hide();
            return;
        }

        s_active = true;

        // Measure anchor point of ghost
        s_ghostAnchor = MeasureGhostAnchor(ghost, name, isMachine);

        // Scan for nearest towers
        s_reachable.Clear();
        // Reset the search results so nothing from the previous frame survives.
        s_targetNode = null;
        s_nearestDist = float.MaxValue;
        TramNode nearestStrict = null;
        float nearestDistStrict = float.MaxValue;
        bool requireLos = DvergrSkyTramPlugin.RequireLineOfSight == null || DvergrSkyTramPlugin.RequireLineOfSight.Value;

        for (int i = 0; i < TramNode.All.Count; i++)
        {
            TramNode node = TramNode.All[i];
            // Skip the ghost and anything that shares its root object, so the ghost never targets
            // itself.
            if (node == null || !node.IsLive || node.gameObject == null || node.gameObject == ghost || node.transform.root == ghost.transform.root) continue;

            Vector3 targetAnchor = node.Anchor;
            float d = Vector3.Distance(s_ghostAnchor, targetAnchor);

            // Track the nearest node regardless of range, so OutOfRange can still point at
            // something.
            if (d < nearestDistStrict)
            {
                nearestDistStrict = d;
                nearestStrict = node;
            }

            // Only in-range nodes are tested for a clear path, which keeps the ray checks limited
            // to useful candidates.
            if (d <= s_maxRange)
            {
                bool clear = !requireLos || TramNode.HasClearPath(s_ghostAnchor, targetAnchor, ghost.transform, node.transform);
                s_reachable.Add(new CandidateInfo { Node = node, Distance = d, Clear = clear });
            }
        }

        // Clear nodes come before blocked ones, whatever their distance: a clear node at 80 m
        // ranks above a blocked one at 40 m.
        s_reachable.Sort((a, b) => a.Clear == b.Clear ? a.Distance.CompareTo(b.Distance) : (a.Clear ? -1 : 1));

        // No other live node exists at all, so this piece starts a route.
        if (nearestStrict == null)
        {
            s_status = GuideStatus.FirstPiece;
            s_targetNode = null;
            s_nearestDist = 0f;
        }
        else if (s_reachable.Count > 0 && s_reachable[0].Clear)
        {
            s_status = GuideStatus.InRange;
            s_targetNode = s_reachable[0].Node;
            s_nearestDist = s_reachable[0].Distance;
            s_targetAnchor = s_targetNode.Anchor;
        }
        else if (s_reachable.Count > 0 && !s_reachable[0].Clear)
        {
            s_status = GuideStatus.Blocked;
            s_targetNode = s_reachable[0].Node;
            s_nearestDist = s_reachable[0].Distance;
            s_targetAnchor = s_targetNode.Anchor;
        }
        else
        {
            // Nodes exist but none is within range; target the nearest so the red line shows which
            // way to go.
            s_status = GuideStatus.OutOfRange;
            s_targetNode = nearestStrict;
            s_nearestDist = nearestDistStrict;
            s_targetAnchor = s_targetNode.Anchor;
        }

        // Towers get sagging cables, machines get straight lines.
        UpdateVisuals(isTower);
    }

    // ---- Geometry -------------------------------------------------------------

    private static float GetMaxCableDistance()
    {
        // Span setting clamped to 20 to 300 m: 500 gives 300, 10 gives 20, and a missing setting
        // gives 120.
        return DvergrSkyTramPlugin.MaxCableSpanDistance != null ? Mathf.Clamp(DvergrSkyTramPlugin.MaxCableSpanDistance.Value, 20f, 300f) : 120f;
    }

    /// <summary>
    /// Uses TramPiece's measured local anchor when it is non-zero, else a fixed height per kind.
    /// Names matching no kind take the BoxCollider's bounds height (its world-space size), else 2
    /// m. TransformPoint then applies the ghost's position, rotation and scale.
    /// </summary>
    private static Vector3 MeasureGhostAnchor(GameObject ghost, string name, bool isMachine)
    {
        if (isMachine)
        {
            // Machine anchor is a fixed world-space lift and ignores rotation and scale.
            return ghost.transform.position + Vector3.up * 0.8f;
        }

        Vector3 localRef = Vector3.zero;
        if (name.StartsWith("DFG_SkyTramRelay", StringComparison.Ordinal))
        {
            localRef = TramPiece.RelayAnchorLocal != Vector3.zero ? TramPiece.RelayAnchorLocal : new Vector3(0f, 3.8f, 0f);
        }
        else if (name.StartsWith("DFG_SkyTramPylon", StringComparison.Ordinal))
        {
            localRef = TramPiece.PylonAnchorLocal != Vector3.zero ? TramPiece.PylonAnchorLocal : new Vector3(0f, 9.1f, 0f);
        }
        else if (name.StartsWith("DFG_SkyTramDock4", StringComparison.Ordinal))
        {
            localRef = TramPiece.Dock4AnchorLocal != Vector3.zero ? TramPiece.Dock4AnchorLocal : new Vector3(0f, 3.0f, 0f);
        }
        else if (name.StartsWith("DFG_SkyTramPower", StringComparison.Ordinal))
        {
            localRef = TramPiece.PowerAnchorLocal != Vector3.zero ? TramPiece.PowerAnchorLocal : new Vector3(0f, 28f, 0f);
        }
        else if (name.StartsWith("DFG_SkyTramDepot", StringComparison.Ordinal))
        {
            localRef = TramPiece.DepotAnchorLocal != Vector3.zero ? TramPiece.DepotAnchorLocal : new Vector3(0f, 2.5f, 0f);
        }

        if (localRef == Vector3.zero)
        {
            BoxCollider bc = ghost.GetComponent<BoxCollider>();
            if (bc != null)
            {
                localRef = new Vector3(0f, bc.bounds.size.y, 0f);
            }
            else
            {
                localRef = new Vector3(0f, 2f, 0f);
            }
        }

        return ghost.transform.TransformPoint(localRef);
    }

    // ---- World-space Visuals ---------------------------------------------------

    private static void EnsureVisuals()
    {
        // The root's presence marks every line as created, so this runs its body once per
        // lifetime.
        if (s_root != null) return;

        GameObject rootGo = new GameObject("SkyTram_BuildGuide");
        rootGo.transform.SetParent(null, false);
        // Kept out of the scene hierarchy and out of saving.
        rootGo.hideFlags = HideFlags.HideAndDontSave;
        s_root = rootGo.transform;

        s_cableLine = CreateLine("PrimaryCable", 0.12f);
        s_extraLine1 = CreateLine("ExtraCable1", 0.08f);
        s_extraLine2 = CreateLine("ExtraCable2", 0.08f);
        s_targetRing = CreateLine("TargetRing", 0.09f);
        s_targetPillar = CreateLine("TargetPillar", 0.14f);
        s_ghostRing = CreateLine("GhostRing", 0.09f);
    }

    /// <summary>
    /// World-space line aligned to face the camera, without shadows, created disabled so nothing
    /// shows until a Draw call fills it.
    /// </summary>
    private static LineRenderer CreateLine(string name, float width)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCapVertices = 4;
        lr.numCornerVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.startWidth = width;
        lr.endWidth = width;
        lr.material = GetMaterial();
        lr.enabled = false;
        return lr;
    }
    /// <summary>
    /// Built once and shared by all six lines; if no shader is found it stays null and the lookup
    /// is tried again on the next call.
    /// </summary>
    private static Material GetMaterial()
    {
        if (s_material != null) return s_material;

        Shader sh = FindGuideShader();
        if (sh != null)
        {
            s_material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            s_material.name = "SkyTram_GuideMaterial";
            if (s_material.HasProperty("_Color"))
                s_material.SetColor("_Color", Color.white);

            // Assign white texture so the material is visibly white (if the shader has a texture slot)
            Texture2D whiteTex = GetWhiteTex();
            // With a white texture and white color, the vertex colors set per line decide the
            // visible color.
            if (s_material.HasProperty("_MainTex"))
                s_material.SetTexture("_MainTex", whiteTex);
            
            // Disable culling so the line is highly visible from all angles
            if (s_material.HasProperty("_Cull"))
                s_material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        }

        return s_material;
    }

    /// <summary>
    /// Tries the preferred names in order, skipping error and hidden shaders, then scans every
    /// loaded shader for one of the first five names; errors in that scan are swallowed and the
    /// result is null.
    /// </summary>
    private static Shader FindGuideShader()
    {
        string[] names =
        {
            "Custom/Piece", "Legacy Shaders/Diffuse", "Standard",
            "Sprites/Default", "UI/Default", "Particles/Standard Unlit", "Diffuse"
        };
        foreach (string n in names)
        {
            Shader sh = Shader.Find(n);
            if (sh == null) continue;
            string an = sh.name;
            if (an.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0 || an.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)) continue;
            return sh;
        }
        try
        {
            foreach (Shader sh in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (sh == null) continue;
                string an = sh.name;
                if (an.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0 || an.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)) continue;
                if (an == "Custom/Piece" || an == "Legacy Shaders/Diffuse" || an == "Standard" || an == "Sprites/Default" || an == "UI/Default") return sh;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Created once, one opaque white pixel, uploaded without mipmaps.
    /// </summary>
    private static Texture2D GetWhiteTex()
    {
        if (s_white != null) return s_white;
        s_white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "SkyTramGuideWhite" };
        s_white.SetPixel(0, 0, Color.white);
        s_white.Apply(false, false);
        s_white.hideFlags = HideFlags.HideAndDontSave;
        return s_white;
    }
    /// <summary>
    /// Sets color and line shape from the status computed by UpdateGhost, then draws rings at both
    /// anchors and a fading pillar over the target.
    /// </summary>
    private static void UpdateVisuals(bool isTower)
    {
        EnsureVisuals();

        // Nothing to point at: hide the cable lines and draw only a blue ring around the ghost
        // anchor.
        if (s_status == GuideStatus.FirstPiece || s_targetNode == null)
        {
            if (s_cableLine != null) s_cableLine.enabled = false;
            if (s_extraLine1 != null) s_extraLine1.enabled = false;
            if (s_extraLine2 != null) s_extraLine2.enabled = false;
            if (s_targetRing != null) s_targetRing.enabled = false;
            if (s_targetPillar != null) s_targetPillar.enabled = false;

            Color firstColor = new Color(0.35f, 0.78f, 1f, 0.85f);
            DrawCircle(s_ghostRing, s_ghostAnchor, 1.2f, firstColor);
            return;
        }

        Color primaryColor;
        bool useCableSag;

        // Only a tower in range gets a sagging cable; every other case gets a straight line.
        if (isTower && s_status == GuideStatus.InRange)
        {
            primaryColor = new Color(0.28f, 1.0f, 0.45f, 0.95f); // Beacon Green
            useCableSag = true;
        }
        else if (s_status == GuideStatus.InRange)
        {
            primaryColor = new Color(0.28f, 1.0f, 0.45f, 0.95f); // Machine in range Green
            useCableSag = false;
        }
        else if (s_status == GuideStatus.Blocked)
        {
            primaryColor = new Color(1.0f, 0.72f, 0.12f, 0.95f); // LOS Blocked Amber/Yellow
            useCableSag = false;
        }
        else
        {
            primaryColor = new Color(0.9f, 0.15f, 0.15f, 0.95f); // Out of range Red
            useCableSag = false;
        }

        // Draw primary cable / laser
        DrawCableOrLaser(s_cableLine, s_ghostAnchor, s_targetAnchor, primaryColor, useCableSag);

        // Draw secondary cable links if in range
        if (s_status == GuideStatus.InRange && s_reachable.Count > 1 && s_reachable[1].Clear)
        {
            Color c2 = new Color(0.25f, 0.85f, 0.95f, 0.65f); // Cyan tint
            DrawCableOrLaser(s_extraLine1, s_ghostAnchor, s_reachable[1].Node.Anchor, c2, isTower);
        }
        else
        {
            if (s_extraLine1 != null) s_extraLine1.enabled = false;
        }

        if (s_status == GuideStatus.InRange && s_reachable.Count > 2 && s_reachable[2].Clear)
        {
            Color c3 = new Color(0.25f, 0.85f, 0.95f, 0.50f);
            DrawCableOrLaser(s_extraLine2, s_ghostAnchor, s_reachable[2].Node.Anchor, c3, isTower);
        }
        else
        {
            if (s_extraLine2 != null) s_extraLine2.enabled = false;
        }

        // Cap markers
        DrawCircle(s_ghostRing, s_ghostAnchor, 1.2f, primaryColor);
        DrawCircle(s_targetRing, s_targetAnchor, 1.5f, primaryColor);
        DrawPillar(s_targetPillar, s_targetAnchor, 10f, primaryColor);
    }

    /// <summary>
    /// A line counts as drawable only if its material has a real shader; error and hidden shaders
    /// would draw wrongly, so such lines stay off.
    /// </summary>
    private static bool IsLineSafe(LineRenderer line)
    {
        if (line == null) return false;
        Material mat = line.material;
        if (mat == null || mat.shader == null) return false;
        string n = mat.shader.name;
        if (n.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0 || n.StartsWith("Hidden/")) return false;
        return true;
    }
    /// <summary>
    /// Draws a sagging curve when sag is set, else a straight two-point line; the line is disabled
    /// when IsLineSafe fails.
    /// </summary>
    private static void DrawCableOrLaser(LineRenderer line, Vector3 from, Vector3 to, Color color, bool sag)
    {
        if (!IsLineSafe(line)) { if (line != null) line.enabled = false; return; }

        line.startColor = color;
        line.endColor = color;

        if (sag)
        {
            line.positionCount = CableSegments;
            float dist = (to - from).magnitude;
            // Sag depth comes from the CableSag setting, with negative values raised to 0 and 0.06
            // used when the setting is missing.
            float depth = DvergrSkyTramPlugin.CableSag != null ? Mathf.Max(0f, DvergrSkyTramPlugin.CableSag.Value) : 0.06f;

            for (int i = 0; i < CableSegments; i++)
            {
                // With 16 segments, t steps by 1/15: i = 0 gives the start anchor, i = 15 the end
                // anchor, and each point is lifted or lowered by TramRouter.SagOffset for that t.
                float t = (float)i / (CableSegments - 1);
                Vector3 p = from + (to - from) * t;
                p.y += TramRouter.SagOffset(t, depth, dist);
                line.SetPosition(i, p);
            }
        }
        else
        {
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
        }

        line.enabled = true;
    }

    /// <summary>
    /// Horizontal ring in the XZ plane at the center's height, stepping 360 / 24 = 15 degrees
    /// between points.
    /// </summary>
    private static void DrawCircle(LineRenderer line, Vector3 center, float radius, Color color)
    {
        if (!IsLineSafe(line)) { if (line != null) line.enabled = false; return; }
        line.positionCount = RingSegments;
        // Loop closes the ring by joining the last point back to the first.
        line.loop = true;
        line.startColor = color;
        line.endColor = color;

        for (int i = 0; i < RingSegments; i++)
        {
            float angle = ((float)i / RingSegments) * Mathf.PI * 2f;
            float dx = Mathf.Cos(angle) * radius;
            float dz = Mathf.Sin(angle) * radius;
            Vector3 p = new Vector3(center.x + dx, center.y, center.z + dz);
            line.SetPosition(i, p);
        }

        line.enabled = true;
    }

    /// <summary>
    /// Vertical line rising from basePos, fading from the color to fully transparent at the top.
    /// </summary>
    private static void DrawPillar(LineRenderer line, Vector3 basePos, float height, Color color)
    {
        if (!IsLineSafe(line)) { if (line != null) line.enabled = false; return; }
        line.positionCount = 2;
        // Loop is set explicitly so the two-point pillar never closes back on itself.
        line.loop = false;
        line.startColor = color;
        Color transparent = color;
        transparent.a = 0f;
        line.endColor = transparent;

        line.SetPosition(0, basePos);
        line.SetPosition(1, basePos + Vector3.up * height);
        line.enabled = true;
    }

    // ---- Screen-Space IMGUI Overlay ---------------------------------------------

    private static void EnsureStyles()
    {
        // Built lazily from DrawGUI because GUI.skin is only usable during GUI calls.
        if (s_stylesReady) return;
        s_white = GetWhiteTex();
        s_titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        s_subStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Normal,
            alignment = TextAnchor.MiddleCenter
        };
        s_reticleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        s_stylesReady = true;
    }

    /// <summary>
    /// Draws nothing unless UpdateGhost left an active status and the guide is enabled.
    /// </summary>
    public static void DrawGUI()
    {
        if (!s_active || s_status == GuideStatus.None) return;
        if (DvergrSkyTramPlugin.BuildGuideEnabled != null && !DvergrSkyTramPlugin.BuildGuideEnabled.Value) return;

        // Suppress hints when any game UI panel is open
        if (TramNodePanel.IsOpen) return;
        if (Chat.instance != null && Chat.instance.HasFocus()) return;
        if (Console.IsVisible()) return;
        if (TextInput.IsVisible()) return;
        if (Minimap.IsOpen()) return;
        if (InventoryGui.IsVisible()) return;

        EnsureStyles();

        // 1. Draw Top Status HUD Banner
        if (DvergrSkyTramPlugin.BuildGuideShowHud == null || DvergrSkyTramPlugin.BuildGuideShowHud.Value)
        {
            DrawTopBanner();
        }

        // 2. Draw dynamic floating status badge on crosshair
        if (DvergrSkyTramPlugin.BuildGuideShowReticle != null && DvergrSkyTramPlugin.BuildGuideShowReticle.Value)
        {
            DrawReticleBadge();
        }
    }

    /// <summary>
    /// Banner is 530 px wide, centered horizontally 65 px from the top; its title, subtitle and
    /// accent color follow s_status.
    /// </summary>
    private static void DrawTopBanner()
    {
        float bw = 530f;
        float bx = (Screen.width - bw) * 0.5f;
        float by = 65f;
        Rect banner = new Rect(bx, by, bw, 58f);

        Color accent;
        string title;
        string sub;

        string tName = s_targetNode != null ? s_targetNode.DisplayName : "Tower";

        if (s_status == GuideStatus.InRange)
        {
            accent = new Color(0.28f, 1.0f, 0.45f, 0.88f);
            // Leeway is range minus distance: a 120 m range with the target at 95.3 m leaves 24.7
            // m.
            float leeway = s_maxRange - s_nearestDist;
            title = string.Format("<color=#4ade80>⚡ {0} IN RANGE — {1:0.0}m / {2:0}m</color>", s_pieceLabel.ToUpperInvariant(), s_nearestDist, s_maxRange);

            // Counts every clear in-range node, so the "and N more" wording can exceed the two
            // extra preview lines and the number of links placement makes.
            int reachableCount = 0;
            for (int i = 0; i < s_reachable.Count; i++)
            {
                if (s_reachable[i].Clear) reachableCount++;
            }
            sub = reachableCount > 1
                ? string.Format("Place it and the cables string to <color=#ffffff>{0}</color> and {1} more ({2:0.0}m leeway)", tName, reachableCount - 1, leeway)
                : string.Format("Place it and the cable strings to <color=#ffffff>{0}</color> ({1:0.0}m leeway)", tName, leeway);
        }
        else if (s_status == GuideStatus.Blocked)
        {
            accent = new Color(1.0f, 0.72f, 0.12f, 0.88f);
            title = string.Format("<color=#fbbf24>⚠ {0} IN RANGE BUT BLOCKED — {1:0.0}m / {2:0}m</color>", s_pieceLabel.ToUpperInvariant(), s_nearestDist, s_maxRange);
            sub = string.Format("<color=#fca5a5>Line of sight to {0} is obstructed by terrain or a structure!</color>", tName);
        }
        else if (s_status == GuideStatus.OutOfRange)
        {
            accent = new Color(0.78f, 0.16f, 0.16f, 0.9f);
            // Shortfall to close: a node at 150 m with a 120 m maximum asks the player to move
            // 30.0 m closer.
            float extra = s_nearestDist - s_maxRange;
            title = string.Format("<color=#ef4444>✖ {0} OUT OF RANGE — {1:0.0}m (Max: {2:0}m)</color>", s_pieceLabel.ToUpperInvariant(), s_nearestDist, s_maxRange);
            sub = string.Format("Nearest is <color=#ffffff>{0}</color> — Move <color=#fca5a5>{1:0.0}m closer</color> to connect cable", tName, extra);
        }
        else // GuideStatus.FirstPiece
        {
            accent = new Color(0.35f, 0.78f, 1.0f, 0.88f);
            title = string.Format("<color=#67e8f9>ℹ {0} — FIRST CABLE PIECE</color>", s_pieceLabel.ToUpperInvariant());
            sub = "No existing towers within reach. Place this to establish your route's anchor point!";
        }

        Box(banner, new Color(0.07f, 0.08f, 0.11f, 0.9f));
        Outline(banner, accent, 1.8f);
        GUI.Label(new Rect(banner.x + 8f, banner.y + 7f, banner.width - 16f, 22f), title, s_titleStyle);
        GUI.Label(new Rect(banner.x + 8f, banner.y + 30f, banner.width - 16f, 20f), sub, s_subStyle);
    }

    /// <summary>
    /// Small badge 32 px below screen center; the first piece has no distance to show, so it draws
    /// nothing.
    /// </summary>
    private static void DrawReticleBadge()
    {
        if (s_status == GuideStatus.FirstPiece) return;

        float bw = 220f;
        float bh = 26f;
        float bx = (Screen.width - bw) * 0.5f;
        float by = Screen.height * 0.5f + 32f;
        Rect badge = new Rect(bx, by, bw, bh);

        string txt;
        Color accent;
        if (s_status == GuideStatus.InRange)
        {
            accent = new Color(0.28f, 1.0f, 0.45f, 0.85f);
            txt = string.Format("<color=#4ade80>⚡ {0:0.0}m (In Range)</color>", s_nearestDist);
        }
        else if (s_status == GuideStatus.Blocked)
        {
            accent = new Color(1.0f, 0.72f, 0.12f, 0.85f);
            txt = string.Format("<color=#fbbf24>⚠ {0:0.0}m (Blocked LOS)</color>", s_nearestDist);
        }
        else
        {
            accent = new Color(0.78f, 0.16f, 0.16f, 0.85f);
            // Shows the excess past range: 150 m against 120 m reads "+30.0m".
            txt = string.Format("<color=#ef4444>✖ {0:0.0}m (+{1:0.0}m)</color>", s_nearestDist, s_nearestDist - s_maxRange);
        }

        Box(badge, new Color(0.06f, 0.07f, 0.09f, 0.85f));
        Outline(badge, accent, 1.2f);
        GUI.Label(badge, txt, s_reticleStyle);
    }

    /// <summary>
    /// Fills a rect by tinting the white texture, then restores GUI.color so later GUI drawing is
    /// not tinted.
    /// </summary>
    private static void Box(Rect rect, Color color)
    {
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, s_white);
        GUI.color = old;
    }

    /// <summary>
    /// Four strips of the given thickness drawn inside the rect's edges, so the outline never grows
    /// the rect.
    /// </summary>
    private static void Outline(Rect rect, Color color, float thickness)
    {
        Box(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Box(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Box(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Box(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }
}
