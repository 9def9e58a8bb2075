using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>
    /// The airship itself. Answers as an interactable station and keeps its
    /// flight state, home depot and berth in the ZDO.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class TramShip : MonoBehaviour, Hoverable, Interactable
    {
        // ----- ZDO keys ----------------------------------------------------
        public const string KeyHome = "tram_home";
        public const string KeyState = "tram_state";
        public const string KeyDest = "tram_dst";
        public const string KeyDestName = "tram_dst_name";
        public const string KeyRoute = "tram_path";
        public const string KeyTravel = "tram_travel";
        /// <summary>Hull class for the heavy ship: 1 = small, 0 = big.</summary>
        public const string KeyHull = "tram_hull";
        /// <summary>The dock bay this hull is parked in.</summary>
        public const string KeyBerth = "tram_berth";
        public const string KeyShipName = "tram_name";

        public const int Docked = 0;
        public const int EnRoute = 2;
        public const int Stored = 3;

        private ZNetView m_nview;
        private float m_useDown;
        private float m_holdUsed;

        private bool m_blocksHidden;
        private bool m_lamps;
        public ZDO Zdo => (m_nview != null && m_nview.IsValid()) ? m_nview.GetZDO() : null;

        /// <summary>
        /// What the hull is called. A rename wins; otherwise a heavy tier's name,
        /// and otherwise the name of its hull class.
        /// </summary>
        public string DisplayName
        {
            get { return NameOf(Zdo); }
        }

        /// <summary>The same name for a hull read from its ZDO alone, loaded or not.</summary>
        internal static string NameOf(ZDO z)
        {
            string named = z != null ? z.GetString(KeyShipName, string.Empty) : string.Empty;
            if (!string.IsNullOrEmpty(named)) return named;
            int tier = TramHeavy.TierOf(z);
            if (tier > 0) return TramHeavy.NameOf(tier);
            return IsSmallHull(z) ? "Small airship" : "Airship";
        }

        /// <summary>Which hull this is, read from the ZDO written by whoever placed it.</summary>
        internal static bool IsSmallHull(ZDO zdo)
        {
            // With no ZDO there is nothing recorded, so the small hull is assumed.
            if (zdo == null) return true;            // nothing recorded -> assume the small one
            int v = zdo.GetInt(KeyHull, -1);
            if (v == 1) return true;
            if (v == 0) return false;
            // If no hull class was written, the prefab decides: anything other than the big prefab
            // counts as small.
            return zdo.GetPrefab() != "ELVOTIA_SkyTramBig".GetStableHashCode();
        }

        private static readonly List<TramShip> All = new List<TramShip>();

        /// <summary>
        /// The hull with that ZDO id, among the airships currently loaded.
        /// </summary>
        public static TramShip Find(ZDOID id)
        {
            if (id.IsNone()) return null;
            for (int i = 0; i < All.Count; i++)
            {
                TramShip s = All[i];
                ZDO z = s != null ? s.Zdo : null;
                // Only hulls that are loaded and have a valid ZDO can be found; a none id never
                // matches.
                if (z != null && z.m_uid == id) return s;
            }
            return null;
        }

        /// <summary>
        /// The airship whose hull is sitting on this pad. The one answering purely to
        /// a ZDO id could just as well be the one parked at a neighbouring bay, and
        /// sending off the wrong pad's hull would leave that one waiting for a signal.
        /// </summary>
        internal static TramShip ShipOnPad(TramNode depot)
        {
            if (depot == null || !depot.IsDepot) return null;
            TramShip found = null;
            // The bound is a squared distance, since it is compared against sqrMagnitude: 64 means
            // 8 metres. The nearest hull inside it wins.
            float best = 64f;                        // within eight metres of the pad
            for (int i = 0; i < All.Count; i++)
            {
                TramShip s = All[i];
                if (s == null) continue;
                ZDO z = s.Zdo;
                if (z != null)
                {
                    // A hull that is flying or stored is never counted as on the pad, even if it
                    // passes close by. A hull with no ZDO is still measured and is read as bay 0.
                    int st = z.GetInt(KeyState, 0);
                    if (st == EnRoute || st == Stored) continue;
                }
                int bay = z != null ? z.GetInt(KeyBerth, 0) : 0;
                int hull = TramPiece.HullKind(z);
                Vector3 berth;
                // Bays this depot cannot place for that hull kind are skipped, not treated as a
                // match.
                if (!TramPiece.TryBerthRoot(depot.transform, depot.transform.rotation, bay, hull, out berth)) continue;
                float d = (s.transform.position - berth).sqrMagnitude;
                if (d < best) { best = d; found = s; }
            }
            return found;
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            // The Contains check keeps a re-enabled hull from being listed twice, which would
            // advance its flight twice per frame.
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            // Leaving the list on disable keeps Find, ShipOnPad and AdvanceAll from reaching an
            // unloaded hull.
            All.Remove(this);
        }

        /// <summary>The airship's own hull mesh, so the floor sits under the body.</summary>
        private static Transform Visual(Transform ship)
        {
            if (ship == null) return null;
            for (int i = 0; i < ship.childCount; i++)
            {
                Transform child = ship.GetChild(i);
                if (child == null) continue;
                // The first child whose name does not start with SkyTram is taken as the hull
                // mesh. With no such child the ship root is used.
                if (child.name.StartsWith("SkyTram")) continue;      // skip our own deck/board
                return child;
            }
            return ship;
        }

        /// <summary>Advances the flight of every loaded airship.</summary>
        internal static void AdvanceAll(float dt)
        {
            for (int i = 0; i < All.Count; i++)
            {
                TramShip s = All[i];
                if (s == null) continue;
                TramFlight.Advance(s, dt);
            }
        }

        /// <summary>
        /// Everything that has to be true after the transform has been moved,
        /// for this frame and not the next one.
        /// </summary>
        private void LateUpdate()
        {
            // Course is held first and settling comes next, so the seat is glued to the final
            // position of this frame.
            TramFlight.HoldCourse(this);
            TramFlight.Settle(this);
            TramSeat.Glue(this);
            if (Zdo != null) TramHold.Migrate(Zdo);
            TramUpgrades.Apply(this);
            // The magenta blocks are hidden once per instance. The base prefab is skipped, but the
            // flag is still set so the check is not repeated.
            if (!m_blocksHidden)
            {
                ZDO mz = Zdo;
                if (mz == null || mz.GetPrefab() != "ELVOTIA_SkyTramBase".GetStableHashCode())
                    TramPiece.HideMagentaBlocks(Visual(transform), !IsSmallHull(mz));
                m_blocksHidden = true;
            }
            // Hang is retried every frame until it reports success.
            if (!m_lamps) m_lamps = TramLamps.Hang(this);
            // Below the Apply above so that a hull that has just become a heavy one
            // grows its roof the frame it is placed.
            TramHeavy.EnsureRoof(this);
        }

        // ----- station -------------------------------------------------------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press opens the panel; a hold is declined and left unhandled.
            if (hold) return false;
            Player p = user as Player;
            if (p == null) return false;
            OpenSend(p);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverName()
        {
            // While the depot panel is open the hover name and text stay blank so they do not draw
            // over it.
            if (TramNodePanel.IsOpen) return string.Empty;
            return DisplayName;
        }
        public string GetHoverText()
        {
            if (TramNodePanel.IsOpen) return string.Empty;
            ZDO z = Zdo;
            if (z != null && z.GetInt(KeyState, 0) == EnRoute)
            {
                // A hull in flight with no destination name recorded shows a generic label
                // instead.
                string dest = z.GetString(KeyDestName, "the next depot");
                string cls = TramHeavy.TierOf(z) > 0 ? TramHeavy.NameOf(TramHeavy.TierOf(z)) + "\n" : string.Empty;
                return "<color=#8dff6a>Flying to " + dest + "</color>\n" + cls + "<color=#ffd760>" + TramPower.CellLine(z) + "</color>\n[<color=yellow><b>E</b></color>] Open";
            }
            return (TramHeavy.TierOf(z) > 0 ? TramHeavy.NameOf(TramHeavy.TierOf(z)) + "\n" : string.Empty)
                + "<color=#8dff6a>Docked</color>\n<color=#ffd760>" + TramPower.CellLine(z) + "</color>\n[<color=yellow><b>E</b></color>] Open";
        }

        private void OpenSend(Player player)
        {
            TramNode depot = HomeDepot();
            if (depot == null)
            {
                player.Message(MessageHud.MessageType.Center, "This airship is not at a depot.");
                return;
            }
            RememberHome(depot);
            // The 12 metre reach is measured from the player to the home depot, not to the hull,
            // so a hull away from home cannot be used to open its depot's panel.
            if (Vector3.Distance(player.transform.position, depot.transform.position) > 12f)
            {
                player.Message(MessageHud.MessageType.Center, "The depot is too far away.");
                return;
            }
            TramNodePanel.Target = depot;
            TramNodePanel.Open();
        }

        /// <summary>
        /// The depot this airship calls home. Read from <see cref="KeyHome"/>, not from
        /// wherever the hull currently is, because leaving pulls the hull away.
        /// </summary>
        internal TramNode HomeDepot()
        {
            ZDO z = Zdo;
            // The recorded home is only trusted while it resolves to a loaded node that is still a
            // depot.
            TramNode home = TramNode.Find(z != null ? z.GetZDOID(KeyHome) : ZDOID.None);
            if (home != null && home.IsDepot) return home;

            // Otherwise the depot that holds this airship, and failing that the
            // nearest depot.
            ZDOID uid = z != null ? z.m_uid : ZDOID.None;
            if (!uid.IsNone())
            {
                List<TramNode> all = TramNode.All;
                for (int i = 0; i < all.Count; i++)
                {
                    TramNode n = all[i];
                    // Only live depots are asked whether they hold this uid, so a depot being torn
                    // down cannot claim the hull.
                    if (n != null && n.IsLive && n.IsDepot && n.Holds(uid)) return n;
                }
            }
            // The last fallback looks only within 25 metres; beyond that the hull has no home and
            // the send panel refuses to open.
            return TramNode.Nearest(transform.position, 25f, TramNode.Kind.Depot);
        }

        /// <summary>
        /// On the server, binds this airship to the given depot when its recorded
        /// home is missing, and claims a berth there for it.
        /// </summary>
        internal void RememberHome(TramNode depot)
        {
            ZNet net = ZNet.instance;
            // Home binding and berth claims are written only on the server.
            if (depot == null || net == null || !net.IsServer()) return;
            ZDO z = Zdo;
            if (z == null) return;

            ZDOID had = z.GetZDOID(KeyHome);
            ZDOMan zm = ZDOMan.instance;
            // An existing home is kept as long as its ZDO still exists, even if that depot is not
            // loaded here. Only a missing record is replaced.
            if (!had.IsNone() && zm != null && zm.GetZDO(had) != null) return;

            z.Set(KeyHome, depot.Id);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship home was missing, bound it to "
                + depot.DisplayName + ".");

            // And seat it again: without the berth a later re-dock knows the pad but not
            // which slot of it, and lands on the first one empty.
            if (depot.ParkedId() == z.m_uid) return;
            int fresh = TramNode.ClaimBerth(depot.Zdo, z.m_uid);
            // A negative result means no berth could be claimed, and the recorded bay is then left
            // unchanged.
            if (fresh >= 0) z.Set(KeyBerth, fresh);
        }

        public float GetHoverOffset() { return 3f; }
    }
}
