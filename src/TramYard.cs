using HarmonyLib; // AccessTools
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DvergrSkyTram
{
    // Sky-Tram — BUILDING THE AIRSHIP -------------------------------------
    //
    // The cost is read from the TramCost setting, as prefab:amount pairs,
    // and it is read again on every build.
    // An unreadable entry is skipped rather than counted as zero.
    //
    // The cost is paid from the player's pockets first and the depot's chest
    // second.
    public static class TramYard
    {
        private static readonly List<Bill> s_bills = new List<Bill>();
        private struct Cost { public string Prefab; public int Amount; }
        public struct Bill
        {
            public string Name;
            public int Need;
            public int Pockets;
            public int Chest;
            public bool Known;
            public int Have { get { return Pockets + Chest; } }
            /// <summary>
            /// An item that does not resolve is never enough, whatever the counts say, so one
            /// misspelt prefab blocks every build.
            /// </summary>
            public bool Enough { get { return Known && Have >= Need; } }
        }

        // -- Quoting ----------------------------------------------------------

        // Reuses one list.
        public static List<Bill> Quote(TramNode depot, Player player = null)
        {
            // The same static list is handed back on each call, so a caller must read it before
            // the next Quote overwrites it.
            s_bills.Clear();
            // Without a player only the chest is counted. Pockets read as zero.
            if (player == null) { player = Player.m_localPlayer; }
            if (player == null) { player = TramNode.LocalPlayer(); }

            List<Cost> lines = Parse();
            for (int i = 0; i < lines.Count; i++)
            {
                ItemDrop drop = Resolve(lines[i].Prefab);
                Bill b;
                b.Need = lines[i].Amount;
                b.Known = drop != null;
                b.Name = drop != null ? DisplayName(drop) : lines[i].Prefab;
                b.Pockets = Count(player != null ? player.GetInventory() : null, drop);
                b.Chest = Count(ChestOf(depot), drop);
                s_bills.Add(b);
            }
            return s_bills;
        }

        public static bool CanPay(List<Bill> bills)
        {
            if (bills == null || bills.Count == 0) { return false; }
            for (int i = 0; i < bills.Count; i++)
            {
                if (!bills[i].Enough) { return false; }
            }
            return true;
        }

        // One line per item that is short; null when nothing is.
        public static string Shortfall(List<Bill> bills)
        {
            if (bills == null || bills.Count == 0)
            {
                return "The airship has no build cost configured.";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bills.Count; i++)
            {
                if (bills[i].Enough) { continue; }
                if (sb.Length > 0) { sb.Append("\n"); }

                // Unknown items get their own line and no counts, since their Pockets and Chest
                // are always zero.
                if (!bills[i].Known)
                {
                    sb.Append(bills[i].Name).Append(" is not an item in this game.");
                    continue;
                }

                sb.Append(bills[i].Name).Append(": ")
                    .Append(bills[i].Pockets).Append(" in pockets");
                // The chest is mentioned only when it holds some of the item, so a short line with
                // an empty chest reads "Wood: 3 in pockets, need 10."
                if (bills[i].Chest > 0)
                {
                    sb.Append(", ").Append(bills[i].Chest).Append(" in the chest");
                }
                sb.Append(", need ").Append(bills[i].Need).Append(".");
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        // -- Building ---------------------------------------------------------

        // Returns a message for the player, whatever the outcome.
        public static string TryBuild(TramNode depot, int hull)
        {
            if (depot == null || !depot.IsDepot || !depot.IsLive)
            {
                return "Stand at a depot to build an airship.";
            }
            if (!depot.HasRoom)
            {
                return "Every berth at this depot is full.";
            }

            Player player = Player.m_localPlayer;
            if (player == null) { player = TramNode.LocalPlayer(); }

            // This check on the calling side only saves a round trip. BuildOnServer checks the
            // cost again against the builder it finds.
            if (player == null || !player.NoCostCheat())
            {
                string why = Shortfall(Quote(depot, player));
                if (why != null)
                {
                    DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship not built. " + why.Replace("\n", " | "));
                    return why;
                }
            }

            // The airship is server state, so the depot has to be told.
            TramRpc.RequestBuild(depot.Id, hull);

            // A result the RPC left behind wins. Otherwise the message depends on whether the
            // depot already shows a ship.
            if (!string.IsNullOrEmpty(TramRpc.LastBuildResult))
            {
                return TramRpc.LastBuildResult;
            }
            return depot.HasAirship
                ? "The airship is built. It is on the pad."
                : "The depot is building the airship.";
        }

        internal static string BuildOnServer(long sender, TramNode depot, int hull)
        {
            if (depot == null || !depot.IsDepot)
            {
                return "That is not a depot.";
            }

            // A berth the depot still remembers for a ship that no longer
            // exists is let go first.
            ForgetStaleDock(depot);

            int berth = depot.FirstFreeBerth();
            if (berth < 0)
            {
                return "Every berth at this depot is full.";
            }

            // Hull 1 is the small ship. Every other code is heavy, and 2 to 5 also choose a rig: 2
            // gives rig 1 and 5 gives rig 4, while 0 or 6 gives a heavy ship with no rig.
            bool heavy = hull != 1;
            // Hull codes 2 to 5 are the heavy rigs.
            int rig = hull >= 2 && hull <= 5 ? hull - 1 : 0;
            if (rig > 0) { heavy = true; }

            Player builder = Builder(sender);
            if (builder == null || !builder.NoCostCheat())
            {
                string why = Shortfall(Quote(depot, builder));
                if (why != null)
                {
                    return why;
                }
            }

            // Each rig has its own lock and its own surcharge, checked again
            // rather than trusted from the caller.
            if (rig > 0)
            {
                string locked = TramHeavy.BuildLock(rig);
                if (locked != null) { return locked; }

                string shortfall = TramHeavy.SurchargeShort(depot, builder, rig);
                if (shortfall != null) { return shortfall; }
            }

            ZNetScene scene = ZNetScene.instance;
            string prefab = rig > 0
                ? "ELVOTIA_SkyTramBase"
                : heavy ? "ELVOTIA_SkyTramBig"
                        : "ELVOTIA_SkyTram";
            GameObject prefabGo = scene != null ? scene.GetPrefab(prefab) : null;
            if (prefabGo == null)
            {
                return "The airship prefab is not in the world yet. Reload once and try again.";
            }

            // Every berth has its own part of the pad; without one, the ship
            // goes beside the depot.
            int code = rig > 0 ? 2 : heavy ? 1 : 0;
            Vector3 spawnPos;
            if (!TramPiece.TryBerthRoot(depot.transform, depot.transform.rotation, berth, code, out spawnPos))
            {
                // The fallback puts each berth 8 m further along the depot's right, starting at 9
                // m: berth 0 at 9 m, berth 2 at 25 m, at the depot's height.
                spawnPos = depot.transform.position
                         + depot.transform.right * (9f + berth * 8f);
                spawnPos.y = depot.transform.position.y;
            }

            GameObject go = UnityEngine.Object.Instantiate(
                prefabGo, spawnPos, TramPiece.ParkedRotation(depot.transform, berth));
            // The spawned ship is forced active, so the ZNetView check below sees a live object.
            if (go != null && !go.activeSelf) { go.SetActive(true); }

            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a valid ZDO the ship cannot carry its home or berth, so the object is
            // removed and nothing is paid.
            if (z == null)
            {
                if (go != null) { UnityEngine.Object.Destroy(go); }
                return "The airship did not become a world object.";
            }

            z.Set("tram_home", depot.Id);
            // Note the inversion: tram_hull is 0 for heavy and 1 for small.
            z.Set("tram_hull", heavy ? 0 : 1);
            if (rig > 0) { z.Set("tram_rig", rig); }
            z.Set("tram_berth", berth);
            // The ZDO and the view are both marked persistent, so the ship outlives the session.
            z.Persistent = true;
            if (view != null) { view.m_persistent = true; }

            // The depot has to know which of its berths is this ship's,
            // or other berths stay empty while that spot reads as taken.
            var dz = depot.Zdo;
            if (dz != null)
            {
                // The berth is recorded before payment. Payment itself has no failure path here.
                dz.Set(TramNode.DockKey(berth), z.m_uid);
            }

            // Payment comes only after every check and the spawn have succeeded. A failed build
            // takes nothing.
            Pay(builder, depot);

            // The rig's surcharge, paid by the builder.
            if (rig > 0)
            {
                TramHeavy.TakeSurcharge(depot, builder, rig);
            }

            string kind = rig > 0 ? TramHeavy.NameOf(rig)
                        : heavy    ? "large airship" : "small airship";
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + kind + " built at " + spawnPos
                + " berth " + berth + " for " + depot.DisplayName + ".");
            // Berths are 0-based inside the code and 1-based for the player.
            return "The " + kind + " is built. It is in berth " + (berth + 1) + ".";
        }

        // Berth indices the depot still believes a ship occupies, where that
        // ship really is gone.
        private static void ForgetStaleDock(TramNode depot)
        {
            int berths = depot.BerthCount;
            ZDO zdo = depot.Zdo;
            if (zdo == null) { return; }

            ZDOMan man = ZDOMan.instance;
            for (int i = 0; i < berths; i++)
            {
                ZDOID occupant = zdo.GetZDOID(TramNode.DockKey(i));
                if (occupant.IsNone()) { continue; }

                // A ship that exists but has gone somewhere is still away,
                // so only a ship with no ZDO at all counts as missing.
                if (man == null || man.GetZDO(occupant) == null)
                {
                    zdo.RemoveZDOID(TramNode.DockKey(i));
                }
            }
        }

        // The depot's own storage. Null when the depot has none.
        private static Inventory ChestOf(TramNode depot)
        {
            if (depot == null) { return null; }
            Container c = depot.GetComponent<Container>();
            return c != null ? c.GetInventory() : null;
        }

        /// <summary>
        /// Items are matched by their shared name token, not by prefab name.
        /// </summary>
        private static int Count(Inventory inv, ItemDrop drop)
        {
            if (inv == null || drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return 0;
            }
            return inv.CountItems(drop.m_itemData.m_shared.m_name, -1, false);
        }

        // Pockets first, then the chest. A chest that cannot be found is
        // not a chest that will be paid from — it stays untouched.
        private static void Pay(Player player, TramNode depot)
        {
            // The no-cost cheat skips payment entirely, just as it skips the checks.
            if (player != null && player.NoCostCheat()) { return; }

            Inventory carried = player != null ? player.GetInventory() : null;
            Inventory chest = ChestOf(depot);

            List<Cost> lines = Parse();
            for (int i = 0; i < lines.Count; i++)
            {
                ItemDrop drop = Resolve(lines[i].Prefab);
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { continue; }

                string name = drop.m_itemData.m_shared.m_name;
                int left = lines[i].Amount;

                // Pockets give at most what they hold. Only the rest is asked of the chest, and
                // only if the chest exists.
                int fromPockets = carried != null ? Mathf.Min(left, Count(carried, drop)) : 0;
                if (fromPockets > 0)
                {
                    carried.RemoveItem(name, fromPockets, -1, false);
                    left -= fromPockets;
                }

                if (left > 0 && chest != null)
                {
                    chest.RemoveItem(name, left, -1, false);
                }
            }
        }

        // The depot is server state, so the server has to know who is building.
        // Without a matching peer, the local player is taken.
        private static Player Builder(long sender)
        {
            ZNet zn = ZNet.instance;
            if (zn != null)
            {
                ZNetPeer peer = zn.GetPeer(sender);
                if (peer != null)
                {
                    List<Player> all = Player.GetAllPlayers();
                    for (int i = 0; i < all.Count; i++)
                    {
                        Player p = all[i];
                        if (p != null && p.GetPlayerID() == peer.m_playerID)
                        {
                            return p;
                        }
                    }
                }
            }
            // When no peer matches the sender, as for a host building for itself, the local player
            // is used.
            return Player.m_localPlayer != null ? Player.m_localPlayer : TramNode.LocalPlayer();
        }

        private static List<Cost> Parse()
        {
            List<Cost> list = new List<Cost>();
            string raw = DvergrSkyTramPlugin.TramCost != null ? DvergrSkyTramPlugin.TramCost.Value : null;
            // An empty or missing setting gives an empty list. CanPay then says no and Shortfall
            // returns the "no build cost" message, so nothing can be built until a cost is set.
            if (string.IsNullOrEmpty(raw)) { return list; }

            // Each comma-separated entry must read prefab:amount. For example, "Wood:10, Stone:x,
            // :3, Resin:0" yields only Wood 10, because a bad number, an empty prefab or an amount
            // of zero or less drops that entry.
            string[] pairs = raw.Split(',');
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] parts = pairs[i].Trim().Split(':');
                int n;
                if (parts.Length < 2 || parts[0].Trim().Length == 0) { continue; }
                // The invariant culture keeps the amount the same whatever the machine's locale
                // is. With "Wood:5:9" only the 5 is read, since any parts past the second are
                // ignored.
                if (!int.TryParse(parts[1].Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out n)
                    || n <= 0)
                {
                    continue;
                }
                Cost c;
                c.Prefab = parts[0].Trim();
                c.Amount = n;
                list.Add(c);
            }
            return list;
        }

        // -- Single items ---------------------------------------------------------
        //
        // Counting and taking one prefab, from the player's pockets and the
        // depot's chest.

        internal static void CountPrefab(TramNode depot, Player player, string prefab,
            out int pockets, out int chest, out string label)
        {
            pockets = 0;
            chest = 0;
            label = prefab;
            ItemDrop drop = Resolve(prefab);
            if (drop == null) { return; }

            label = DisplayName(drop);
            if (player != null) { pockets = Count(player.GetInventory(), drop); }
            chest = Count(ChestOf(depot), drop);
        }

        internal static void TakePrefab(TramNode depot, Player player, string prefab, int amount)
        {
            if (amount <= 0) { return; }
            if (player != null && player.NoCostCheat()) { return; }

            ItemDrop drop = Resolve(prefab);
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { return; }

            string name = drop.m_itemData.m_shared.m_name;

            // The depot's own chest first, then the pockets.
            Inventory chest = ChestOf(depot);
            int fromChest = chest != null ? Mathf.Min(amount, Count(chest, drop)) : 0;
            if (fromChest > 0)
            {
                chest.RemoveItem(name, fromChest, -1, false);
                amount -= fromChest;
                // The chest is saved only when something was taken from it.
                SaveChest(depot);
            }

            if (amount > 0 && player != null)
            {
                Inventory pockets = player.GetInventory();
                if (pockets != null) { pockets.RemoveItem(name, amount, -1, false); }
            }
        }

        // Container keeps the inventory; Save is what writes it out. It is
        // private, so it is looked up once and invoked.
        private static System.Reflection.MethodInfo s_containerSave;

        private static void SaveChest(TramNode depot)
        {
            if (depot == null) { return; }
            Container c = depot.GetComponent<Container>();
            if (c == null) { return; }

            ZNetView view = depot.NV;
            // Ownership is claimed before Save, so this peer's write of the chest is the one kept.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }

            if (s_containerSave == null)
            {
                s_containerSave = AccessTools.Method(typeof(Container), "Save");
            }
            if (s_containerSave != null)
            {
                s_containerSave.Invoke(c, null);
            }
        }

        // -- Items ---------------------------------------------------------

        internal static ItemDrop Resolve(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) { return null; }

            // An exact prefab lookup comes first. The scan below then allows a case-insensitive
            // match, so "wood" finds "Wood".
            ItemDrop direct = AsDrop(ObjectDB.instance.GetItemPrefab(prefab));
            if (direct != null) { return direct; }

            List<GameObject> items = ObjectDB.instance.m_items;
            if (items == null) { return null; }

            for (int i = 0; i < items.Count; i++)
            {
                GameObject go = items[i];
                if (go == null) { continue; }
                if (string.Equals(go.name, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    return AsDrop(go);
                }
            }
            return null;
        }

        private static ItemDrop AsDrop(GameObject go)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Only an ItemDrop with item data and shared data counts. Everything downstream reads
            // m_shared.m_name.
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop : null;
        }

        private static string DisplayName(ItemDrop drop)
        {
            // "?" shows only when the drop has no usable data.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { return "?"; }
            string key = drop.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        // -- Stored airships ---------------------------------------------------

        public struct KeptShip
        {
            public ZDOID Id;
            public string Name;
            public bool Small;
        }

        // Every airship in storage, whichever design it is. The berth is
        // decided when it is placed, at the depot it is put down at.
        public static void FillStored(List<KeptShip> into)
        {
            if (into == null) { return; }
            into.Clear();

            ZDOMan man = ZDOMan.instance;
            if (man == null) { return; }

            // All three designs are gathered, so the list shows every stored ship whatever its
            // design.
            CollectStored(man, "ELVOTIA_SkyTram", into);
            CollectStored(man, "ELVOTIA_SkyTramBig", into);
            CollectStored(man, "ELVOTIA_SkyTramBase", into);
        }

        private static readonly List<ZDO> s_found = new List<ZDO>(8);

        private static void CollectStored(ZDOMan manager, string prefab, List<KeptShip> into)
        {
            s_found.Clear();
            Pull(manager, prefab);

            for (int i = 0; i < s_found.Count; i++)
            {
                ZDO z = s_found[i];
                // State 3 means stored. Ships in any other state are left out.
                if (z == null || z.GetInt("tram_state", 0) != TramShip.Stored) { continue; }

                KeptShip k;
                k.Id = z.m_uid;
                k.Small = TramShip.IsSmallHull(z);
                string n = z.GetString("tram_name");
                k.Name = string.IsNullOrEmpty(n)
                    ? (k.Small ? "Small airship" : "Airship")
                    : n;
                into.Add(k);
            }
        }

        // -- Server side ---------------------------------------------------------

        // Where stored ships rest, far below and far afield.
        private static readonly Vector3 Pocket = new Vector3(20000f, -40f, 20000f);

        internal static string StoreOnServer(ZDOID shipId)
        {
            ZDOMan man = ZDOMan.instance;
            ZDO z = man != null ? man.GetZDO(shipId) : null;
            if (z == null) { return "That airship is not in the world."; }

            int state = z.GetInt("tram_state");
            // State 2 is flying. Such a ship must be docked first.
            if (state == TramShip.EnRoute) { return "The airship is flying. It has to be docked before it can be stored."; }
            if (state == TramShip.Stored) { return "That airship is already in storage."; }

            TramShip ship = TramShip.Find(shipId);
            if (ship != null && Ridden(ship))
            {
                return "Someone is aboard. They need to stand up first.";
            }

            // Everything it is carrying goes in with it.
            TramHold.Flush(z);

            // Put away, it points at no depot and no destination.
            Unmoor(z);
            z.RemoveZDOID("tram_home");
            z.RemoveZDOID("tram_dst");
            z.Set("tram_dst_name", string.Empty);
            z.Set("tram_path", string.Empty);
            z.Set("tram_travel", 0f);
            z.Set("tram_state", TramShip.Stored);
            z.Persistent = true;
            // The ZDO, the transform and the rigidbody are all moved, so no part of the ship is
            // left standing at the old spot.
            z.SetPosition(Pocket);

            if (ship != null)
            {
                ship.transform.position = Pocket;
                Rigidbody body = ship.GetComponent<Rigidbody>();
                if (body != null) { body.position = Pocket; }
                // The live object is let go last, after its state has been written to the ZDO.
                DropView(ship.GetComponent<ZNetView>());
            }

            string name = z.GetString("tram_name");
            if (string.IsNullOrEmpty(name))
            {
                name = TramShip.IsSmallHull(z) ? "small airship" : "airship";
            }
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + name + " stored. It can be placed at any depot with a free berth.");
            return "Stored " + name + ". Place it from the Ship tab at any depot.";
        }

        internal static string PlaceOnServer(TramNode depot, ZDOID shipId)
        {
            if (depot == null || !depot.IsDepot)
            {
                return "Stand at a depot to place an airship.";
            }
            // Stale berths are cleared first, so a ship whose ZDO is gone does not make the depot
            // read as full.
            ForgetStaleDock(depot);
            if (!depot.HasRoom) { return "Every berth at this depot is full."; }

            ZDOMan man = ZDOMan.instance;
            ZDO z = man != null ? man.GetZDO(shipId) : null;
            if (z == null) { return "That airship is no longer in storage."; }
            // Only a stored ship, state 3, can be placed.
            if (z.GetInt("tram_state") != TramShip.Stored) { return "That airship is already out."; }

            int code = TramPiece.HullKind(z);
            bool heavy = code != 0;

            // Claimed before the spot is worked out, so another ship placed in
            // the same instant cannot be written into this berth.
            var dz = depot.Zdo;
            // ClaimBerth can still fail after HasRoom said yes, so its -1 is checked as well.
            int berth = dz != null ? TramNode.ClaimBerth(dz, z.m_uid) : -1;
            if (berth < 0) { return "Every berth at this depot is full."; }

            // Its own part of the pad, facing the way the berth is parked.
            Vector3 spawn;
            Quaternion facing = TramPiece.ParkedRotation(depot.transform, berth);
            // Placing computes the facing first and passes it in, while building passes the
            // depot's own rotation.
            if (!TramPiece.TryBerthRoot(depot.transform, facing, berth, code, out spawn))
            {
                spawn = depot.transform.position
                      + depot.transform.right * (9f + berth * 8f);
                spawn.y = depot.transform.position.y;
            }

            z.Set("tram_home", depot.Id);
            z.Set("tram_berth", berth);
            // State 0 is the docked state the ship is given when placed. The path and travel are
            // cleared, so it does not resume an old trip.
            z.Set("tram_state", TramShip.Docked);
            z.Set("tram_path", string.Empty);
            z.Set("tram_travel", 0f);
            z.Persistent = true;
            z.SetPosition(spawn);
            z.SetRotation(facing);

            GameObject spawned = TramPiece.SpawnExisting(z);
            if (spawned != null)
            {
                // The spawned object is snapped to the spot again, in case SpawnExisting placed it
                // elsewhere.
                spawned.transform.SetPositionAndRotation(spawn, facing);
            }

            string name = z.GetString("tram_name");
            if (string.IsNullOrEmpty(name))
            {
                name = heavy ? "airship" : "small airship";
            }
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + name + " placed at " + depot.DisplayName + " berth " + (berth + 1) + ".");
            return "Placed " + name + " in berth " + (berth + 1) + ".";
        }

        // An airship that is put away lets its berth go, at its home depot
        // and at any other depot that still holds it.
        private static void Unmoor(ZDO ship)
        {
            if (ship == null) { return; }

            ZDOID shipId = ship.m_uid;
            ZDOMan man = ZDOMan.instance;

            ZDOID home = ship.GetZDOID("tram_home");
            if (man != null && !home.IsNone())
            {
                ZDO homeZdo = man.GetZDO(home);
                if (homeZdo != null)
                {
                    TramNode.ReleaseBerth(homeZdo, shipId);
                }
            }

            // And anywhere else it might have rested.
            List<TramNode> all = TramNode.All;
            for (int i = 0; i < all.Count; i++)
            {
                TramNode node = all[i];
                if (node == null || node.Zdo == null) { continue; }
                if (node.Holds(shipId))
                {
                    TramNode.ReleaseBerth(node.Zdo, shipId);
                }
            }
        }

        // Anyone seated on this ship.
        private static bool Ridden(TramShip ship)
        {
            List<Player> all = Player.GetAllPlayers();
            if (all == null) { return false; }
            for (int i = 0; i < all.Count; i++)
            {
                if (TramSeat.OnThisShip(all[i], ship)) { return true; }
            }
            return false;
        }

        // The view is taken out of the scene's instances and released from
        // its ZDO before the object is destroyed.
        private static void DropView(ZNetView view)
        {
            if (view == null) { return; }

            ZDO gone = view.GetZDO();
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && gone != null)
            {
                System.Reflection.FieldInfo f =
                    AccessTools.Field(typeof(ZNetScene), "m_instances");
                System.Collections.IDictionary inst = f != null
                    ? f.GetValue(scene) as System.Collections.IDictionary : null;
                // The ZDO is taken out of the scene's instance map first, so the scene does not
                // keep a destroyed object.
                if (inst != null && inst.Contains(gone))
                {
                    inst.Remove(gone);
                }
            }

            // The object is destroyed only when its ZDO was reset. Otherwise destroying the view
            // could remove the ZDO.
            if (ResetZdo(view))
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }

        // ZNetView.ResetZDO is private, so it is looked up once and invoked;
        // the view's m_zdo is then cleared too.
        private static System.Reflection.MethodInfo s_resetZdo;

        private static bool ResetZdo(ZNetView view)
        {
            if (view == null) { return false; }

            if (s_resetZdo == null)
            {
                s_resetZdo = AccessTools.Method(typeof(ZNetView), "ResetZDO");
            }
            if (s_resetZdo == null) { return false; }

            s_resetZdo.Invoke(view, null);
            // m_zdo is cleared after the reset, so the view no longer points at the stored ship's
            // ZDO.
            System.Reflection.FieldInfo f = AccessTools.Field(typeof(ZNetView), "m_zdo");
            if (f != null) { f.SetValue(view, null); }
            return true;
        }

        private static void Pull(ZDOMan manager, string prefab)
        {
            int index = 0;
            // The iterative call returns true when it is finished, and index carries the progress
            // between calls. Ships outside the sectors come only with the last call, so the loop
            // runs until then, and the results pile up in s_found.
            bool done = false;
            while (!done)
            {
                done = manager.GetAllZDOsWithPrefabIterative(prefab, s_found, ref index);
            }
        }
    }
}
