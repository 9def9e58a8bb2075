/*
 * Tracks upgrade tiers for three airship tracks (storage, speed, turrets) and a depot's dock
 * storage as integers in the object's ZDO, and turns them into hold sizes, a speed multiplier and
 * decorative gun meshes. A purchase goes through Buy or BuyDock, which map the sending client to a
 * Player, read the next tier's cost from a config string, check it with Shortfall, take the items
 * with Pay and only then write the new tier. Apply brings a loaded ship in line with its stored
 * tiers, and a Harmony prefix on Container.Awake sizes cargo grids before the inventory is built.
 * Holds only ever grow, both in the container fields and in the live inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrSkyTram
{
    public static class TramUpgrades
    {
        /// <summary>
        /// Track indices into Keys, Caps and Titles; Count bounds all three arrays, so a new track
        /// needs an entry in each.
        /// </summary>
        public const int Storage = 0;
        public const int Speed = 1;
        public const int Turrets = 2;
        public const int Count = 3;
        /// <summary>
        /// Lies outside 0..Count-1, so Tier, Cap and Title treat it as unknown and Buy sends it to
        /// BuyDock before its range check.
        /// </summary>
        public const int DockStore = 100;
        public const string KeyDockStore = "tram_dock_store";

        private const string TurretName = "SkyTramTurret";

        /// <summary>
        /// ZDO int keys per track; the stored value is the tier and is clamped whenever it is read.
        /// </summary>
        private static readonly string[] Keys = { "tram_store", "tram_speed", "tram_guns" };
        /// <summary>
        /// The turret cap here is overridden per hull by Cap(track, ship).
        /// </summary>
        private static readonly int[] Caps = { 3, 3, 3 };
        private static readonly string[] Titles = { "Storage", "Speed", "Turrets" };
        /// <summary>
        /// Indexed by tier 0..3 and shared by the ship storage track and dock storage, so both top
        /// out at Holds.Length - 1 = 3.
        /// </summary>
        private static readonly Vector2i[] Holds =
        {
            new Vector2i(4, 2), // stock
            new Vector2i(6, 3), // X
            new Vector2i(8, 4), // XX
            new Vector2i(8, 6)  // XXX
        };

        /// <summary>
        /// Speed multiplier per tier, e.g. tier 2 gives 1.5.
        /// </summary>
        private static readonly float[] Pace = { 1f, 1.25f, 1.5f, 2f };

        /// <summary>
        /// Writable references to the inventory's private size fields, so a live inventory can be
        /// widened in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> InvWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly AccessTools.FieldRef<Inventory, int> InvHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");

        /// <summary>
        /// Null ZDO or an unknown track gives 0; the stored value is clamped to the hull's cap, so
        /// a turret tier of 3 reads as 1 on a small hull.
        /// </summary>
        internal static int Tier(ZDO zdo, int track)
        {
            if (zdo == null || track < 0 || track >= Count) return 0;
            return Mathf.Clamp(zdo.GetInt(Keys[track], 0), 0, Cap(track, zdo));
        }

        /// <summary>
        /// Cap without regard to hull; DockStore and other unknown tracks get 0.
        /// </summary>
        internal static int Cap(int track)
        {
            if (track < 0 || track >= Count) return 0;
            return Caps[track];
        }

        // A small hull takes a single deck gun.
        internal static int Cap(int track, ZDO ship)
        {
            if (track == Turrets) return TramShip.IsSmallHull(ship) ? 1 : 3;
            return Cap(track);
        }

        internal static string Title(int track)
        {
            if (track < 0 || track >= Count) return "?";
            return Titles[track];
        }

        /// <summary>
        /// Example: speed tier 3 gives Pace[3] = 2.
        /// </summary>
        internal static float SpeedScale(ZDO zdo)
        {
            int tier = Tier(zdo, Speed);
            return Pace[Mathf.Clamp(tier, 0, Pace.Length - 1)];
        }

        /// <summary>
        /// Builds the player-facing value for a tier after clamping it to the hull's cap. Speed
        /// trace with defaults on a big hull at tier 2: 8 clamped to 2..20, times 0.85, times 1.5
        /// is 10.2, shown as "10 m/s".
        /// </summary>
        internal static string Describe(int track, int tier, ZDO ship = null)
        {
            tier = Mathf.Clamp(tier, 0, Cap(track, ship));
            if (track == Storage)
            {
                Vector2i h = Holds[Mathf.Clamp(tier, 0, Holds.Length - 1)];
                return "Hold " + h.x + " by " + h.y;
            }
            if (track == Speed)
            {
                float baseline = DvergrSkyTramPlugin.TramSpeed != null ? DvergrSkyTramPlugin.TramSpeed.Value : 8f;
                float hull = TramShip.IsSmallHull(ship) ? 1f : (DvergrSkyTramPlugin.BigPace != null ? DvergrSkyTramPlugin.BigPace.Value : 0.85f);
                return Mathf.RoundToInt(Mathf.Clamp(baseline, 2f, 20f) * hull * Pace[Mathf.Clamp(tier, 0, Pace.Length - 1)]) + " m/s";
            }
            // Every track other than Storage and Speed ends up here and is described as a gun
            // count.
            if (tier <= 0) return "No deck gun";
            return tier == 1 ? "1 deck gun" : tier + " deck guns";
        }

        // Returns a log line on success, or a reason for the player.
        internal static string Buy(long sender, ZDO ship, int track)
        {
            // For dock storage the ZDO passed in is the depot, not a ship.
            if (track == DockStore) return BuyDock(sender, ship);
            if (ship == null) return "That airship is not in the world.";
            if (track < 0 || track >= Count) return "That is not an upgrade.";

            int current = Tier(ship, track);
            if (current >= Cap(track, ship)) return Title(track) + " is already at its last tier.";

            Player player = PlayerOf(sender);
            List<Cost> cost = CostOf(track, current + 1);

            // A null player is still checked: Shortfall counts nothing held, so any non-empty cost
            // fails, while an empty cost passes and Pay returns at once.
            if (player == null || !player.NoCostCheat())
            {
                string missing = Shortfall(player, cost);
                if (missing != null) return missing;
                Pay(player, cost);
            }

            // The tier is stored only after payment; this does not resize or remount a loaded
            // ship, which is left to Apply.
            ship.Set(Keys[track], current + 1);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + Title(track) + " upgraded to tier " + (current + 1) + ".");
            return Title(track) + " is now tier " + (current + 1) + ". " + Describe(track, current + 1, ship) + ".";
        }

        /// <summary>
        /// Status text for the next tier, checked in order: last tier, no-cost mode, missing items
        /// joined on one line, then a list like "Iron 40, Black metal 16", or "Free" for an empty
        /// cost.
        /// </summary>
        internal static string NextCost(Player player, ZDO ship, int track)
        {
            int current = Tier(ship, track);
            if (current >= Cap(track, ship)) return "Last tier";

            List<Cost> cost = CostOf(track, current + 1);
            if (player != null && player.NoCostCheat()) return "Free in no-cost mode";

            string missing = Shortfall(player, cost);
            if (missing != null) return missing.Replace("\n", " ");

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cost.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Label(cost[i].Prefab)).Append(" ").Append(cost[i].Amount);
            }
            return sb.Length > 0 ? sb.ToString() : "Free";
        }

        /// <summary>
        /// Runs the same checks as Buy without paying or changing the tier.
        /// </summary>
        internal static bool CanBuy(Player player, ZDO ship, int track)
        {
            int current = Tier(ship, track);
            if (current >= Cap(track, ship)) return false;
            if (player != null && player.NoCostCheat()) return true;
            return Shortfall(player, CostOf(track, current + 1)) == null;
        }

        /// <summary>
        /// Can be run repeatedly: Grow leaves a hold that is already big enough unchanged and Mount
        /// rebuilds guns only when the count differs.
        /// </summary>
        internal static void Apply(TramShip ship)
        {
            if (ship == null) return;
            Grow(ship);
            Mount(ship);
        }

        // Size the cargo grid before the container sets up its inventory.
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class PresizeHold
        {
            private static void Prefix(Container __instance)
            {
                TramUpgrades.Presize(__instance);
            }
        }

        /// <summary>
        /// A ship container takes its size from the storage tier, tier 0 (4 by 2) when no ZDO is
        /// there yet; a depot takes its dock tier; any other container is left as it is. The early
        /// return keeps a ship from ever using dock sizing.
        /// </summary>
        internal static void Presize(Container container)
        {
            if (container == null) return;
            ZNetView view = container.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;

            if (container.GetComponent<TramShip>() != null)
            {
                Vector2i hold = Holds[Mathf.Clamp(Tier(zdo, Storage), 0, Holds.Length - 1)];
                container.m_width = hold.x;
                container.m_height = hold.y;
                return;
            }

            if (zdo == null || !IsDepot(zdo)) return;
            Vector2i dock = DockSize(DockTier(zdo));
            container.m_width = dock.x;
            container.m_height = dock.y;
        }

        // ---- the depot hold --------------------------------------------------

        internal static int DockTier(ZDO depot)
        {
            // Null gives tier 0; stored values are clamped into Holds.
            if (depot == null) return 0;
            return Mathf.Clamp(depot.GetInt(KeyDockStore, 0), 0, Holds.Length - 1);
        }

        /// <summary>
        /// Tiers outside 0..3 clamp to the nearest end.
        /// </summary>
        internal static Vector2i DockSize(int tier)
        {
            return Holds[Mathf.Clamp(tier, 0, Holds.Length - 1)];
        }

        internal static string DockDescribe(int tier)
        {
            Vector2i h = DockSize(tier);
            return h.x + " by " + h.y + ", cargo unloads here";
        }

        /// <summary>
        /// Follows Buy's flow with Holds.Length - 1 as the cap, then resizes the loaded depot at
        /// once instead of waiting for Apply.
        /// </summary>
        internal static string BuyDock(long sender, ZDO depot)
        {
            if (!IsDepot(depot)) return "Dock storage is bought at a depot.";

            int current = DockTier(depot);
            if (current >= Holds.Length - 1) return "Dock storage is already at its last tier.";

            Player player = PlayerOf(sender);
            List<Cost> cost = CostOf(DockStore, current + 1);
            if (player == null || !player.NoCostCheat())
            {
                string missing = Shortfall(player, cost);
                if (missing != null) return missing;
                Pay(player, cost);
            }

            depot.Set(KeyDockStore, current + 1);
            GrowDepot(depot);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: dock storage upgraded to tier " + (current + 1) + ".");
            return "Dock storage is now tier " + (current + 1) + ". " + DockDescribe(current + 1);
        }

        /// <summary>
        /// Same order of checks and text as NextCost, but for the depot's dock tier.
        /// </summary>
        internal static string NextDockCost(Player player, ZDO depot)
        {
            int current = DockTier(depot);
            if (current >= Holds.Length - 1) return "Last tier";

            List<Cost> cost = CostOf(DockStore, current + 1);
            if (player != null && player.NoCostCheat()) return "Free in no-cost mode";

            string missing = Shortfall(player, cost);
            if (missing != null) return missing.Replace("\n", " ");

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cost.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Label(cost[i].Prefab)).Append(" ").Append(cost[i].Amount);
            }
            return sb.Length > 0 ? sb.ToString() : "Free";
        }

        internal static bool CanBuyDock(Player player, ZDO depot)
        {
            if (DockTier(depot) >= Holds.Length - 1) return false;
            if (player != null && player.NoCostCheat()) return true;
            // Tier is read again here, from the same ZDO and key as the check above.
            return Shortfall(player, CostOf(DockStore, DockTier(depot) + 1)) == null;
        }

        /// <summary>
        /// Looks up the loaded node by ZDO id; when the depot is not loaded nothing is resized here
        /// and Presize sizes its container on the next Awake.
        /// </summary>
        internal static void GrowDepot(ZDO depot)
        {
            if (depot == null) return;
            TramNode node = TramNode.Find(depot.m_uid);
            Container container = node != null ? node.GetComponent<Container>() : null;
            GrowDepot(depot, container, container != null ? container.GetInventory() : null);
        }

        /// <summary>
        /// Only grows: each side is the larger of the wanted and current size. Dock tier 2 wants 8
        /// by 4, so a 6 by 3 inventory becomes 8 by 4 and a 10 by 2 one becomes 10 by 4.
        /// </summary>
        internal static void GrowDepot(ZDO depot, Container live, Inventory inv)
        {
            if (depot == null) return;
            Vector2i want = DockSize(DockTier(depot));

            if (live != null)
            {
                live.m_width = Mathf.Max(live.m_width, want.x);
                live.m_height = Mathf.Max(live.m_height, want.y);
            }

            if (inv == null) return;
            int w = Mathf.Max(want.x, InvWidth(inv));
            int h = Mathf.Max(want.y, InvHeight(inv));
            // Nothing is written when the inventory already has the wanted size.
            if (InvWidth(inv) == w && InvHeight(inv) == h) return;
            InvWidth(inv) = w;
            InvHeight(inv) = h;
        }

        /// <summary>
        /// Compares the ZDO's prefab hash with the stable hashes of the three depot-type prefab
        /// names.
        /// </summary>
        private static bool IsDepot(ZDO zdo)
        {
            if (zdo == null) return false;
            int prefab = zdo.GetPrefab();
            return prefab == "DFG_SkyTramDepot".GetStableHashCode()
                 || prefab == "DFG_SkyTramDock4".GetStableHashCode()
                 // The power station keeps the depot's cargo bay too.
                 || prefab == "DFG_SkyTramPower".GetStableHashCode();
        }

        // ---- internals -------------------------------------------------------

        // The container and its live inventory grow together, and never shrink.
        private static void Grow(TramShip ship)
        {
            // Storage tier 1 wants 6 by 3; a hold already at 8 by 4 keeps that size.
            Container container = TramHold.Of(ship);
            Inventory inv = container != null ? container.GetInventory() : null;
            if (inv == null) return;

            Vector2i want = Holds[Mathf.Clamp(Tier(ship.Zdo, Storage), 0, Holds.Length - 1)];
            int w = Mathf.Max(want.x, InvWidth(inv));
            int h = Mathf.Max(want.y, InvHeight(inv));
            if (InvWidth(inv) == w && InvHeight(inv) == h) return;

            // The container fields and the inventory size are set together, so both report the
            // same grid.
            container.m_width = w;
            container.m_height = h;
            InvWidth(inv) = w;
            InvHeight(inv) = h;
        }

        // Decorative deck guns, one per tier. They carry a fixed name, so
        // re-applying never stacks them.
        private static void Mount(TramShip ship)
        {
            // Counts existing gun children, inactive ones included; a matching count ends the
            // work, otherwise every gun is destroyed and want new ones are built.
            int want = Tier(ship.Zdo, Turrets);

            int have = 0;
            Transform[] all = ship.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == TurretName) have++;
            }
            if (have == want) return;

            for (int i = 0; i < all.Length; i++)
            {
                // DestroyImmediate removes them at once, before the new clones are parented under
                // the same hull.
                if (all[i] != null && all[i].name == TurretName) UnityEngine.Object.DestroyImmediate(all[i].gameObject);
            }
            // Tier 0 leaves the ship with no guns.
            if (want <= 0) return;

            ZNetScene scene = ZNetScene.instance;
            // The mesh comes from the scene's registered turret prefab; without it no gun is built
            // and a warning is logged.
            GameObject src = scene != null ? scene.GetPrefab("piece_turret") : null;
            if (src == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: piece_turret is not loaded, so the deck gun has no mesh.");
                return;
            }

            // On a small hull the guns mount under the bench, otherwise on the
            // ship itself.
            Transform bench = Bench(ship);
            bool smallHull = TramShip.IsSmallHull(ship.Zdo);
            Transform anchor = smallHull && bench != null ? bench : ship.transform;
            Transform model = ModelOf(ship);

            for (int n = 0; n < want; n++)
            {
                // The source prefab is switched off while cloning, so the
                // clone wakes none of its components.
                bool wasActive = src.activeSelf;
                src.SetActive(false);
                GameObject clone;
                try
                {
                    clone = UnityEngine.Object.Instantiate(src);
                }
                finally
                {
                    // The finally block restores the prefab's active state even if Instantiate
                    // throws.
                    src.SetActive(wasActive);
                }
                if (clone == null) continue;
                clone.name = TurretName;

                // Stripping happens while the clone is still inactive, before it is parented or
                // woken.
                Strip(clone);

                clone.transform.SetParent(anchor, false);
                // Compensate for the anchor's own scale.
                float anchorScale = Mathf.Max(0.01f, anchor.lossyScale.y);
                // Example: an anchor with world Y scale 2 gives local scale 0.1, about 0.2 in
                // world space; the 0.01 floor avoids dividing by zero.
                clone.transform.localScale = Vector3.one * (0.2f / anchorScale);

                if (smallHull)
                {
                    // A small hull's cap is 1, so at most one gun takes this fixed spot.
                    clone.transform.localPosition = new Vector3(0.08f, 0.02f, 0f);
                    clone.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                }
                else
                {
                    // The spot is in ship-local space, turned into a world position, and the
                    // rotation follows the ship.
                    Vector3 spot = BigGunSpot(ship, model, n, want);
                    clone.transform.position = ship.transform.TransformPoint(spot);
                    clone.transform.rotation = ship.transform.rotation * Quaternion.LookRotation(Vector3.left, Vector3.up);
                }

                // Activated only once stripped and placed.
                clone.SetActive(true);
            }
        }

        // Spreads the guns along the hull's length, just above its top.
        private static Vector3 BigGunSpot(TramShip ship, Transform model, int index, int count)
        {
            // Bounds of the hull model in the ship's local space, via TramRig with a 3.5 limit;
            // with no model a unit box at the origin is used.
            Bounds b = model != null ? TramRig.MeasureLocalBoundsBelow(ship.gameObject, model, 3.5f) : new Bounds(Vector3.zero, Vector3.one);
            // Near-empty bounds are replaced by a 4 by 1 by 2 box centred one unit up.
            if (b.size.sqrMagnitude < 0.01f) b = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(4f, 1f, 2f));

            // Example: a hull 4 long gives spread max(1.2, 2.2) = 2.2, so three guns sit at -1.1,
            // 0 and +1.1 from the centre, 0.15 above the top; a single gun stays at the centre,
            // which also avoids dividing by count - 1 = 0.
            float spread = Mathf.Max(1.2f, b.size.z * 0.55f);
            float z = count <= 1 ? b.center.z : b.center.z + Mathf.Lerp(-spread * 0.5f, spread * 0.5f, (float)index / (count - 1));
            return new Vector3(b.center.x, b.max.y + 0.15f, z);
        }

        private static Transform Bench(TramShip ship)
        {
            // Finds the bench part by its plugin-built name, or null when the ship has none.
            string name = DvergrSkyTramPlugin.PartName("TramBench");
            Transform t;
            return TramRig.TryFindPart(ship.gameObject, name, out t) ? t : null;
        }

        /// <summary>
        /// Takes the first direct child whose name does not start with "SkyTram", which skips the
        /// guns and other SkyTram-named parts; with none it uses the ship root.
        /// </summary>
        private static Transform ModelOf(TramShip ship)
        {
            if (ship == null) return null;
            for (int i = 0; i < ship.transform.childCount; i++)
            {
                Transform child = ship.transform.GetChild(i);
                if (child == null || child.name.StartsWith("SkyTram")) continue;
                return child;
            }
            return ship.transform;
        }

        // Only the meshes are kept; every other component goes.
        private static void Strip(GameObject root)
        {
            // The array is taken once; a component destroyed in the first pass compares equal to
            // null in the second and is skipped.
            Component[] all = root.GetComponentsInChildren<Component>(true);
            // Two passes, since some components can only go once the ones
            // depending on them are gone.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i];
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        // ---- cost parsing ----------------------------------------------------

        private struct Cost
        {
            /// <summary>
            /// One item requirement: a prefab name and a positive amount.
            /// </summary>
            public string Prefab;
            public int Amount;
        }

        // Tiers are separated by ';', items by ',': "Wood:50,Iron:10".
        private static List<Cost> CostOf(int track, int tier)
        {
            // Example: "Wood:50,Iron:10;Iron:30" at tier 2 gives Iron 30. Entries without a name
            // or colon, with a non-integer amount or an amount of 0 or below are skipped; an empty
            // string or tier below 1 gives an empty list, which every caller treats as free.
            List<Cost> cost = new List<Cost>();
            string raw = Raw(track);
            if (string.IsNullOrEmpty(raw)) return cost;

            string[] tiers = raw.Split(';');
            int index = tier - 1;
            if (index < 0) return cost;
            if (index >= tiers.Length)
            {
                // Past the configured ladder only the turret track has a
                // fallback cost.
                if (track != Turrets) return cost;
                // Fallback turret cost once the configured tiers run out, which can happen because
                // the turret cap is 3.
                cost.Add(new Cost { Prefab = "Iron", Amount = 40 });
                cost.Add(new Cost { Prefab = "BlackMetal", Amount = 16 });
                cost.Add(new Cost { Prefab = "SurtlingCore", Amount = 12 });
                return cost;
            }

            string[] parts = tiers[index].Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] kv = parts[i].Trim().Split(':');
                int n;
                if (kv.Length < 2 || kv[0].Trim().Length == 0) continue;
                if (!Int32.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) continue;
                if (n <= 0) continue;
                cost.Add(new Cost { Prefab = kv[0].Trim(), Amount = n });
            }
            return cost;
        }

        /// <summary>
        /// Maps a track to its config entry; null when that entry is not bound or the track is
        /// unknown.
        /// </summary>
        private static string Raw(int track)
        {
            if (track == Storage) return DvergrSkyTramPlugin.StorageUpgrade != null ? DvergrSkyTramPlugin.StorageUpgrade.Value : null;
            if (track == Speed) return DvergrSkyTramPlugin.SpeedUpgrade != null ? DvergrSkyTramPlugin.SpeedUpgrade.Value : null;
            if (track == Turrets) return DvergrSkyTramPlugin.TurretUpgrade != null ? DvergrSkyTramPlugin.TurretUpgrade.Value : null;
            if (track == DockStore) return DvergrSkyTramPlugin.DockStorageUpgrade != null ? DvergrSkyTramPlugin.DockStorageUpgrade.Value : null;
            return null;
        }

        // Returns which items are missing, or null when the player can pay.
        private static string Shortfall(Player player, List<Cost> cost)
        {
            // Each item is counted by its shared name across the whole inventory. An item that
            // does not resolve always counts as missing under its prefab name, so one line like
            // "Iron 12/40" is added per short item, separated by newlines.
            if (cost == null || cost.Count == 0) return null;
            Inventory inv = player != null ? player.GetInventory() : null;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cost.Count; i++)
            {
                Cost c = cost[i];
                ItemDrop drop = TramYard.Resolve(c.Prefab);
                int have = 0;
                if (drop != null && inv != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    have = inv.CountItems(drop.m_itemData.m_shared.m_name, -1, false);
                }
                if (drop == null || have < c.Amount)
                {
                    if (sb.Length > 0) sb.Append("\n");
                    string name = drop != null ? Display(drop) : c.Prefab;
                    sb.Append(name).Append(" ").Append(have).Append("/").Append(c.Amount);
                }
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static void Pay(Player player, List<Cost> cost)
        {
            // Relies on Shortfall having passed; items that do not resolve are skipped and nothing
            // is charged for them.
            if (player == null || player.NoCostCheat() || cost == null) return;
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            for (int i = 0; i < cost.Count; i++)
            {
                Cost c = cost[i];
                ItemDrop drop = TramYard.Resolve(c.Prefab);
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                inv.RemoveItem(drop.m_itemData.m_shared.m_name, c.Amount, -1, false);
            }
        }

        private static string Label(string prefab)
        {
            ItemDrop drop = TramYard.Resolve(prefab);
            return drop != null ? Display(drop) : prefab;
        }

        /// <summary>
        /// Translates the item's name token, or returns the raw token when no Localization instance
        /// exists.
        /// </summary>
        private static string Display(ItemDrop drop)
        {
            string key = drop.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        // The client this click arrived from.
        private static Player PlayerOf(long sender)
        {
            // Finds the sender's peer and matches its player ID against the loaded players.
            ZNet net = ZNet.instance;
            if (net != null)
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer != null)
                {
                    List<Player> players = Player.GetAllPlayers();
                    for (int i = 0; i < players.Count; i++)
                    {
                        Player p = players[i];
                        if (p != null && p.GetPlayerID() == peer.m_playerID) return p;
                    }
                }
            }

            // A click of this process's own falls back to the local player; a remote click whose
            // player is not found here has nobody to pay for it.
            if (net != null && sender != ZNet.GetUID()) return null;
            Player local = Player.m_localPlayer;
            return local != null ? local : TramNode.LocalPlayer();
        }
    }
}
