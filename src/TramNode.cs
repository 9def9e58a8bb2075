/*
 * Keeps a static registry of tram nodes and stores each node's cables and docking berths on its
 * networked ZDO, so every client reads the same links. Cables are a count plus a pair of indexed
 * keys per cable: TryAddEdge appends one, RemoveEdge shifts later ones down, and RepairEdges
 * rebinds broken ones once per session on the server. Berths are per-berth keys holding a ship id;
 * Occupant checks each ship and erases records that no longer hold, so reading a berth can write
 * to the ZDO. Awake registers the node, Start drops invalid and ghost instances, and OnDestroy
 * removes it. Hover text and Interact open TramNodePanel for this node.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>
    /// A tram node, pylon or depot. Each carries a cable to every node
    /// listed on its ZDO.
    /// </summary>
    public class TramNode : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Number of cables stored on the ZDO; cable i lives under KeyEdge(i) and KeyEdgePos(i), so
        /// valid indexes run from 0 to this count minus one.
        /// </summary>
        public const string KeyEdges    = "tram_edges";
        public const string KeyName     = "tram_name";
        /// <summary>
        /// Holds the ship id for berth 0; DockKey appends the berth number for the others, so berth
        /// 2 reads tram_dock2.
        /// </summary>
        public const string KeyDock     = "tram_dock";

        // One key per cable for the node at its far end, one for that node's anchor.
        public static string KeyEdge(int index)    { return "tram_e" + index; }
        /// <summary>
        /// Index 3 maps to tram_e3 and tram_ep3; both keys share an index, so RemoveEdge must move
        /// them together.
        /// </summary>
        public static string KeyEdgePos(int index) { return "tram_ep" + index; }

        /// <summary>
        /// Filled in Awake and emptied in Start (for invalid or ghost nodes) and OnDestroy; it can
        /// also hold the registered prefab, so lookups filter with IsValid or IsLive.
        /// </summary>
        public static readonly List<TramNode> All = new List<TramNode>();

        private ZNetView m_nview;
        private float m_useDown;
        private float m_holdUsed;
        /// <summary>
        /// Used only by the Anchor fallback when no anchor constant applies.
        /// </summary>
        private BoxCollider m_collider;
        /// <summary>
        /// Set once in Awake; decides kind, berth count, default name and anchor.
        /// </summary>
        private string m_prefabName;

        /// <summary>
        /// Cached after the first successful lookup; while it stays null, each call tries the
        /// lookup again.
        /// </summary>
        private static MethodInfo s_getPrefabName;
        private static MethodInfo s_getLocalPlayer;
        /// <summary>
        /// Makes RepairEdges run at most once per session after it has done its work.
        /// </summary>
        private static bool s_edgesRepaired;
        /// <summary>
        /// int.MinValue marks the layer as not yet looked up, because NameToLayer returns -1 for an
        /// unknown layer.
        /// </summary>
        private static int s_ghostLayer = int.MinValue;
        /// <summary>
        /// Keys already logged by ShowMeshes; HashSet.Add returning false suppresses repeats.
        /// </summary>
        private static readonly HashSet<string> s_drawLogged = new HashSet<string>();

        public enum Kind
        {
            Pylon = 2,
            Depot = 1,
        }

        // The prefab name, looked up by reflection because the method is not
        // public in every game version.
        internal static string PrefabNameOf(ZNetView view)
        {
            // An empty name matches none of the prefab names this class checks, so the node is
            // treated as a plain pylon.
            if (view == null)
            {
                return string.Empty;
            }
            if (s_getPrefabName == null)
            {
                s_getPrefabName = typeof(ZNetView).GetMethod("GetPrefabName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            if (s_getPrefabName == null)
            {
                return string.Empty;
            }
            // A failed invoke or a non-string result also gives an empty string.
            try
            {
                return s_getPrefabName.Invoke(view, null) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // The local player, else the player this client owns, else the first one.
        internal static Player LocalPlayer()
        {
            if (s_getLocalPlayer == null)
            {
                s_getLocalPlayer = typeof(Player).GetMethod("GetLocalPlayer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            }
            if (s_getLocalPlayer != null)
            {
                // Any exception falls through to the scan of all players.
                try
                {
                    Player local = s_getLocalPlayer.Invoke(null, null) as Player;
                    if (local != null)
                    {
                        return local;
                    }
                }
                catch
                {
                }
            }
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                ZNetView view = players[i] != null ? players[i].GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    return players[i];
                }
            }
            // Null when there are no players at all.
            return players.Count > 0 ? players[0] : null;
        }

        public ZNetView NV => m_nview;

        public ZDO Zdo
        {
            // Null whenever the view is missing or invalid; every reader below treats null as no
            // data.
            get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; }
        }

        public ZDOID Id
        {
            get { ZDO z = Zdo; return z != null ? z.m_uid : ZDOID.None; }
        }

        public bool IsValid { get { return m_nview != null && m_nview.IsValid(); } }

        // A real node in the world: valid, not a build ghost, and not the
        // registered prefab itself.
        public bool IsLive
        {
            get
            {
                // Ghosts and invalid views are never live, and neither is anything checked before
                // ZNetScene exists.
                if (!IsValid || ZNetScene.instance == null || OnGhostLayer())
                {
                    return false;
                }
                // ZNetScene.GetPrefab returns the registered object itself, so comparing it with
                // this GameObject excludes the prefab while letting every placed copy through.
                GameObject canonical = ZNetScene.instance.GetPrefab(m_prefabName);
                return canonical != null && canonical != gameObject;
            }
        }

        private bool OnGhostLayer()
        {
            if (s_ghostLayer == int.MinValue)
            {
                s_ghostLayer = LayerMask.NameToLayer("ghost");
            }
            // When the ghost layer does not exist, no node counts as a ghost.
            return s_ghostLayer >= 0 && gameObject.layer == s_ghostLayer;
        }

        // ---------- state -----------------------------------------------

        // An anchor set from outside, in local space, used instead of the
        // prefab's own.
        private bool m_anchorOverride;
        /// <summary>
        /// Read only while m_anchorOverride is set.
        /// </summary>
        private Vector3 m_anchorLocal;

        /// <summary>
        /// Once called, Anchor uses this point instead of the prefab constants; nothing in this
        /// class clears the override.
        /// </summary>
        public void UseAnchor(Vector3 local)
        {
            m_anchorLocal = local;
            m_anchorOverride = true;
        }

        public Kind NodeKind
        {
            // The built-in depot names are checked first, then prefabs registered by other
            // plug-ins through TramGraph, and anything else, including the relay, is a pylon.
            get
            {
                // Depot, quay and base power stations.
                if (m_prefabName == "DFG_SkyTramDepot" || m_prefabName == "DFG_SkyTramDock4" || m_prefabName == "DFG_SkyTramPower")
                {
                    return Kind.Depot;
                }
                // Another plug-in's prefab is what it was registered as.
                bool depot;
                string label;
                if (TramGraph.TryForeign(m_prefabName, out depot, out label))
                {
                    return depot ? Kind.Depot : Kind.Pylon;
                }
                return Kind.Pylon;
            }
        }

        public bool IsDepot { get { return NodeKind == Kind.Depot; } }

        public int BerthCount
        {
            // The quay and the power station have four berths; every other node, pylons included,
            // has one. BerthCountOf must give the same answer from a ZDO.
            get { return m_prefabName == "DFG_SkyTramDock4" || m_prefabName == "DFG_SkyTramPower" ? 4 : 1; }
        }

        // The berth count from a zdo alone.
        public static int BerthCountOf(ZDO zdo)
        {
            // With no ZDO the answer falls back to one berth.
            if (zdo == null)
            {
                return 1;
            }
            int prefab = zdo.GetPrefab();
            // Compares the ZDO's prefab hash with the stable hash of the same names BerthCount
            // checks.
            return prefab == "DFG_SkyTramDock4".GetStableHashCode() || prefab == "DFG_SkyTramPower".GetStableHashCode() ? 4 : 1;
        }

        // Berth 0 uses the plain key, the others get their number appended.
        public static string DockKey(int berth)
        {
            // Any berth at or below zero shares berth 0's key.
            return berth <= 0 ? KeyDock : KeyDock + berth;
        }

        // The ship docked at that berth, by its id, as the depot records it.
        public ZDOID DockedAt(int berth)
        {
            ZDO z = Zdo;
            // Raw record, not checked the way Occupant checks it, so it can name a ship that has
            // left.
            return z != null ? z.GetZDOID(DockKey(berth)) : ZDOID.None;
        }

        public ZDOID DockedId { get { return DockedAt(0); } }

        // The first ship at a berth that is not on its way; a ship on its way
        // only when no other is there.
        public ZDOID ParkedId()
        {
            // Example: berth 0 holds an en-route ship A and berth 1 a parked ship B, so the result
            // is B; with only A it is A; with none it is ZDOID.None. Each Occupant call may clear
            // stale berth keys.
            ZDO zdo = Zdo;
            ZDOID enRoute = ZDOID.None;
            int berths = BerthCount;
            for (int i = 0; i < berths; i++)
            {
                ZDO ship = Occupant(zdo, i);
                if (ship == null)
                {
                    continue;
                }
                if (ship.GetInt("tram_state", 0) != TramShip.EnRoute)
                {
                    return ship.m_uid;
                }
                if (enRoute.IsNone())
                {
                    enRoute = ship.m_uid;
                }
            }
            return enRoute;
        }

        public bool Holds(ZDOID ship)
        {
            if (ship.IsNone())
            {
                return false;
            }
            // Reads the raw records through DockedAt, so a stale record still counts as held.
            int berths = BerthCount;
            for (int i = 0; i < berths; i++)
            {
                if (DockedAt(i) == ship)
                {
                    return true;
                }
            }
            return false;
        }

        // The berth this ship answers at, the one it already holds if any,
        // else the first berth with nobody in it. -1 when every berth on the
        // depot is taken.
        public static int ClaimBerth(ZDO depot, ZDOID ship)
        {
            // Returns -1 for a missing depot or no ship, without writing anything.
            if (depot == null || ship.IsNone())
            {
                return -1;
            }
            int berths = BerthCountOf(depot);
            int held = -1;
            int free = -1;
            // A berth the ship already holds wins over an earlier free one: with berth 0 empty and
            // the ship at berth 2, the result is 2. Occupant clears stale records first, so a
            // departed ship's berth can come back free.
            for (int i = 0; i < berths; i++)
            {
                ZDO z = Occupant(depot, i);
                if (z != null && z.m_uid == ship)
                {
                    held = i;
                }
                if (z == null && free < 0)
                {
                    free = i;
                }
            }
            int berth = held >= 0 ? held : free;
            if (berth < 0)
            {
                return -1;
            }
            // Rewritten even when the ship already held this berth, which leaves the value
            // unchanged.
            depot.Set(DockKey(berth), ship);
            return berth;
        }

        public static ZDO Occupant(ZDO depot, int berth)
        {
            // Reading a berth can delete its key below, so callers should not assume the ZDO is
            // untouched.
            if (depot == null || berth < 0)
            {
                return null;
            }
            ZDOMan zdoMan = ZDOMan.instance;
            string key = DockKey(berth);
            ZDOID shipId = depot.GetZDOID(key);
            if (shipId.IsNone() || zdoMan == null)
            {
                return null;
            }
            ZDO ship = zdoMan.GetZDO(shipId);
            // The recorded id points to no known ZDO, so the record is dropped.
            if (ship == null)
            {
                depot.RemoveZDOID(key);
                return null;
            }
            int state = ship.GetInt("tram_state", 0);
            ZDOID home = ship.GetZDOID("tram_home");
            ZDOID dst = ship.GetZDOID("tram_dst");

            // On its way, to or from this depot.
            bool travelling = state == TramShip.EnRoute && (home == depot.m_uid || dst == depot.m_uid);

            // At home here, and within 40 m of the depot on the level.
            bool anchored = state != TramShip.Stored && state != TramShip.EnRoute && home == depot.m_uid;
            // Height is ignored: a ship at (30, 80, 30) and a depot at (0, 10, 0) are about 42.4 m
            // apart on the level, over 40, so the ship no longer counts and its berth is cleared.
            if (anchored)
            {
                Vector3 there = ship.GetPosition();
                Vector3 mine = depot.GetPosition();
                there.y = mine.y;
                if ((there - mine).sqrMagnitude > 40f * 40f)
                {
                    anchored = false;
                }
            }
            // A stored ship is neither travelling nor anchored, so its berth is released.
            if (travelling || anchored)
            {
                return ship;
            }
            // A ship that no longer belongs at this berth frees it.
            depot.RemoveZDOID(key);
            return null;
        }

        /// <summary>
        /// Clears every berth that records this ship, checking raw keys without Occupant's tests.
        /// </summary>
        public static void ReleaseBerth(ZDO depot, ZDOID ship)
        {
            if (depot == null || ship.IsNone())
            {
                return;
            }
            int berths = BerthCountOf(depot);
            for (int i = 0; i < berths; i++)
            {
                if (depot.GetZDOID(DockKey(i)) == ship)
                {
                    depot.RemoveZDOID(DockKey(i));
                }
            }
        }

        // An airship is on this pad right now, docked or arriving.
        public bool HasAirship
        {
            get
            {
                // ShipOnPad also catches a ship on the pad that no berth records.
                return DockedCount() > 0 || TramShip.ShipOnPad(this) != null;
            }
        }

        // How many airships are here, docked or arriving.
        public int DockedCount()
        {
            // Counts through Occupant, so stale berths are cleared as they are counted.
            ZDO zdo = Zdo;
            int n = 0;
            int berths = BerthCount;
            for (int i = 0; i < berths; i++)
            {
                if (Occupant(zdo, i) != null)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns -1 when all berths are occupied; a pylon's single berth can still report 0.
        /// </summary>
        public int FirstFreeBerth()
        {
            ZDO zdo = Zdo;
            int berths = BerthCount;
            for (int i = 0; i < berths; i++)
            {
                if (Occupant(zdo, i) == null)
                {
                    return i;
                }
            }
            return -1;
        }

        // Somewhere to put the next airship.
        public bool HasRoom { get { return IsDepot && FirstFreeBerth() >= 0; } }

        public string DisplayName
        {
            get
            {
                // A name stored on the ZDO wins; then the built-in names, then another plug-in's
                // label, then the generic kind.
                ZDO zdo = Zdo;
                string given = zdo != null ? zdo.GetString(KeyName) : string.Empty;
                if (!string.IsNullOrEmpty(given))
                {
                    return given;
                }
                if (m_prefabName == "DFG_SkyTramDock4")
                {
                    return "Sky-Tram Quay";
                }
                if (m_prefabName == "DFG_SkyTramPower")
                {
                    return "Base Power";
                }
                if (m_prefabName == "DFG_SkyTramRelay")
                {
                    return "Relay";
                }
                bool depot;
                string label;
                if (TramGraph.TryForeign(m_prefabName, out depot, out label))
                {
                    return label;
                }
                return IsDepot ? "Tram Depot" : "Tram Pylon";
            }
        }

        public Vector3 Anchor
        {
            get
            {
                // The override wins over every prefab constant.
                if (m_anchorOverride)
                {
                    return transform.TransformPoint(m_anchorLocal);
                }
                // Straight off the prefab, so every node of one kind ends at
                // exactly the same height.
                Vector3 mine = m_prefabName == "DFG_SkyTramRelay" ? TramPiece.RelayAnchorLocal : !IsDepot ? TramPiece.PylonAnchorLocal
                        : m_prefabName == "DFG_SkyTramDock4" ? TramPiece.Dock4AnchorLocal
                        : m_prefabName == "DFG_SkyTramPower" ? TramPiece.PowerAnchorLocal
                        : TramPiece.DepotAnchorLocal;
                // No anchor known: the top of the collider, or a metre up.
                if (mine == Vector3.zero)
                {
                    // Uses the height of the BoxCollider's bounds, or 1 m when there is no
                    // collider, straight above the pivot.
                    mine = new Vector3(0f, m_collider != null ? m_collider.bounds.size.y : 1f, 0f);
                }
                // Converts the local point to world space, so rotating or scaling the node moves
                // its anchor.
                return transform.TransformPoint(mine);
            }
        }

        public int EdgeCount
        {
            get
            {
                ZDO z = Zdo;
                // A negative stored count becomes 0 and a count above MaxLinks is cut to it, so
                // extra cables past the limit are ignored but not erased.
                return z != null ? Mathf.Clamp(z.GetInt(KeyEdges), 0, MaxLinks) : 0;
            }
        }

        // Read per call, not cached across the file: the Mathf.Clamp keeps a
        // ZDO that once held a higher count from stringing more cables than
        // the config now allows.
        internal static int MaxLinks
        { get { return DvergrSkyTramPlugin.MaxLinksPerNode == null ? 16 : Mathf.Clamp(DvergrSkyTramPlugin.MaxLinksPerNode.Value, 1, 64); } }

        public ZDOID EdgeTarget(int index)
        {
            ZDO z = Zdo;
            // Out-of-range indexes give ZDOID.None rather than reading an unrelated key.
            return z != null && index >= 0 && index < EdgeCount ? z.GetZDOID(KeyEdge(index)) : ZDOID.None;
        }

        public Vector3 EdgePosition(int index)
        {
            ZDO z = Zdo;
            // Falls back to this node's own position when the index is out of range or the key is
            // missing.
            return z != null && index >= 0 && index < EdgeCount ? z.GetVec3(KeyEdgePos(index), transform.position) : transform.position;
        }

        // A node already linked to the target keeps that cable; any other needs a free slot.
        public bool HasRoomForCable(ZDOID target)
        {
            // Lets an existing link be saved again even when the node is full.
            return HasEdgeTo(target) || EdgeCount < MaxLinks;
        }

        public bool HasEdgeTo(ZDOID target)
        {
            int count = EdgeCount;
            for (int i = 0; i < count; i++)
            {
                if (EdgeTarget(i) == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan that checks IsValid only, so a caller that needs a real node checks IsLive
        /// itself, as RepairOwnEdges does.
        /// </summary>
        public static TramNode Find(ZDOID id)
        {
            if (id.IsNone())
            {
                return null;
            }
            for (int i = 0; i < All.Count; i++)
            {
                TramNode node = All[i];
                if (node != null && node.IsValid && node.Id == id)
                {
                    return node;
                }
            }
            return null;
        }

        public static TramNode Nearest(Vector3 point, float maxDistance, Kind? kind = null)
        {
            TramNode best = null;
            // Squared distances avoid square roots: a maxDistance of 6 starts the bound at 36, and
            // the strict comparison keeps the first node found on a tie.
            float bestD = maxDistance * maxDistance;
            for (int i = 0; i < All.Count; i++)
            {
                TramNode node = All[i];
                if (node == null || !node.IsLive)
                {
                    continue;
                }
                if (kind.HasValue && node.NodeKind != kind.Value)
                {
                    continue;
                }
                // Measured to each node's anchor, not its pivot.
                float d = (node.Anchor - point).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = node;
                }
            }
            return best;
        }

        // ---------- lifecycle -------------------------------------------

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_collider = GetComponent<BoxCollider>();

            // Without a ZNetView the component disables itself and never joins All.
            if (m_nview == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: a tram node has no ZNetView and will do nothing.");
                enabled = false;
                return;
            }
            // Guards against registering the same instance twice.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
            m_prefabName = PrefabNameOf(m_nview);
        }

        private void Start()
        {
            // Runs before the validity check, so ghosts and invalid copies still get their meshes
            // shown.
            ShowMeshes();
            if (!IsValid || OnGhostLayer())
            {
                // Ghosts and invalid views leave the registry, so Find and Nearest never see them
                // after Start.
                All.Remove(this);
                return;
            }
            // The registered prefab stays in All but skips logging and depot growth.
            if (!IsLive)
            {
                return;
            }
            DvergrSkyTramPlugin.Debug(NodeKind + " " + m_prefabName + " at " + transform.position + " carries " + EdgeCount + " cable(s). Anchor " + Anchor + ".");

            if (IsDepot)
            {
                TramUpgrades.GrowDepot(Zdo);
            }
        }

        // Turns on every renderer that has a mesh to show, leaving out the
        // wear and destruction stages, and logs what was shown.
        private void ShowMeshes()
        {
            bool ghost = OnGhostLayer();
            // Includes inactive children, so parts switched off in the prefab are also turned on.
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            int shown = 0;
            int vertices = 0;
            Bounds seen = new Bounds(transform.position, Vector3.zero);
            bool seenAny = false;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null)
                {
                    continue;
                }
                string partName = r.gameObject.name;
                // Wear and destruction stage meshes stay as they were, so the node shows only its
                // intact model.
                if (partName.StartsWith("worn", StringComparison.OrdinalIgnoreCase)
                    || partName.StartsWith("broken", StringComparison.OrdinalIgnoreCase)
                    || partName.StartsWith("destruction", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                MeshFilter filter = r.GetComponent<MeshFilter>();
                // Renderers without a mesh of at least one triangle are skipped and not counted.
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount < 3)
                {
                    continue;
                }
                r.enabled = true;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // A placed node moves its visible parts to the default layer; a ghost keeps its
                // layer so OnGhostLayer still sees it.
                if (!ghost)
                {
                    r.gameObject.layer = 0;
                }
                vertices += filter.sharedMesh.vertexCount;
                shown++;
                // The first shown renderer replaces the zero-size starting bounds; later ones grow
                // them.
                if (!seenAny)
                {
                    seen = r.bounds;
                    seenAny = true;
                }
                else
                {
                    seen.Encapsulate(r.bounds);
                }
            }

            // Logged once per prefab and ghost state, because Start runs for
            // every instance of every node kind.
            string key = (m_prefabName ?? name) + (ghost ? " ghost" : "");
            if (s_drawLogged.Add(key))
            {
                string spans = !seenAny ? " has nothing to draw"
                    : " spans " + seen.size.x.ToString("0.0") + " x " + seen.size.y.ToString("0.0") + " x " + seen.size.z.ToString("0.0")
                        + " m around " + seen.center.ToString("0.0");
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + key + " shows " + shown + " mesh(es), " + vertices + " vertices," + spans + ".");
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // ---------- cables ----------------------------------------------

        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        public bool TryAddEdge(ZDOID target, Vector3 targetAnchor)
        {
            ZDO zdo = Zdo;
            // Rejects a missing ZDO, no target, and a cable to this node itself.
            if (zdo == null || target.IsNone() || target == Id)
            {
                return false;
            }
            int count = EdgeCount;
            if (count >= MaxLinks)
            {
                return false;
            }
            if (HasEdgeTo(target))
            {
                return false;
            }
            // Example: with 2 cables the new one goes to index 2 and the count becomes 3. Only
            // this side is written; a two-way link needs the same call on the far node.
            zdo.Set(KeyEdge(count), target);
            zdo.Set(KeyEdgePos(count), targetAnchor);
            // The count goes up after both keys are written, so no read through EdgeCount sees an
            // index without its keys.
            zdo.Set(KeyEdges, count + 1);
            DvergrSkyTramPlugin.Debug("cable " + Id + " -> " + target + " (" + count + " on " + DisplayName + ")");
            return true;
        }

        // Once per session, on the server: checks every live node's cables and
        // rebinds those whose far node is gone to a node standing where it was.
        internal static void RepairEdges()
        {
            if (s_edgesRepaired)
            {
                return;
            }
            ZNet net = ZNet.instance;
            // Clients mark themselves done without touching cables; with no ZNet at all the repair
            // still runs.
            if (net != null && !net.IsServer())
            {
                s_edgesRepaired = true;
                return;
            }
            int live = 0;
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i] != null && All[i].IsLive)
                {
                    live++;
                }
            }
            // No live node yet: the flag stays unset so a later call can try again.
            if (live == 0)
            {
                return;
            }
            // Set before the loop, so cables added while repairing never trigger a second pass.
            s_edgesRepaired = true;
            for (int i = 0; i < All.Count; i++)
            {
                TramNode node = All[i];
                if (node != null && node.IsLive)
                {
                    node.RepairOwnEdges();
                }
            }
        }

        /// <summary>
        /// For each cable: a live far node is kept, a far ZDO that exists but is not loaded is left
        /// alone, and only a cable whose ZDO is gone is rebound or logged as missing.
        /// </summary>
        private void RepairOwnEdges()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            int count = EdgeCount;
            StringBuilder text = new StringBuilder();
            text.Append(DisplayName).Append(" at ").Append(Id).Append(" cables:");
            if (count == 0)
            {
                text.Append(" none");
            }
            for (int i = 0; i < count; i++)
            {
                ZDOID target = EdgeTarget(i);
                TramNode there = Find(target);
                if (there != null && there.IsLive)
                {
                    text.Append(" -> ").Append(there.DisplayName).Append(" ").Append(there.Id);
                    continue;
                }
                ZDOMan zdoMan = ZDOMan.instance;
                ZDO far = zdoMan != null && !target.IsNone() ? zdoMan.GetZDO(target) : null;
                if (far != null)
                {
                    text.Append(" -> ").Append(target).Append(" (not loaded here)");
                    continue;
                }
                // The replacement is the nearest live node of any kind whose anchor is within 6 m
                // of the stored anchor.
                TramNode near = Nearest(EdgePosition(i), 6f);
                if (near != null && near != this)
                {
                    zdo.Set(KeyEdge(i), near.Id);
                    zdo.Set(KeyEdgePos(i), near.Anchor);
                    if (!near.HasEdgeTo(Id))
                    {
                        // Adds the reverse cable if missing; TryAddEdge returns false when that
                        // node is full, leaving the link one-way.
                        near.TryAddEdge(Id, Anchor);
                    }
                    text.Append(" -> rebound to ").Append(near.DisplayName).Append(" ").Append(near.Id);
                }
                else
                {
                    text.Append(" -> missing ").Append(target);
                }
            }
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + text);
        }

        public bool RemoveEdge(ZDOID target)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return false;
            }
            int count = EdgeCount;
            int found = -1;
            for (int i = 0; i < count; i++)
            {
                // Only the first match is removed; TryAddEdge keeps targets unique.
                if (EdgeTarget(i) == target)
                {
                    found = i;
                    break;
                }
            }
            if (found < 0)
            {
                return false;
            }
            // EdgeCount still returns the old count during the shift, so reading index i + 1
            // works. Example: count 4, remove index 1: 2 moves to 1, 3 moves to 2, key 3 is
            // deleted and the count becomes 3.
            for (int i = found; i < count - 1; i++)
            {
                zdo.Set(KeyEdge(i), EdgeTarget(i + 1));
                zdo.Set(KeyEdgePos(i), EdgePosition(i + 1));
            }
            zdo.RemoveZDOID(KeyEdge(count - 1));
            zdo.RemoveVec3(KeyEdgePos(count - 1));
            zdo.Set(KeyEdges, count - 1);
            DvergrSkyTramPlugin.Debug("cable " + Id + " x " + target + " (" + (count - 1) + " left on " + DisplayName + ")");
            return true;
        }

        // Whether nothing stands between two points, ignoring the two nodes
        // the cable runs between and anything that is not terrain or a built
        // piece.
        public static bool HasClearPath(Vector3 from, Vector3 to, Transform ignoreA, Transform ignoreB)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Points under 1 cm apart count as clear.
            if (distance < 0.01f)
            {
                return true;
            }
            Ray ray = new Ray(from, delta / distance);
            // Checks every layer but ignores triggers; the shared 64-slot buffer keeps only the
            // first 64 hits.
            int hits = Physics.RaycastNonAlloc(ray, s_hits, distance, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider c = s_hits[i].collider;
                if (c == null)
                {
                    continue;
                }
                Transform t = c.transform;
                // IsChildOf is also true for the transform itself, so colliders on either end node
                // are skipped.
                if (ignoreA != null && t.IsChildOf(ignoreA))
                {
                    continue;
                }
                if (ignoreB != null && t.IsChildOf(ignoreB))
                {
                    continue;
                }
                if (Blocks(c))
                {
                    return false;
                }
            }
            return true;
        }

        // Terrain and built pieces block a cable; nothing else does.
        private static bool Blocks(Collider c)
        {
            // Terrain, anything under a WearNTear and anything under a Piece block; creatures,
            // items and other colliders do not.
            if (c is TerrainCollider)
            {
                return true;
            }
            if (c.GetComponentInParent<WearNTear>() != null)
            {
                return true;
            }
            if (c.GetComponentInParent<Piece>() != null)
            {
                return true;
            }
            return false;
        }

        // ---------- Hoverable/Interactable ------------------------------

        // Nothing while the editor is open.
        public string GetHoverName() { return TramNodePanel.IsOpen ? string.Empty : DisplayName; }
        /// <summary>
        /// Height of the hover text above the node.
        /// </summary>
        public float GetHoverOffset() { return 1.6f; }

        // The first few destinations named, with the run to each one.
        public string ConnectionSummary()
        {
            int count = EdgeCount;
            if (count == 0)
            {
                return "No cables yet";
            }
            StringBuilder text = new StringBuilder(count == 1 ? "Connected to " : "Connected: ");
            // Up to three cables are listed in full; a fourth or more shows the first three and a
            // count, so 5 cables read three names plus +2 more.
            int shown = count < 4 ? count : 3;
            for (int i = 0; i < shown; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }
                TramNode there = Find(EdgeTarget(i));
                string theirName = there != null ? there.DisplayName : "unloaded node";
                // An unloaded far node is measured to the anchor stored with the cable.
                Vector3 theirAnchor = there != null ? there.Anchor : EdgePosition(i);
                // Straight-line distance between anchors, rounded to whole metres, not the length
                // of the sagging cable.
                int metres = Mathf.RoundToInt(Vector3.Distance(Anchor, theirAnchor));
                text.Append(theirName).Append(" (").Append(metres).Append(" m)");
            }
            if (count > shown)
            {
                text.Append(", +").Append(count - shown).Append(" more");
            }
            return text.ToString();
        }

        public string GetHoverText()
        {
            // Empty while the editor panel is open, so the prompt does not sit over it.
            if (TramNodePanel.IsOpen)
            {
                return string.Empty;
            }
            string cables = EdgeCount == 0 ? "<color=#aaaaaa>No cables yet</color>"
                : "<color=#8dff6a>" + ConnectionSummary() + "</color>";
            string standing = "<color=#ffd760>" + TramPower.Hover(Zdo) + "</color>";
            if (!IsDepot)
            {
                return cables + "\n" + standing + "\n[<color=yellow><b>$KEY_Use</b></color>] Open";
            }
            // The berth line appears only for nodes with more than one berth.
            string berths = BerthCount > 1 ? "\n<color=#aaaaaa>" + DockedCount() + " of " + BerthCount + " berths</color>"
                : string.Empty;
            return cables + "\n" + standing + berths + "\n[<color=yellow><b>$KEY_Use</b></color>] Open";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing; only a single press opens the panel.
            if (hold)
            {
                return false;
            }
            if (user as Player == null)
            {
                return false;
            }
            // The target is set before Open so the panel edits this node.
            TramNodePanel.Target = this;
            TramNodePanel.Open();
            return true;
        }

        /// <summary>
        /// No item can be used on a node.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
