/*
 * Keeps each depot's cargo routes and in-transit shipments as numbered keys on the depot's ZDO.
 * Every reader loads the whole list, changes it and saves it back in full. DispatchRoute takes
 * matching stacks out of the origin store, serializes copies of them into a shipment and sets an
 * arrival time from the cable path length or the straight-line distance. Tick runs once a second
 * on the server, or with no network. It delivers shipments that are due and fires auto routes
 * whose interval has passed. Draw shows the panel; the server edits routes directly, while clients
 * send routed RPCs that Initialize must register first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace DvergrSkyTram
{
    /// <summary>
    /// All state here is static and shared by every depot: the tick countdown, the reused depot
    /// buffer, and the GUI's scroll and creator selections.
    /// </summary>
    public static class TramRoutes
    {
        // ZDO keys
        private const string KeyRouteCount = "tram_rc";
        private const string KeyShipCount = "tram_sc";

        /// <summary>
        /// Record i of a list is stored under keys built from its index, so route 2's destination
        /// lives in "tram_r2_dest"; loaders read only indices below the stored count, so keys left
        /// above a smaller saved count are never read.
        /// </summary>
        private static string KeyRouteId(int i) => "tram_r" + i + "_id";
        private static string KeyRouteDest(int i) => "tram_r" + i + "_dest";
        private static string KeyRouteDestName(int i) => "tram_r" + i + "_dname";
        private static string KeyRouteFilter(int i) => "tram_r" + i + "_flt";
        private static string KeyRouteAuto(int i) => "tram_r" + i + "_auto";
        private static string KeyRouteInterval(int i) => "tram_r" + i + "_int";
        private static string KeyRouteLast(int i) => "tram_r" + i + "_last";

        /// <summary>
        /// Shipments use the same indexed scheme, with their own prefix and count key, so routes
        /// and shipments can sit on one depot ZDO without clashing.
        /// </summary>
        private static string KeyShipId(int i) => "tram_s" + i + "_id";
        private static string KeyShipRoute(int i) => "tram_s" + i + "_rid";
        private static string KeyShipDest(int i) => "tram_s" + i + "_dest";
        private static string KeyShipDestName(int i) => "tram_s" + i + "_dname";
        private static string KeyShipOriginName(int i) => "tram_s" + i + "_oname";
        private static string KeyShipBytes(int i) => "tram_s" + i + "_bytes";
        private static string KeyShipCountItems(int i) => "tram_s" + i + "_cnt";
        private static string KeyShipStacks(int i) => "tram_s" + i + "_stk";
        private static string KeyShipSummary(int i) => "tram_s" + i + "_sum";
        private static string KeyShipDepart(int i) => "tram_s" + i + "_dep";
        private static string KeyShipArrive(int i) => "tram_s" + i + "_arr";
        private static string KeyShipDist(int i) => "tram_s" + i + "_dist";

        // ===== Route object =====
        public enum RouteFilter
        {
            /// <summary>
            /// Values are stored as ints 0 to 4; LoadRoutes clamps to 4 and the creator cycles with
            /// modulo 5, so adding a member means changing both.
            /// </summary>
            All,
            OreAndMetal,
            WoodAndStone,
            Food,
            Valuables
        }

        /// <summary>
        /// The origin is never stored per entry: LoadRoutes fills OriginId and OriginName from the
        /// depot ZDO that holds the list. Id is what the RPCs and the LastRunTime update use to
        /// find a route.
        /// </summary>
        public sealed class Route
        {
            public string Id = Guid.NewGuid().ToString("N");
            public ZDOID OriginId;
            public string OriginName = string.Empty;
            public ZDOID DestId;
            public string DestName = string.Empty;
            public RouteFilter Filter = RouteFilter.All;
            public bool AutoDispatch = true;
            /// <summary>
            /// LoadRoutes raises any stored value below 10 to 10; both creation paths always set
            /// 30.
            /// </summary>
            public float IntervalSeconds = 30f; // Every 30 seconds
            /// <summary>
            /// In CurrentTime seconds; 0 makes a new auto route due on the first tick. It is saved
            /// as a float, so it comes back with float precision.
            /// </summary>
            public double LastRunTime = 0;
        }

        // ===== Shipment object in transit =====
        public sealed class Shipment
        {
            /// <summary>
            /// Holds cargo between its departure and its delivery; it lives in the origin depot's
            /// shipment list until ProcessShipments removes it.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
            public string RouteId = string.Empty;
            public ZDOID OriginId;
            public string OriginName = string.Empty;
            public ZDOID DestId;
            public string DestName = string.Empty;
            /// <summary>
            /// Bytes of a temporary Inventory written by SerializeItems and read back by
            /// DeserializeItems.
            /// </summary>
            public byte[] ItemData;
            /// <summary>
            /// Total units over all stacks; a partial delivery lowers it by the units already
            /// delivered.
            /// </summary>
            public int ItemCount;
            public int StackCount;
            public string Summary = string.Empty;
            public double DepartureTime;
            /// <summary>
            /// Pushed 15 seconds past the current time whenever a delivery or return attempt leaves
            /// stacks behind.
            /// </summary>
            public double ArrivalTime;
            public float DistanceMetres;
        }

        // RPC routed signatures
        internal const string RpcAddRoute = "DFG_Tram_AddRoute";
        internal const string RpcDeleteRoute = "DFG_Tram_DelRoute";
        internal const string RpcToggleAuto = "DFG_Tram_TogRoute";
        internal const string RpcDispatchRoute = "DFG_Tram_DispRoute";

        /// <summary>
        /// Must run once ZRoutedRpc.instance exists; if it runs earlier it returns silently, and
        /// clients' route edits then never take effect on the server.
        /// </summary>
        internal static void Initialize()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null) return;
            // The generic argument order (origin, destination, name, filter as int, auto flag)
            // must match the object array Draw passes to InvokeRoutedRPC.
            routed.Register<ZDOID, ZDOID, string, int, bool>(RpcAddRoute, RPC_AddRoute);
            routed.Register<ZDOID, string>(RpcDeleteRoute, RPC_DeleteRoute);
            routed.Register<ZDOID, string>(RpcToggleAuto, RPC_ToggleAuto);
            routed.Register<ZDOID, string>(RpcDispatchRoute, RPC_DispatchRoute);
        }

        // ===== Route persistence =====
        public static List<Route> LoadRoutes(ZDO depot)
        {
            List<Route> list = new List<Route>();
            if (depot == null) return list;

            // A missing or negative count reads as 0, and at most 32 entries are read, the same
            // cap SaveRoutes writes.
            int count = Mathf.Clamp(depot.GetInt(KeyRouteCount, 0), 0, 32);
            for (int i = 0; i < count; i++)
            {
                ZDOID destId = depot.GetZDOID(KeyRouteDest(i));
                // Entries with no destination are skipped, so list positions can differ from
                // stored indices; the next save packs the list from index 0.
                if (destId.IsNone()) continue;

                // A missing id is replaced by a new GUID, which sticks once the list is saved. An
                // out-of-range filter is clamped into 0 to 4, and a missing auto flag defaults to
                // on.
                Route r = new Route
                {
                    Id = depot.GetString(KeyRouteId(i), Guid.NewGuid().ToString("N")),
                    OriginId = depot.m_uid,
                    OriginName = depot.GetString("tram_name", "Tram Depot"),
                    DestId = destId,
                    DestName = depot.GetString(KeyRouteDestName(i), "Remote Dock"),
                    Filter = (RouteFilter)Mathf.Clamp(depot.GetInt(KeyRouteFilter(i), 0), 0, 4),
                    AutoDispatch = depot.GetInt(KeyRouteAuto(i), 1) != 0,
                    IntervalSeconds = Mathf.Max(10f, depot.GetFloat(KeyRouteInterval(i), 30f)),
                    LastRunTime = depot.GetFloat(KeyRouteLast(i), 0f)
                };

                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Writes the count and then the first 32 routes; a null list stores a count of 0. Nothing
        /// above the new count is cleared.
        /// </summary>
        public static void SaveRoutes(ZDO depot, List<Route> list)
        {
            if (depot == null) return;
            int count = list != null ? Mathf.Min(list.Count, 32) : 0;
            depot.Set(KeyRouteCount, count);

            for (int i = 0; i < count; i++)
            {
                Route r = list[i];
                depot.Set(KeyRouteId(i), r.Id);
                depot.Set(KeyRouteDest(i), r.DestId);
                depot.Set(KeyRouteDestName(i), r.DestName);
                depot.Set(KeyRouteFilter(i), (int)r.Filter);
                depot.Set(KeyRouteAuto(i), r.AutoDispatch ? 1 : 0);
                depot.Set(KeyRouteInterval(i), r.IntervalSeconds);
                // Double time is narrowed to float here and widened again on load.
                depot.Set(KeyRouteLast(i), (float)r.LastRunTime);
            }
        }

        // ===== Shipment persistence =====
        public static List<Shipment> LoadShipments(ZDO depot)
        {
            List<Shipment> list = new List<Shipment>();
            if (depot == null) return list;

            int count = Mathf.Clamp(depot.GetInt(KeyShipCount, 0), 0, 32);
            for (int i = 0; i < count; i++)
            {
                ZDOID destId = depot.GetZDOID(KeyShipDest(i));
                byte[] bytes = depot.GetByteArray(KeyShipBytes(i), null);
                // An entry with no destination or empty cargo bytes is treated as gone and is left
                // out of the returned list.
                if (destId.IsNone() || bytes == null || bytes.Length == 0) continue;

                Shipment s = new Shipment
                {
                    Id = depot.GetString(KeyShipId(i), Guid.NewGuid().ToString("N")),
                    RouteId = depot.GetString(KeyShipRoute(i), string.Empty),
                    OriginId = depot.m_uid,
                    OriginName = depot.GetString(KeyShipOriginName(i), "Tram Depot"),
                    DestId = destId,
                    DestName = depot.GetString(KeyShipDestName(i), "Remote Dock"),
                    ItemData = bytes,
                    ItemCount = depot.GetInt(KeyShipCountItems(i), 1),
                    StackCount = depot.GetInt(KeyShipStacks(i), 1),
                    Summary = depot.GetString(KeyShipSummary(i), "Cargo"),
                    DepartureTime = depot.GetFloat(KeyShipDepart(i), 0f),
                    ArrivalTime = depot.GetFloat(KeyShipArrive(i), 0f),
                    DistanceMetres = depot.GetFloat(KeyShipDist(i), 0f)
                };

                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Writes every field of each shipment, including the cargo bytes, for up to the first 32
        /// entries of the list.
        /// </summary>
        public static void SaveShipments(ZDO depot, List<Shipment> list)
        {
            if (depot == null) return;
            int count = list != null ? Mathf.Min(list.Count, 32) : 0;
            depot.Set(KeyShipCount, count);

            for (int i = 0; i < count; i++)
            {
                Shipment s = list[i];
                depot.Set(KeyShipId(i), s.Id);
                depot.Set(KeyShipRoute(i), s.RouteId);
                depot.Set(KeyShipDest(i), s.DestId);
                depot.Set(KeyShipDestName(i), s.DestName);
                depot.Set(KeyShipOriginName(i), s.OriginName);
                depot.Set(KeyShipBytes(i), s.ItemData);
                depot.Set(KeyShipCountItems(i), s.ItemCount);
                depot.Set(KeyShipStacks(i), s.StackCount);
                depot.Set(KeyShipSummary(i), s.Summary);
                depot.Set(KeyShipDepart(i), (float)s.DepartureTime);
                depot.Set(KeyShipArrive(i), (float)s.ArrivalTime);
                depot.Set(KeyShipDist(i), s.DistanceMetres);
            }
        }

        // ===== Core dispatch logic =====
        public static string DispatchRoute(ZDO originDepot, Route route)
        {
            // Returns a message for the panel in every case; only the final return means items
            // were moved. All callers run it only where IsServer is true.
            if (originDepot == null || route == null) return "Invalid depot or route.";
            ZDOMan man = ZDOMan.instance;
            if (man == null) return "World not ready.";

            // The destination only needs to exist as a ZDO; it does not have to be loaded.
            ZDO destDepot = man.GetZDO(route.DestId);
            if (destDepot == null) return "Destination dock no longer exists in world.";

            // Access origin store
            Container container = FindContainer(originDepot);
            // A loaded depot's live Container is edited in place; an unloaded one is rebuilt from
            // its saved "items" bytes, and CommitInventory later writes it back the same way.
            Inventory inv = container != null ? container.GetInventory() : ReadInventory(originDepot);
            if (inv == null) return "Origin dock has no storage store.";

            string fuel = FuelName();
            // A copy of the item list is taken, so the removals below never change the list being
            // scanned.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            List<ItemDrop.ItemData> matches = new List<ItemDrop.ItemData>();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null) continue;
                if (fuel != null && it.m_shared.m_name == fuel) continue; // Keep surtling core for the dock motor
                if (!it.CanRemoveFromStack()) continue;
                if (!MatchesFilter(it, route.Filter)) continue;
                matches.Add(it);
            }

            // With no matches the store and the shipment list stay untouched, and the route's
            // LastRunTime is not updated.
            if (matches.Count == 0) return "No cargo matching filter in dock store.";
            // SaveShipments keeps 32 shipments, so a full queue takes nothing from the store.
            if (LoadShipments(originDepot).Count >= 32) return "32 shipments are already on their way from this dock.";

            // Compute dynamic distance and transit time
            float distance = 100f;
            int[] nodes;
            float metres;
            int hops;
            // When the cable graph finds a path its length in metres is used; the node and hop
            // outputs are not read.
            if (TramGraph.TryPath(originDepot.m_uid, route.DestId, out nodes, out metres, out hops))
            {
                distance = metres;
            }
            else
            {
                // Straight-line distance if not connected by cable
                distance = Vector3.Distance(originDepot.GetPosition(), destDepot.GetPosition());
            }

            // Configured speed is at least 2 m/s, or 8 when there is no config. Transit lasts at
            // least 5 s: 400 m at 8 m/s gives 50 s, and 20 m gives 2.5 s, raised to 5 s.
            float speed = DvergrSkyTramPlugin.TramSpeed != null ? Mathf.Max(2f, DvergrSkyTramPlugin.TramSpeed.Value) : 8f;
            float transitTime = Mathf.Max(5f, distance / speed);
            double currentTime = CurrentTime();

            // Clone items and remove from origin store
            List<ItemDrop.ItemData> clones = new List<ItemDrop.ItemData>(matches.Count);
            int totalItemCount = 0;
            StringBuilder sb = new StringBuilder();

            // Each stack is cloned before removal, so the shipment keeps its own copy. The summary
            // names the first three stacks, so five stacks give "20x Wood, 10x Stone, 3x Flint +2
            // more".
            for (int i = 0; i < matches.Count; i++)
            {
                ItemDrop.ItemData it = matches[i];
                clones.Add(it.Clone());
                totalItemCount += it.m_stack;

                if (i < 3)
                {
                    if (i > 0) sb.Append(", ");
                    // The prefab name is preferred to the shared name, which is the same choice
                    // MatchesFilter makes.
                    string nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                    sb.Append(it.m_stack).Append("x ").Append(nm);
                }
                // The exact stack object from the store is removed, not a lookup by name.
                inv.RemoveItem(it);
            }
            if (matches.Count > 3) sb.Append(" +").Append(matches.Count - 3).Append(" more");

            // The store is written back before the shipment is recorded, so the removals persist
            // even though no other steps depend on them.
            CommitInventory(originDepot, container, inv);

            // Serialize cargo clones
            byte[] cargoBytes = SerializeItems(clones);

            // Create shipment
            Shipment s = new Shipment
            {
                RouteId = route.Id,
                OriginId = originDepot.m_uid,
                OriginName = route.OriginName,
                DestId = route.DestId,
                DestName = route.DestName,
                ItemData = cargoBytes,
                ItemCount = totalItemCount,
                StackCount = clones.Count,
                Summary = sb.ToString(),
                DepartureTime = currentTime,
                ArrivalTime = currentTime + transitTime,
                DistanceMetres = distance
            };

            // Reloaded from the ZDO and appended to, so shipments already on their way are kept.
            List<Shipment> shipments = LoadShipments(originDepot);
            shipments.Add(s);
            SaveShipments(originDepot, shipments);

            // Update last run time of route
            route.LastRunTime = currentTime;
            // The route passed in may be a separate copy, so the stored list is reloaded, the
            // entry with the same Id gets the new time, and the whole list is saved. If no Id
            // matches, the list is saved unchanged.
            List<Route> routes = LoadRoutes(originDepot);
            for (int i = 0; i < routes.Count; i++)
            {
                if (routes[i].Id == route.Id)
                {
                    routes[i].LastRunTime = currentTime;
                    break;
                }
            }
            SaveRoutes(originDepot, routes);

            string originName = originDepot.GetString("tram_name", "Tram Depot");
            string msg = string.Format("Sky-Tram Route: Dispatched {0} item(s) from {1} -> {2} ({3:0}m, ~{4:0}s).", totalItemCount, originName, route.DestName, distance, transitTime);
            DvergrSkyTramPlugin.Log.LogInfo(msg);

            // Announce on launching player's screen
            Player lp = Player.m_localPlayer;
            // Dispatch always runs on the server, so this message shows only where the server has
            // a local player; a client that sent the RPC sees just its own placeholder note.
            if (lp != null)
            {
                lp.Message(MessageHud.MessageType.TopLeft, string.Format("🚚 Cargo Dispatched: {0} items -> {1} (~{2:0}s)", totalItemCount, route.DestName, transitTime), 0, null);
            }

            return string.Format("Dispatched {0} items to {1} (~{2:0}s transit).", totalItemCount, route.DestName, transitTime);
        }

        // ===== Tick processing =====
        private static float s_tickTimer = 0f;
        /// <summary>
        /// Reused buffer that GatherDepots clears and refills on every one-second pass.
        /// </summary>
        private static readonly List<ZDO> s_depots = new List<ZDO>(16);

        /// <summary>
        /// Meant to be called every frame. The countdown throttles the work to about once a second,
        /// so at 60 fps roughly 60 calls pass between runs.
        /// </summary>
        public static void Tick()
        {
            s_tickTimer -= Time.deltaTime;
            if (s_tickTimer > 0f) return;
            s_tickTimer = 1f;

            // The timer is reset before this check, so clients also skip the next second instead
            // of testing again on every frame.
            if (!IsServer()) return;

            double now = CurrentTime();
            GatherDepots();

            for (int i = 0; i < s_depots.Count; i++)
            {
                ZDO d = s_depots[i];
                if (d == null) continue;

                // 1. Process arriving shipments at origin depot
                ProcessShipments(d, now);

                // 2. Auto-dispatch scheduled shipping routes
                ProcessAutoRoutes(d, now);
            }
        }

        private static bool IsServer()
        {
            ZNet net = ZNet.instance;
            // No network object counts as server, so processing and direct edits also work without
            // a network session.
            return net == null || net.IsServer();
        }

        private static double CurrentTime()
        {
            // Every departure, arrival and LastRunTime is on this clock, so stored times compare
            // correctly only against it.
            if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds();
            return Time.time;
        }

        /// <summary>
        /// The three prefab names must match the set IsDepot accepts, or a depot could take RPCs
        /// without being ticked, or be ticked without taking RPCs.
        /// </summary>
        private static void GatherDepots()
        {
            s_depots.Clear();
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            Pull(man, "DFG_SkyTramDepot");
            Pull(man, "DFG_SkyTramDock4");
            Pull(man, "DFG_SkyTramPower");
        }

        private static void Pull(ZDOMan manager, string prefab)
        {
            // The cursor starts at 0 for each prefab, and results are appended to s_depots, so all
            // three prefabs collect into one list.
            int cursor = 0;
            // The scan returns true on its last call, which brings the depots outside the sectors.
            while (!manager.GetAllZDOsWithPrefabIterative(prefab, s_depots, ref cursor)) { }
        }

        /// <summary>
        /// Delivers each shipment that is due into its destination store and saves the origin's
        /// list only when something changed.
        /// </summary>
        private static void ProcessShipments(ZDO originDepot, double now)
        {
            List<Shipment> shipments = LoadShipments(originDepot);
            if (shipments.Count == 0) return;

            bool changed = false;
            ZDOMan man = ZDOMan.instance;

            // The loop runs backwards, so RemoveAt does not shift shipments that are still to be
            // visited.
            for (int i = shipments.Count - 1; i >= 0; i--)
            {
                Shipment s = shipments[i];
                if (now < s.ArrivalTime) continue;
                if (man == null) continue;

                ZDO destDepot = man.GetZDO(s.DestId);
                if (destDepot == null)
                {
                    // Destination was destroyed - return to origin; what the origin store has no
                    // room for stays on the way and is tried again.
                    if (ReturnShipmentToOrigin(originDepot, s, now)) shipments.RemoveAt(i);
                    // Marked changed even when the return was only partial, because
                    // ReturnShipmentToOrigin then rewrote the shipment's cargo and arrival time.
                    changed = true;
                    continue;
                }

                Container container = FindContainer(destDepot);
                // ReadInventory always returns an inventory, so an unloaded destination still
                // takes cargo through its saved "items" bytes.
                Inventory inv = container != null ? container.GetInventory() : ReadInventory(destDepot);

                List<ItemDrop.ItemData> items = DeserializeItems(s.ItemData);
                List<ItemDrop.ItemData> remaining = new List<ItemDrop.ItemData>();
                int deliveredCount = 0;

                for (int j = 0; j < items.Count; j++)
                {
                    ItemDrop.ItemData it = items[j];
                    // A clone is offered, so a stack that AddItem rejects stays whole in the
                    // remaining list for the retry.
                    ItemDrop.ItemData added = it.Clone();
                    if (inv.AddItem(added))
                    {
                        deliveredCount += added.m_stack;
                    }
                    else
                    {
                        remaining.Add(it);
                    }
                }

                // The store is written back even if nothing fitted, so anything added is saved
                // before the shipment is removed or rewritten.
                CommitInventory(destDepot, container, inv);

                if (remaining.Count == 0)
                {
                    shipments.RemoveAt(i);
                    changed = true;
                    // ItemCount is logged, and after an earlier partial delivery it holds only
                    // what was still on its way.
                    DvergrSkyTramPlugin.Log.LogInfo(string.Format("Sky-Tram Route: Delivered {0} item(s) to {1}.", s.ItemCount, s.DestName));

                    Player lp = Player.m_localPlayer;
                    if (lp != null)
                    {
                        lp.Message(MessageHud.MessageType.TopLeft, "📦 Cargo Delivered: " + s.Summary + " arrived at " + s.DestName + "!", 0, null);
                    }
                }
                else
                {
                    // Delivery partial because store full - update shipment bytes
                    s.ItemData = SerializeItems(remaining);
                    // A shipment of 50 units of which 30 fit keeps 20 units and its remaining
                    // stacks, and is tried again 15 s later.
                    s.ItemCount -= deliveredCount;
                    s.ArrivalTime = now + 15.0; // Retry in 15s
                    changed = true;
                    DvergrSkyTramPlugin.Log.LogWarning(string.Format("Sky-Tram Route: {0} store is full. {1} stacks waiting in delivery queue.", s.DestName, remaining.Count));
                }
            }

            if (changed)
            {
                SaveShipments(originDepot, shipments);
            }
        }

        /// <summary>
        /// A route is due when its time since LastRunTime reaches the interval: last run 100, now
        /// 131 and interval 30 give 31, so it dispatches.
        /// </summary>
        private static void ProcessAutoRoutes(ZDO originDepot, double now)
        {
            List<Route> routes = LoadRoutes(originDepot);
            if (routes.Count == 0) return;

            for (int i = 0; i < routes.Count; i++)
            {
                Route r = routes[i];
                if (!r.AutoDispatch) continue;

                double elapsed = now - r.LastRunTime;
                if (elapsed >= r.IntervalSeconds)
                {
                    // The message is dropped. When nothing matches, LastRunTime stays unchanged,
                    // so the route is tried again on every one-second pass until cargo arrives.
                    DispatchRoute(originDepot, r);
                }
            }
        }

        // False when some stacks did not fit: they stay in the shipment, tried again in 15 s.
        private static bool ReturnShipmentToOrigin(ZDO originDepot, Shipment s, double now)
        {
            Container container = FindContainer(originDepot);
            Inventory inv = container != null ? container.GetInventory() : ReadInventory(originDepot);

            List<ItemDrop.ItemData> items = DeserializeItems(s.ItemData);
            List<ItemDrop.ItemData> remaining = new List<ItemDrop.ItemData>();
            for (int j = 0; j < items.Count; j++)
            {
                // Each stack is added as a clone and the original is kept if it is rejected; this
                // mirrors delivery, but with no unit count to adjust.
                if (!inv.AddItem(items[j].Clone())) remaining.Add(items[j]);
            }
            CommitInventory(originDepot, container, inv);
            if (remaining.Count > 0)
            {
                s.ItemData = SerializeItems(remaining);
                s.ArrivalTime = now + 15.0;
                return false;
            }

            // Logged only once every stack is back in the origin store.
            DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram Route: Destination " + s.DestName + " missing. Returned cargo to " + s.OriginName + ".");
            return true;
        }

        // ===== Helpers =====
        public static bool MatchesFilter(ItemDrop.ItemData item, RouteFilter filter)
        {
            // Everything except All is matched by substrings of the lowercased prefab name, or of
            // the shared name when there is no prefab. For example, "IronScrap" becomes
            // "ironscrap" and passes OreAndMetal.
            if (item == null || item.m_shared == null) return false;
            if (filter == RouteFilter.All) return true;

            string nm = item.m_dropPrefab != null ? item.m_dropPrefab.name : (item.m_shared.m_name ?? "");
            string lower = nm.ToLowerInvariant();

            switch (filter)
            {
                case RouteFilter.OreAndMetal:
                    return lower.Contains("ore") || lower.Contains("scrap") || lower.Contains("copper") || lower.Contains("tin") ||
                           lower.Contains("bronze") || lower.Contains("iron") || lower.Contains("silver") || lower.Contains("blackmetal") || lower.Contains("flametal");
                case RouteFilter.WoodAndStone:
                    return lower.Contains("wood") || lower.Contains("stone") || lower.Contains("marble") || lower.Contains("grausten") || lower.Contains("log") || lower.Contains("flint");
                case RouteFilter.Food:
                    // Any item of Consumable type passes, whatever its name; the other items need
                    // one of the listed substrings.
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || lower.Contains("meat") || lower.Contains("berry") ||
                           lower.Contains("carrot") || lower.Contains("turnip") || lower.Contains("onion") || lower.Contains("mushroom") ||
                           lower.Contains("fish") || lower.Contains("barley") || lower.Contains("flax") || lower.Contains("honey") || lower.Contains("egg");
                case RouteFilter.Valuables:
                    return lower.Contains("coin") || lower.Contains("amber") || lower.Contains("ruby") || lower.Contains("silvernecklace");
            }
            // An enum value with no case passes everything, just like All.
            return true;
        }

        private static byte[] SerializeItems(List<ItemDrop.ItemData> items)
        {
            // A temporary 10 by 10 inventory places the stacks and writes them out through its own
            // Save, so the bytes use the game's inventory format.
            Inventory inv = new Inventory("shipment", null, 10, 10);
            for (int i = 0; i < items.Count; i++) inv.AddItem(items[i]);
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetArray();
        }

        private static List<ItemDrop.ItemData> DeserializeItems(byte[] data)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            if (data == null || data.Length == 0) return list;
            // Loads into an inventory of the same name and size that SerializeItems uses.
            Inventory inv = new Inventory("shipment", null, 10, 10);
            inv.Load(new ZPackage(data));
            return new List<ItemDrop.ItemData>(inv.GetAllItems());
        }

        /// <summary>
        /// A loaded TramNode for the uid is checked first, then any scene instance; null means the
        /// depot is not loaded, and callers then use the ZDO inventory.
        /// </summary>
        private static Container FindContainer(ZDO zdo)
        {
            if (zdo == null) return null;
            TramNode node = TramNode.Find(zdo.m_uid);
            if (node != null) return node.GetComponent<Container>();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            GameObject go = scene.FindInstance(zdo.m_uid);
            return go != null ? go.GetComponent<Container>() : null;
        }

        private static Inventory ReadInventory(ZDO zdo)
        {
            // An unloaded depot's store is the size of its dock-store tier, as on a live one.
            Vector2i size = TramUpgrades.DockSize(TramUpgrades.DockTier(zdo));
            Inventory inv = new Inventory("store", null, size.x, size.y);
            // A ZDO with no saved "items" bytes yields an empty store of the tier's size.
            if (zdo == null) return inv;
            // This is the same key that CommitInventory writes for unloaded depots.
            byte[] data = zdo.GetByteArray("items", null);
            if (data == null || data.Length == 0) return inv;
            inv.Load(new ZPackage(data));
            return inv;
        }

        /// <summary>
        /// For a live container the inventory argument is not read, because the caller edited the
        /// container's own inventory; its Save method is found by reflection on every call and
        /// invoked. Otherwise the inventory is packed into the ZDO's "items" bytes.
        /// </summary>
        private static void CommitInventory(ZDO zdo, Container live, Inventory inv)
        {
            if (live != null)
            {
                ZNetView view = live.GetComponent<ZNetView>();
                // Ownership of the view is claimed before saving when another peer holds it.
                if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                MethodInfo save = AccessTools.Method(typeof(Container), "Save");
                if (save != null) save.Invoke(live, null);
                return;
            }
            if (zdo == null || inv == null) return;
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            zdo.Set("items", pkg.GetArray());
        }

        /// <summary>
        /// Compares the ZDO's prefab hash with the stable hashes of the three depot names, so RPCs
        /// naming any other object are ignored.
        /// </summary>
        private static bool IsDepot(ZDO zdo)
        {
            if (zdo == null) return false;
            int prefab = zdo.GetPrefab();
            return prefab == "DFG_SkyTramDepot".GetStableHashCode()
                || prefab == "DFG_SkyTramDock4".GetStableHashCode()
                || prefab == "DFG_SkyTramPower".GetStableHashCode();
        }

        /// <summary>
        /// Gives the surtling core's shared item name, or null when TramYard cannot resolve it; in
        /// that case dispatch holds back no stack as fuel.
        /// </summary>
        private static string FuelName()
        {
            ItemDrop prefab = TramYard.Resolve("SurtlingCore");
            if (prefab == null || prefab.m_itemData == null || prefab.m_itemData.m_shared == null) return null;
            return prefab.m_itemData.m_shared.m_name;
        }

        // ===== RPC Handlers =====
        private static void RPC_AddRoute(long sender, ZDOID originId, ZDOID destId, string destName, int filter, bool autoDispatch)
        {
            // The sender is not checked. The filter int is stored without clamping, and LoadRoutes
            // clamps it on the next read; a 33rd route is dropped by SaveRoutes.
            if (!IsServer()) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            ZDO depot = man.GetZDO(originId);
            if (!IsDepot(depot)) return;

            List<Route> list = LoadRoutes(depot);
            Route r = new Route
            {
                OriginId = originId,
                OriginName = depot.GetString("tram_name", "Tram Depot"),
                DestId = destId,
                DestName = destName,
                Filter = (RouteFilter)filter,
                AutoDispatch = autoDispatch,
                IntervalSeconds = 30f,
                LastRunTime = 0
            };
            list.Add(r);
            SaveRoutes(depot, list);
            DvergrSkyTramPlugin.Log.LogInfo(string.Format("Sky-Tram Route added: {0} -> {1} ({2}).", r.OriginName, r.DestName, r.Filter));
        }

        private static void RPC_DeleteRoute(long sender, ZDOID originId, string routeId)
        {
            if (!IsServer()) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            ZDO depot = man.GetZDO(originId);
            if (!IsDepot(depot)) return;

            List<Route> list = LoadRoutes(depot);
            // Every entry with that Id is removed; an unknown Id saves the list unchanged.
            list.RemoveAll(delegate(Route r)
            {
                return r.Id == routeId;
            });
            SaveRoutes(depot, list);
        }

        private static void RPC_ToggleAuto(long sender, ZDOID originId, string routeId)
        {
            if (!IsServer()) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            ZDO depot = man.GetZDO(originId);
            if (!IsDepot(depot)) return;

            // An unknown Id leaves every flag as it was, but the list is still saved.
            List<Route> list = LoadRoutes(depot);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == routeId)
                {
                    list[i].AutoDispatch = !list[i].AutoDispatch;
                    break;
                }
            }
            SaveRoutes(depot, list);
        }

        private static void RPC_DispatchRoute(long sender, ZDOID originId, string routeId)
        {
            if (!IsServer()) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            ZDO depot = man.GetZDO(originId);
            if (!IsDepot(depot)) return;

            List<Route> list = LoadRoutes(depot);
            // Nothing happens if the route was deleted before the RPC arrived.
            Route r = list.Find(delegate(Route rt)
            {
                return rt.Id == routeId;
            });
            if (r != null)
            {
                DispatchRoute(depot, r);
            }
        }

        // ===== GUI drawing =====
        private static Vector2 s_scroll = Vector2.zero;
        /// <summary>
        /// These creator choices persist between openings of the panel and across depots, and are
        /// reset only by the index check in Draw.
        /// </summary>
        private static int s_creatorDestIndex = 0;
        private static RouteFilter s_creatorFilter = RouteFilter.All;
        private static bool s_creatorAuto = true;

        /// <summary>
        /// Cache of destination trips with the origin it was built for; RefreshDestChoices rebuilds
        /// it at most once a second per origin.
        /// </summary>
        private static readonly List<TramGraph.Trip> s_destChoices = new List<TramGraph.Trip>(16);
        private static float s_destChoicesAt = -999f;
        private static ZDOID s_destChoicesOrigin = ZDOID.None;

        /// <summary>
        /// Reloads routes and shipments from the ZDO on every GUI call, so changes from RPCs show
        /// up without extra syncing.
        /// </summary>
        public static void Draw(TramNode target, Rect area)
        {
            if (target == null || target.Zdo == null) return;
            ZDO zdo = target.Zdo;
            List<Route> routes = LoadRoutes(zdo);
            List<Shipment> shipments = LoadShipments(zdo);

            RefreshDestChoices(target);

            // The content height is worked out before drawing: 2 shipments and 3 routes give 50 +
            // (30 + 76) + 30 + 174 + 160 = 520.
            float height = 50f + (shipments.Count > 0 ? 30f + shipments.Count * 38f : 0) + 30f + Mathf.Max(1, routes.Count) * 58f + 160f;
            s_scroll = GUI.BeginScrollView(area, s_scroll, new Rect(0, 0, area.width - 20, height));

            float y = 4f;

            // 1. Transit Dashboard
            if (shipments.Count > 0)
            {
                GUI.Label(new Rect(12, y, area.width - 24, 22), "<b>DELIVERIES IN TRANSIT</b>", TramNodePanel.OkStyle);
                y += 24f;

                double now = CurrentTime();
                for (int i = 0; i < shipments.Count; i++)
                {
                    Shipment s = shipments[i];
                    // Departure 100, arrival 150 and now 130 give remaining 20, duration 50 and
                    // progress 0.6, shown as "ETA: 20s (60%)". The duration has a floor of 1, so
                    // the division is never by zero.
                    float remaining = Mathf.Max(0f, (float)(s.ArrivalTime - now));
                    float duration = Mathf.Max(1f, (float)(s.ArrivalTime - s.DepartureTime));
                    float progress = Mathf.Clamp01(1f - remaining / duration);

                    Rect row = new Rect(12, y, area.width - 36, 34);
                    TramNodePanel.DrawBox(row, new Color(0.05f, 0.15f, 0.22f, 0.7f));
                    TramNodePanel.DrawOutline(row, new Color(0.2f, 0.8f, 1f, 0.5f));

                    string text = string.Format("🚚 <color=#ffffff>{0}</color> -> <b>{1}</b> ({2:0}m)", s.Summary, s.DestName, s.DistanceMetres);
                    // A shipment stays in the list and shows as arrived until the next server pass
                    // delivers it.
                    string eta = remaining > 0f ? string.Format("ETA: {0:0}s ({1:0}%)", remaining, progress * 100f) : "Arrived, depositing...";

                    GUI.Label(new Rect(row.x + 8, row.y + 7, row.width - 150, 20), text, TramNodePanel.RowStyle);
                    GUI.Label(new Rect(row.xMax - 140, row.y + 7, 132, 20), eta, TramNodePanel.OkStyle);

                    y += 38f;
                }
                y += 8f;
            }

            // 2. Active Routes List
            GUI.Label(new Rect(12, y, area.width - 24, 22), "<b>ACTIVE LOGISTICS ROUTES</b>", TramNodePanel.OkStyle);
            y += 24f;

            if (routes.Count == 0)
            {
                GUI.Label(new Rect(16, y, area.width - 32, 22), "No cargo routes configured. Set up a route below to automate delivery.", TramNodePanel.DimStyle);
                y += 32f;
            }
            else
            {
                for (int i = 0; i < routes.Count; i++)
                {
                    Route r = routes[i];
                    Rect row = new Rect(12, y, area.width - 36, 52);
                    TramNodePanel.DrawBox(row, new Color(1f, 1f, 1f, 0.04f));
                    TramNodePanel.DrawOutline(row, new Color(1f, 0.84f, 0.38f, 0.3f));

                    string filterTxt = FilterLabel(r.Filter);
                    string routeTxt = "<b>To: " + r.DestName + "</b>";
                    string infoTxt = "Filter: <color=#ffffff>" + filterTxt + "</color> | Auto: <color=#" + (r.AutoDispatch ? "4ade80>Active (30s)" : "fbbf24>Manual") + "</color>";

                    GUI.Label(new Rect(row.x + 8, row.y + 6, row.width - 230, 20), routeTxt, TramNodePanel.RowStyle);
                    GUI.Label(new Rect(row.x + 8, row.y + 26, row.width - 230, 20), infoTxt, TramNodePanel.SmallStyle);

                    // Buttons
                    if (TramNodePanel.DrawButton(new Rect(row.xMax - 220, row.y + 12, 74, 28), "Send Now"))
                    {
                        // The host dispatches directly and shows the real result. A client sends
                        // the RPC and shows a placeholder, because the result string stays on the
                        // server.
                        if (IsServer())
                        {
                            TramNodePanel.ShowNote(DispatchRoute(zdo, r));
                        }
                        else
                        {
                            ZRoutedRpc rpc = ZRoutedRpc.instance;
                            if (rpc != null) rpc.InvokeRoutedRPC(RpcDispatchRoute, new object[] { zdo.m_uid, r.Id });
                            TramNodePanel.ShowNote("Dispatching cargo shipment...");
                        }
                    }

                    string autoBtn = r.AutoDispatch ? "Auto: ON" : "Auto: OFF";
                    if (TramNodePanel.DrawButton(new Rect(row.xMax - 142, row.y + 12, 74, 28), autoBtn))
                    {
                        if (IsServer())
                        {
                            // The flag is flipped on this frame's loaded copy, and the whole list
                            // is saved.
                            r.AutoDispatch = !r.AutoDispatch;
                            SaveRoutes(zdo, routes);
                        }
                        else
                        {
                            ZRoutedRpc rpc = ZRoutedRpc.instance;
                            if (rpc != null) rpc.InvokeRoutedRPC(RpcToggleAuto, new object[] { zdo.m_uid, r.Id });
                        }
                    }

                    if (TramNodePanel.DrawButton(new Rect(row.xMax - 64, row.y + 12, 56, 28), "Delete"))
                    {
                        if (IsServer())
                        {
                            routes.RemoveAt(i);
                            SaveRoutes(zdo, routes);
                            // Deleting is limited to one route per frame, and the rest of the list
                            // is drawn again on the next GUI call.
                            break; // Break to avoid list modification exception
                        }
                        else
                        {
                            ZRoutedRpc rpc = ZRoutedRpc.instance;
                            if (rpc != null) rpc.InvokeRoutedRPC(RpcDeleteRoute, new object[] { zdo.m_uid, r.Id });
                            // A client stops here too; the route disappears once the server saves
                            // and the ZDO changes.
                            break;
                        }
                    }

                    y += 56f;
                }
            }

            y += 10f;

            // 3. Route Creator
            Rect createBox = new Rect(12, y, area.width - 36, 140);
            TramNodePanel.DrawBox(createBox, new Color(0.08f, 0.1f, 0.14f, 0.85f));
            TramNodePanel.DrawOutline(createBox, new Color(1f, 0.84f, 0.38f, 0.6f));

            GUI.Label(new Rect(createBox.x + 10, createBox.y + 8, createBox.width - 20, 22), "<b>CREATE NEW LOGISTICS ROUTE</b>", TramNodePanel.OkStyle);

            if (s_destChoices.Count == 0)
            {
                GUI.Label(new Rect(createBox.x + 12, createBox.y + 45, createBox.width - 24, 40), "No other depots or quays found on this cable network.\nRun cables to another depot first.", TramNodePanel.DimStyle);
            }
            else
            {
                // Resets the selection when the list of choices has shrunk since the index was
                // set.
                if (s_creatorDestIndex >= s_destChoices.Count) s_creatorDestIndex = 0;
                TramGraph.Trip dest = s_destChoices[s_creatorDestIndex];

                GUI.Label(new Rect(createBox.x + 12, createBox.y + 36, 90, 24), "Destination:", TramNodePanel.SmallStyle);
                // The seconds shown divide the path metres by 8, so 240 m shows as about 30 s.
                string destLabel = string.Format("< {0} ({1:0}m ~ {2:0}s) >", dest.Name, dest.Metres, dest.Metres / 8f);
                if (TramNodePanel.DrawButton(new Rect(createBox.x + 105, createBox.y + 34, createBox.width - 120, 26), destLabel))
                {
                    // Each click moves to the next destination and wraps back to the first.
                    s_creatorDestIndex = (s_creatorDestIndex + 1) % s_destChoices.Count;
                }

                GUI.Label(new Rect(createBox.x + 12, createBox.y + 68, 90, 24), "Cargo Filter:", TramNodePanel.SmallStyle);
                string fLabel = FilterLabel(s_creatorFilter);
                if (TramNodePanel.DrawButton(new Rect(createBox.x + 105, createBox.y + 66, 180, 26), fLabel))
                {
                    // Cycles through the five filters in enum order, from Valuables back to All.
                    s_creatorFilter = (RouteFilter)(((int)s_creatorFilter + 1) % 5);
                }

                string aLabel = s_creatorAuto ? "Mode: Auto (30s)" : "Mode: Manual";
                if (TramNodePanel.DrawButton(new Rect(createBox.x + 295, createBox.y + 66, 150, 26), aLabel))
                {
                    s_creatorAuto = !s_creatorAuto;
                }

                if (TramNodePanel.DrawButton(new Rect(createBox.x + 105, createBox.y + 100, 220, 28), "+ Establish Route"))
                {
                    if (IsServer())
                    {
                        // Builds the same route RPC_AddRoute would, so host-made and client-made
                        // routes match.
                        Route r = new Route
                        {
                            OriginId = zdo.m_uid,
                            OriginName = zdo.GetString("tram_name", "Tram Depot"),
                            DestId = dest.Dest,
                            DestName = dest.Name,
                            Filter = s_creatorFilter,
                            AutoDispatch = s_creatorAuto,
                            IntervalSeconds = 30f,
                            LastRunTime = 0
                        };
                        routes.Add(r);
                        SaveRoutes(zdo, routes);
                        TramNodePanel.ShowNote("Established route to " + dest.Name + "!");
                    }
                    else
                    {
                        ZRoutedRpc rpc = ZRoutedRpc.instance;
                        // The values are sent in the order RPC_AddRoute was registered with, and
                        // the filter goes as an int.
                        if (rpc != null) rpc.InvokeRoutedRPC(RpcAddRoute, new object[] { zdo.m_uid, dest.Dest, dest.Name, (int)s_creatorFilter, s_creatorAuto });
                        TramNodePanel.ShowNote("Route to " + dest.Name + " submitted to server.");
                    }
                }
            }

            GUI.EndScrollView();
        }

        private static void RefreshDestChoices(TramNode origin)
        {
            if (origin == null || origin.Zdo == null) return;
            // Skips the rebuild for one second on the same origin; opening a different depot
            // forces it at once.
            if (Time.unscaledTime - s_destChoicesAt < 1f && s_destChoicesOrigin == origin.Id) return;

            s_destChoicesAt = Time.unscaledTime;
            s_destChoicesOrigin = origin.Id;
            s_destChoices.Clear();

            float fuelRatio = DvergrSkyTramPlugin.FuelPerKm != null ? DvergrSkyTramPlugin.FuelPerKm.Value : 0.25f;
            // Fills s_destChoices with the trips TramGraph offers from this origin; the fuel ratio
            // is the configured value, or 0.25 without config.
            TramGraph.FillTrips(origin, 9999, fuelRatio, s_destChoices);
        }

        private static string FilterLabel(RouteFilter filter)
        {
            // These labels are for display only; they are never stored and never parsed back.
            switch (filter)
            {
                case RouteFilter.All: return "All Cargo";
                case RouteFilter.OreAndMetal: return "Ore & Metals";
                case RouteFilter.WoodAndStone: return "Wood & Stone";
                case RouteFilter.Food: return "Food & Crops";
                case RouteFilter.Valuables: return "Valuables (Coins/Gems)";
            }
            return "All Cargo";
        }
    }
}
