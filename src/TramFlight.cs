using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>
    /// Moves the airship between depots.
    ///
    /// The flight follows the CABLES. Every stop on the way exposes an anchor point on a
    /// cable, and those points lie on the catenary the cables are drawn along. The ship
    /// computes a shortest route across the network, samples the same catenary between the
    /// anchors, and stores the result on the ship's own ZDO. The server advances it and
    /// writes the position to the ZDO, so every player nearby sees the ship underway.
    ///
    /// The route is not player-editable. A departure computes it once and bakes it; after
    /// that it only ever follows it.
    /// </summary>
    public static class TramFlight
    {
        /// <summary>Fuel the airship burns.</summary>
        public const string FuelPrefab = "SurtlingCore";

        private const int StateDocked = 0;
        private const int StateEnRoute = 2;
        private const int StateStored = 3;

        /// <summary>Waypoints of the live route, world space. Bake it and follow it.</summary>
        private static readonly List<Vector3> s_points = new List<Vector3>(16);
        private static readonly List<bool> s_cable = new List<bool>(16);
        private static readonly float[] s_a = new float[3];
        private static readonly float[] s_b = new float[3];
        private static readonly float[] s_into = new float[3];

        private static readonly List<ZDO> s_ships = new List<ZDO>(8);

        internal static bool IsAway(TramNode depot)
        {
            ZDO ship = ShipOf(depot);
            return ship != null && ship.GetInt("tram_state", StateDocked) == StateEnRoute;
        }

        internal static string DestinationName(TramNode depot)
        {
            ZDO ship = ShipOf(depot);
            if (ship == null) return "the next depot";
            string name = ship.GetString("tram_dst_name", string.Empty);
            return string.IsNullOrEmpty(name) ? "the next depot" : name;
        }

        /// <summary>
        /// The only place that starts a flight. Server-only. `origin` is the depot whose
        /// panel asked; `destId` is the node the pilot clicked, which may not be `origin`.
        ///
        /// Returns the text to show the pilot.
        /// </summary>
        internal static string DispatchOnServer(long sender, TramNode origin, ZDOID destId)
        {
            if (origin == null || !origin.IsDepot) return "That depot is not loaded here.";
            if (!origin.HasAirship) return "This depot has no airship. B builds one.";
            if (IsAway(origin)) return "The airship is already on its way to " + DestinationName(origin) + ".";
            if (destId.IsNone() || destId == origin.Id) return "Pick another depot.";

            ZDO ship = ShipOf(origin);
            if (ship == null) return "The airship is no longer in the world.";

            int[] path;
            float metres;
            int hops;
            if (!TramGraph.TryPath(origin.Id, destId, out path, out metres, out hops))
                return "Those depots are not on the same cables.";

            TramGraph.Stop goal = null;
            // The destination is looked up on the path itself so the goal carries its stop data
            // and Depot flag.
            for (int i = 0; i < path.Length; i++)
            {
                TramGraph.Stop s = TramGraph.At(path[i]);
                if (s != null && s.Id == destId) goal = s;
            }
            if (goal == null || !goal.Depot) return "That is not a depot.";

            // Book a berth at the destination before the ship leaves.
            ZDOMan zdoMan = ZDOMan.instance;
            ZDO destinationZdo = zdoMan != null ? zdoMan.GetZDO(destId) : null;
            if (destinationZdo == null) return "That depot is not in the world.";

            // The berth is claimed first so a full destination refuses the flight before fuel is
            // charged. Every later failure releases it again.
            int berth = TramNode.ClaimBerth(destinationZdo, ship.m_uid);
            if (berth < 0) return "Every berth at " + goal.Name + " is full.";
            // Bake reads the new berth; a refusal below puts the old one back, so the ship stays
            // on its own pad.
            int homeBerth = ship.GetInt("tram_berth", 0);
            ship.Set("tram_berth", berth);

            if (!Bake(ship, path, goal))
            {
                TramNode.ReleaseBerth(destinationZdo, ship.m_uid);
                ship.Set("tram_berth", homeBerth);
                return "That route has nowhere for the airship to fly.";
            }

            // Clearance reads s_points, which Bake has just filled for this ship; no other bake
            // may run between them.
            string clearance = TramHeavy.Clearance(ship, s_points);
            if (clearance != null)
            {
                // Clearing the stored path undoes Bake so a refused departure leaves no route on
                // the ship.
                ship.Set("tram_path", string.Empty);
                TramNode.ReleaseBerth(destinationZdo, ship.m_uid);
                ship.Set("tram_berth", homeBerth);
                return clearance;
            }

            float rate = FuelRate();
            int cores = TramRouter.CoresForMetres(metres, rate);
            Player pilot = PlayerOf(sender);
            string summary;
            // Heavy hulls pay through TramHeavy; the others pay the fuel cores computed above.
            string payError = TramHeavy.TierOf(ship) > 0
                ? TramHeavy.Pay(ship, pilot, metres, out summary)
                : TramPower.Pay(ship, pilot, metres, cores, out summary);
            if (payError != null)
            {
                ship.Set("tram_path", string.Empty);
                TramNode.ReleaseBerth(destinationZdo, ship.m_uid);
                ship.Set("tram_berth", homeBerth);
                return payError;
            }

            ship.Set("tram_dst", destId);
            ship.Set("tram_dst_name", goal.Name);
            ship.Set("tram_travel", 0f);
            // State is set last, after payment, so only a fully paid and routed ship goes en
            // route.
            ship.Set("tram_state", StateEnRoute);
            ship.Set("tram_retreat", 0);
            if (TramHeavy.TierOf(ship) > 0) TramHeavy.ClaimDeck(ship);

            // Rounded and floored to 1 m so a very short route never reports 0 m.
            int shownMetres = Mathf.Max(1, Mathf.RoundToInt(metres));
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship dispatched from " + origin.DisplayName
                + " to " + goal.Name + " (" + shownMetres + " m, " + hops + " hops, " + summary + ").");
            return "The airship is away to " + goal.Name + " (" + shownMetres + " m, " + summary + ").";
        }

        /// <summary>Something every peer holds that the pilot can be told about.</summary>
        internal static string FlightStatus(TramNode depot)
        {
            ZDO ship = ShipOf(depot);
            if (ship == null || ship.GetInt("tram_state", StateDocked) != StateEnRoute) return null;
            string where = DestinationName(depot);
            if (ship.GetFloat("tram_travel", 0f) < 2f) return "Sending the airship to " + where + ".";
            return "Flying to " + where + ".";
        }

        /// <summary>
        /// Advance an en-route ship along its route. Server-only; every other peer is a mirror.
        /// </summary>
        internal static void Advance(TramShip ship, float dt)
        {
            if (!OnServer() || ship == null) return;
            ZDO zdo = ship.Zdo;
            if (zdo == null || zdo.GetInt("tram_state", StateDocked) != StateEnRoute) return;
            Step(zdo, ship, dt);
        }

        /// <summary>
        /// Puts an en-route ship back on the point of its route it has reached, without
        /// advancing it.
        /// </summary>
        internal static void HoldCourse(TramShip ship)
        {
            if (ship == null) return;
            ZDO zdo = ship.Zdo;
            if (zdo == null || zdo.GetInt("tram_state", StateDocked) != StateEnRoute) return;
            if (!Parse(zdo.GetString("tram_path", string.Empty))) return;

            float total = TotalLength();
            // Clamped so a stale travel value beyond a shorter route still places the ship on it.
            float travel = Mathf.Clamp(zdo.GetFloat("tram_travel", 0f), 0f, total);
            Vector3 here = SampleFlight(zdo, travel);
            // The heading looks 4 m ahead along the route, cut off at its end.
            Vector3 ahead = SampleFlight(zdo, Mathf.Min(total, travel + 4f));
            Place(zdo, ship, here, Face(here, ahead));
        }

        /// <summary>
        /// Per-frame server pass: advances every loaded ship, and also moves en-route ships
        /// that no peer has loaded, using a list of ships refreshed four times a second.
        /// </summary>
        internal static void Tick()
        {
            if (!OnServer()) return;

            float dt = Time.deltaTime;
            if (dt > 0f) TramShip.AdvanceAll(dt);

            if (Time.time >= s_unloadedNext)
            {
                s_unloadedNext = Time.time + 0.25f;
                if (ZDOMan.instance != null) GatherShips(s_ships);
            }

            // The ship list still refreshes on a zero-length frame, but nothing moves.
            if (dt <= 0f) return;

            for (int i = 0; i < s_ships.Count; i++)
            {
                ZDO zdo = s_ships[i];
                if (zdo == null || zdo.GetInt("tram_state", StateDocked) != StateEnRoute) continue;
                // Ships that a peer has loaded are advanced by AdvanceAll above; this loop only
                // moves the unloaded ones, so none steps twice.
                if (TramShip.Find(zdo.m_uid) != null) continue;
                Step(zdo, null, dt);
            }
        }

        private static float s_unloadedNext;

        private static void Step(ZDO zdo, TramShip ship, float dt)
        {
            if (!Parse(zdo.GetString("tram_path", string.Empty)))
            {
                // A ship flagged en route with no readable path is recalled so it cannot stay
                // stuck in that state.
                Recall(zdo);
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: an airship was marked en route with no "
                    + "usable path, so it stays docked.");
                return;
            }

            float total = TotalLength();
            float travel = zdo.GetFloat("tram_travel", 0f);
            float before = travel;

            // Within 5 cm of the end counts as arrived. If docking fails (destination ZDO not
            // loaded), travel is pinned at the end and docking is retried next step.
            if (travel >= total - 0.05f)
            {
                Vector3 dock = s_points[s_points.Count - 1];
                Place(zdo, ship, dock, Face(dock, dock));
                string cargo;
                if (TryDock(zdo, out cargo)) AnnounceArrival(zdo, cargo);
                else zdo.Set("tram_travel", total);
                return;
            }

            // Heavy hull: if the line ahead has closed it turns back toward the dock it left.
            if (TurnBack(zdo, ship, travel, before, dt)) return;

            float cruise = Cruise(zdo);
            float left = total - travel;

            // Ease off the pad and into the landing rather than stepping off at full speed.
            // The floor keeps the flight making headway at both ends.
            float blend = 1f;
            // Over the first and last 8 m speed scales with distance from the end; for example 2 m
            // from the pad gives 2/8 = 0.25, which is also the floor. The lower of the two blends
            // wins on a short route.
            if (travel < 8f)
                blend = Mathf.Max(0.25f, travel / 8f);
            if (left < 8f)
                blend = Mathf.Min(blend, Mathf.Max(0.25f, left / 8f));

            travel = Mathf.Min(total, travel + cruise * blend * Mathf.Max(0f, dt));
            zdo.Set("tram_travel", travel);

            // Logged once, on the metre the ship leaves the pad.
            if (before < 2f && travel >= 2f)
            {
                string where = zdo.GetString("tram_dst_name", "the next depot");
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship left the pad toward " + where
                    + " (" + Mathf.RoundToInt(total) + " m).");
            }

            Vector3 here = SampleFlight(zdo, travel);
            Vector3 ahead = SampleFlight(zdo, Mathf.Min(total, travel + 4f));
            Place(zdo, ship, here, Face(here, ahead));
        }

        /// <summary>
        /// A heavy hull does not run a line that has closed on it. When the line ahead does
        /// not allow it (TramHeavy.Allows), the ship turns back toward the dock it left,
        /// where it is recalled when it arrives.
        ///
        /// Returns true when it handled this step.
        /// </summary>
        private static bool TurnBack(ZDO zdo, TramShip ship, float travel, float before, float dt)
        {
            if (TramHeavy.TierOf(zdo) < 1) return false;
            bool closedAhead = !TramHeavy.Allows(zdo, Sample(travel));
            // Once the retreat flag is set it persists until Recall, so a line that reopens does
            // not turn the ship forward again.
            bool turning = zdo.GetInt("tram_retreat", 0) == 1;
            if (!closedAhead && !turning) return false;

            if (!turning)
            {
                zdo.Set("tram_retreat", 1);
                string why = TramHeavy.BlockReason(zdo, Sample(travel));
                if (string.IsNullOrEmpty(why)) why = "The line ahead is closed.";
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + why + " The rig is "
                    + "turning back.");
                Tell(why + " The rig is turning back.");
            }

            float cruise = Cruise(zdo);
            // Backing off runs at 45% of cruise and steps back from the travel value read this
            // step, so the ship reverses along the same baked route toward its first point.
            travel = Mathf.Max(0f, before - cruise * 0.45f * Mathf.Max(0f, dt));
            if (travel <= 0.05f)
            {
                Recall(zdo);
                Tell("The rig is back at the dock. The line ahead is closed.");
                return true;
            }

            zdo.Set("tram_travel", travel);
            Vector3 here = SampleFlight(zdo, travel);
            Vector3 ahead = SampleFlight(zdo, Mathf.Min(TotalLength(), travel + 4f));
            // The arguments are swapped so the heading points back along the route while the ship
            // retreats.
            Place(zdo, ship, here, Face(ahead, here));
            TramHeavy.Scar(zdo, ship);
            return true;
        }

        private static void Tell(string message)
        {
            Player player = Player.m_localPlayer;
            if (player == null) player = TramNode.LocalPlayer();
            if (player != null) player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Back to the dock it calls home. Releases the berth at the destination and claims
        /// one at home again.
        /// </summary>
        private static void Recall(ZDO zdo)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            ZDOID destId = zdo.GetZDOID("tram_dst");
            // The destination berth is freed before the home berth is claimed, so returning home
            // never holds two berths.
            if (zdoMan != null && !destId.IsNone())
            {
                ZDO destination = zdoMan.GetZDO(destId);
                if (destination != null) TramNode.ReleaseBerth(destination, zdo.m_uid);
            }

            zdo.Set("tram_state", StateDocked);
            zdo.Set("tram_path", string.Empty);
            zdo.Set("tram_travel", 0f);
            ZDOID home = zdo.GetZDOID("tram_home");
            if (zdoMan == null || home.IsNone()) return;
            ZDO depot = zdoMan.GetZDO(home);
            int berth = depot != null ? TramNode.ClaimBerth(depot, zdo.m_uid) : -1;
            if (berth >= 0) zdo.Set("tram_berth", berth);
        }

        /// <summary>Tells the log and the local player that the ship has arrived, and what it unloaded.</summary>
        private static void AnnounceArrival(ZDO zdo, string cargo)
        {
            string dst = zdo.GetString("tram_dst_name", "the depot");
            string message = "The airship has arrived at " + dst + ".";
            if (!string.IsNullOrEmpty(cargo)) message = message + " " + cargo;
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + message);
            Player player = Player.m_localPlayer;
            if (player == null) player = TramNode.LocalPlayer();
            if (player != null) player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Lands an arrived ship in the berth it flew to: trades depot for depot, frees the
        /// berth it held at its old home, and unloads the wares it carried into that depot.
        /// </summary>
        private static bool TryDock(ZDO ship, out string cargo)
        {
            cargo = null;
            ZDOID destId = ship.GetZDOID("tram_dst");
            if (destId.IsNone()) return false;

            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return false;
            ZDO destination = zdoMan.GetZDO(destId);
            if (destination == null) return false;

            ZDOID oldHome = ship.GetZDOID("tram_home");
            // When the ship flies back to its own home, the old berth is not released, since it
            // would be released and reclaimed at the same depot.
            if (oldHome != destId)
            {
                ZDO old = zdoMan.GetZDO(oldHome);
                if (old != null) TramNode.ReleaseBerth(old, ship.m_uid);
            }

            int berth = TramNode.ClaimBerth(destination, ship.m_uid);
            // A failed claim keeps the previous berth index; the ship still docks.
            if (berth >= 0) ship.Set("tram_berth", berth);
            ship.Set("tram_home", destId);
            ship.Set("tram_state", StateDocked);
            ship.Set("tram_path", string.Empty);
            ship.Set("tram_travel", 0f);

            TramHeavy.Release(ship);
            cargo = TramHold.UnloadCargo(ship, destination);
            return true;
        }

        /// <summary>
        /// Calls the closest docked airship on these cables to the depot `here`. The route is
        /// paid for like any other flight.
        /// </summary>
        internal static string CallOnServer(long sender, TramNode here)
        {
            if (here == null || !here.IsDepot) return "That depot is not loaded here.";
            if (!here.HasRoom) return "Every berth here is full.";

            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return "The world is not ready.";

            List<ZDO> ships = new List<ZDO>(8);
            GatherShips(ships);

            // Closest airship that is not already at, or on its way to, this depot. Closest is
            // judged by route length, not straight-line distance.
            ZDO chosen = null;
            float bestMetres = float.MaxValue;
            int[] chosenPath = null;
            TramGraph.Stop chosenGoal = null;

            string blocked = null;
            for (int i = 0; i < ships.Count; i++)
            {
                ZDO zdo = ships[i];
                if (zdo == null) continue;
                if (zdo.GetInt("tram_state", StateDocked) == StateStored) continue;

                if (zdo.GetInt("tram_state", StateDocked) == StateEnRoute)
                {
                    // A ship already bound here gives the strongest refusal and overrides any
                    // other; otherwise the first en-route ship's message is kept.
                    if (zdo.GetZDOID("tram_dst") == here.Id)
                        blocked = "The airship is already on its way here.";
                    else if (blocked == null)
                        blocked = "The airship is already on its way to "
                            + DestinationNameOf(zdo) + ".";
                    continue;
                }

                ZDOID homeId = zdo.GetZDOID("tram_home");
                if (homeId.IsNone() || homeId == here.Id) continue;

                int[] path;
                float metres;
                int hops;
                if (!TramGraph.TryPath(homeId, here.Id, out path, out metres, out hops)) continue;
                // Only strictly shorter routes replace the current choice, so on a tie the first
                // ship found stays.
                if (metres >= bestMetres) continue;

                TramGraph.Stop goal = null;
                for (int p = 0; p < path.Length; p++)
                {
                    TramGraph.Stop s = TramGraph.At(path[p]);
                    if (s != null && s.Id == here.Id) goal = s;
                }
                if (goal == null) continue;

                chosen = zdo;
                bestMetres = metres;
                chosenPath = path;
                chosenGoal = goal;
            }

            if (chosen == null)
            {
                if (blocked != null) return blocked;
                return "No airship on these cables can reach this depot.";
            }

            // Berth HERE — the whole point of the call is that the ship comes to us.
            ZDO destinationZdo = zdoMan.GetZDO(here.Id);
            int berth = destinationZdo != null ? TramNode.ClaimBerth(destinationZdo, chosen.m_uid) : -1;
            if (berth < 0) return "Every berth here is full.";
            int homeBerth = chosen.GetInt("tram_berth", 0);
            chosen.Set("tram_berth", berth);

            if (!Bake(chosen, chosenPath, chosenGoal))
            {
                if (destinationZdo != null) TramNode.ReleaseBerth(destinationZdo, chosen.m_uid);
                chosen.Set("tram_berth", homeBerth);
                return "That route has nowhere for the airship to fly.";
            }

            string clearance = TramHeavy.Clearance(chosen, s_points);
            if (clearance != null)
            {
                chosen.Set("tram_path", string.Empty);
                if (destinationZdo != null) TramNode.ReleaseBerth(destinationZdo, chosen.m_uid);
                chosen.Set("tram_berth", homeBerth);
                return clearance;
            }

            int cost = TramRouter.CoresForMetres(bestMetres, FuelRate());
            string summary;
            string payError = TramHeavy.TierOf(chosen) > 0
                ? TramHeavy.Pay(chosen, PlayerOf(sender), bestMetres, out summary)
                : TramPower.Pay(chosen, PlayerOf(sender), bestMetres, cost, out summary);
            if (payError != null)
            {
                chosen.Set("tram_path", string.Empty);
                if (destinationZdo != null) TramNode.ReleaseBerth(destinationZdo, chosen.m_uid);
                chosen.Set("tram_berth", homeBerth);
                return payError;
            }

            chosen.Set("tram_dst", here.Id);
            chosen.Set("tram_dst_name", here.DisplayName);
            chosen.Set("tram_travel", 0f);
            chosen.Set("tram_state", StateEnRoute);
            chosen.Set("tram_retreat", 0);
            if (TramHeavy.TierOf(chosen) > 0) TramHeavy.ClaimDeck(chosen);

            int shownMetres = Mathf.Max(1, Mathf.RoundToInt(bestMetres));
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship called to " + here.DisplayName
                + " (" + shownMetres + " m, " + summary + ").");
            return "The airship is coming (" + shownMetres + " m, " + summary + ").";
        }

        private static string DestinationNameOf(ZDO ship)
        {
            string name = ship != null ? ship.GetString("tram_dst_name", string.Empty) : string.Empty;
            return string.IsNullOrEmpty(name) ? "another depot" : name;
        }

        /// <summary>
        /// Build the centreline from the ship's position through every stop on `path` to the
        /// destination, sampling the cable catenary between anchors, then store it.
        ///
        /// Returns false when there is nowhere to fly; the ship must not depart in that case.
        /// </summary>
        private static bool Bake(ZDO ship, int[] path, TramGraph.Stop goal)
        {
            s_points.Clear();
            s_cable.Clear();

            TramShip live = TramShip.Find(ship.m_uid);
            // The live transform is preferred because the ZDO position may lag the ship on this
            // peer.
            Vector3 origin = live != null ? live.transform.position : ship.GetPosition();
            Add(origin, false);

            for (int i = 0; i < path.Length; i++)
            {
                TramGraph.Stop stop = TramGraph.At(path[i]);
                if (stop != null) Add(stop.Anchor, true);
            }

            // The dock point is placed relative to the last anchor so the final pad span
            // approaches from the cable side.
            Vector3 lastAnchor = s_points.Count > 0 ? s_points[s_points.Count - 1] : origin;
            Add(DockPoint(goal, lastAnchor, ship), false);

            // With fewer than two points there is no span to fly.
            if (s_points.Count < 2) return false;
            ship.Set("tram_path", Encode());
            return true;
        }

        /// <summary>Append a waypoint, merging a repeat of the previous one.</summary>
        private static void Add(Vector3 point, bool cable)
        {
            if (s_points.Count > 0)
            {
                // Points closer than 0.5 m (0.25 squared) merge, so a repeated stop or a ship
                // already at the first anchor adds no zero-length span. The merged point keeps the
                // cable flag if either had it.
                if ((s_points[s_points.Count - 1] - point).sqrMagnitude < 0.25f)
                {
                    s_cable[s_cable.Count - 1] = s_cable[s_cable.Count - 1] || cable;
                    return;
                }
            }
            s_points.Add(point);
            s_cable.Add(cable);
        }

        /// <summary>
        /// Where a travelling ship rests at a stop. At a depot it is the berth the ship holds,
        /// taken from the live depot node or, where that is not loaded, rebuilt from the
        /// depot's ZDO. Otherwise a point beside the stop.
        /// </summary>
        private static Vector3 DockPoint(TramGraph.Stop stop, Vector3 approach, ZDO ship)
        {
            if (stop == null) return approach;

            int berth = ship != null ? ship.GetInt("tram_berth", 0) : 0;
            int kind = TramPiece.HullKind(ship);

            if (stop.Depot)
            {
                Vector3 resting;
                // The chosen pad (live, where the depot node is here), else the same pad rebuilt
                // from the depot ZDO where the depot has no node here.
                Transform node = stop.Node != null ? stop.Node.transform : null;
                // The depot's live node is tried first; the ZDO rebuild below yields the same pad
                // where the node is not loaded.
                if (node != null && TramPiece.TryBerthRoot(node, node.rotation, berth, kind, out resting))
                    return resting;
                ZDOMan zdoMan = ZDOMan.instance;
                ZDO depot = zdoMan != null ? zdoMan.GetZDO(stop.Id) : null;
                if (depot != null
                    && TramPiece.TryBerthRoot(depot.GetPosition(), depot.GetRotation(), berth, kind,
                        depot.GetPrefab(), out resting))
                    return resting;
            }

            if (stop.Node != null)
            {
                Vector3 fwd = stop.Node.transform.right;
                Vector3 dock = stop.Node.transform.position + fwd * 9f;
                dock.y = stop.Node.transform.position.y;
                return dock;
            }

            Vector3 anchor = stop.Anchor;
            // Without a node, a depot rests 2.5 m below its anchor and any other stop 9 m below,
            // then 9 m to the side of the approach.
            anchor.y -= stop.Depot ? 2.5f : 9f;

            Vector3 from = approach - anchor;
            from.y = 0f;
            Vector3 side = Vector3.Cross(Vector3.up,
                from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward);
            // The cross product with up is zero only for a vertical input, which the flattening
            // above rules out; this is a last guard.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            return anchor + side.normalized * 9f;
        }

        /// <summary>
        /// Puts a docked airship back into its berth at its home depot when it has drifted off
        /// it. Claims a berth there first if the depot does not hold the ship.
        /// </summary>
        internal static void Settle(TramShip ship)
        {
            if (!OnServer() || ship == null || !TramPiece.HasLanding) return;
            ZDO zdo = ship.Zdo;
            if (zdo == null) return;
            int state = zdo.GetInt("tram_state", StateDocked);
            if (state == StateEnRoute || state == StateStored) return;

            TramNode home = TramNode.Find(zdo.GetZDOID("tram_home"));
            if (home == null || !home.IsDepot) return;
            // A docked ship its home no longer records as held claims a berth again before being
            // placed.
            if (!home.Holds(zdo.m_uid))
            {
                int fresh = TramNode.ClaimBerth(home.Zdo, zdo.m_uid);
                if (fresh >= 0) zdo.Set("tram_berth", fresh);
            }

            int berth = zdo.GetInt("tram_berth", 0);
            int kind = TramPiece.HullKind(zdo);
            Vector3 pos;
            if (!TramPiece.TryBerthRoot(home.transform, home.transform.rotation, berth, kind, out pos)) return;
            Quaternion rot = TramPiece.ParkedRotation(home.transform, berth);

            // Within 20 cm and 2 degrees the ship counts as settled, so it is not rewritten every
            // call.
            if ((ship.transform.position - pos).sqrMagnitude < 0.04f
                && Quaternion.Angle(ship.transform.rotation, rot) < 2f) return;

            ship.transform.SetPositionAndRotation(pos, rot);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (body != null) { body.position = pos; body.rotation = rot; }
            zdo.SetPosition(pos);
            zdo.SetRotation(rot);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: airship settled on the pad at " + home.DisplayName + ".");
        }

        private static string Encode()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s_points.Count; i++)
            {
                if (i > 0) sb.Append(';');
                Vector3 p = s_points[i];
                sb.Append(s_cable[i] ? '1' : '0');
                sb.Append(',');
                // Three decimals keep the route to the millimetre while keeping the ZDO string
                // short.
                sb.Append(p.x.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(p.y.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(p.z.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static bool Parse(string raw)
        {
            s_points.Clear();
            s_cable.Clear();
            if (string.IsNullOrEmpty(raw)) return false;

            string[] items = raw.Split(';');
            for (int i = 0; i < items.Length; i++)
            {
                string[] f = items[i].Split(',');
                float x, y, z;
                // Each entry is "flag,x,y,z" as written by Encode; the invariant culture keeps the
                // decimal point stable across peers with different locales.
                if (f.Length >= 4
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    s_points.Add(new Vector3(x, y, z));
                    s_cable.Add(f[0] == "1");
                }
            }
            // Malformed entries are skipped, not fatal; fewer than two surviving points means
            // there is no route to follow, and the callers then treat the ship as having no path.
            return s_points.Count >= 2;
        }

        private static float TotalLength()
        {
            float total = 0f;
            for (int i = 0; i < s_points.Count - 1; i++)
                total += SpanLength(s_points[i], s_points[i + 1], SagSpan(i));
            return total;
        }

        /// <summary>The point `travel` metres along the route.</summary>
        private static Vector3 Sample(float travel)
        {
            float walked = 0f;
            for (int i = 0; i < s_points.Count - 1; i++)
            {
                bool sag = SagSpan(i);
                float span = SpanLength(s_points[i], s_points[i + 1], sag);
                // Spans under 5 cm are skipped so the division by span cannot blow up.
                if (span < 0.05f) continue;
                // The last span also catches travel past the end, and the clamp below then holds
                // it at that span's far point.
                if (walked + span >= travel || i == s_points.Count - 2)
                {
                    float t = Mathf.Clamp01((travel - walked) / span);
                    return Point(s_points[i], s_points[i + 1], t, sag);
                }
                walked += span;
            }
            return s_points[s_points.Count - 1];
        }

        /// <summary>
        /// `Sample`, lifted proud of the cable by the rig's lift where the route is over a
        /// cable. The lift blends in and out along each cable span; the pad spans at each end
        /// get none.
        /// </summary>
        private static Vector3 SampleFlight(ZDO zdo, float travel)
        {
            Vector3 p = Sample(travel);
            float lift = TramHeavy.LiftOf(zdo);
            if (lift > 0f) p.y += lift * CableBlend(travel);
            return p;
        }

        private static float CableBlend(float travel)
        {
            float walked = 0f;
            for (int i = 0; i < s_points.Count - 1; i++)
            {
                bool sag = SagSpan(i);
                float span = SpanLength(s_points[i], s_points[i + 1], sag);
                if (span < 0.05f) continue;
                if (walked + span >= travel || i == s_points.Count - 2)
                {
                    if (!sag) return 0f;
                    float along = Mathf.Clamp(travel - walked, 0f, span);
                    // Lift ramps linearly over 14 m from each end of a cable span; a 20 m span
                    // peaks at 10/14 of full lift in its middle.
                    return Mathf.Clamp01(Mathf.Min(along, span - along) / 14f);
                }
                walked += span;
            }
            return 0f;
        }

        /// <summary>
        /// A span rides the catenary only when both of its ends are cable anchors; the first span
        /// off the pad and the last onto the berth are straight lines.
        /// </summary>
        private static bool SagSpan(int index)
        {
            return s_cable[index] && s_cable[index + 1];
        }

        /// <summary>Arc length of a span: a straight for pad spans, 8 chords for cables.</summary>
        private static float SpanLength(Vector3 a, Vector3 b, bool sag)
        {
            if (!sag) return Vector3.Distance(a, b);

            const int Steps = 8;
            float len = 0f;
            Vector3 prev = Point(a, b, 0f, true);
            for (int i = 1; i <= Steps; i++)
            {
                Vector3 next = Point(a, b, i / (float)Steps, true);
                len += Vector3.Distance(prev, next);
                prev = next;
            }
            return len;
        }

        /// <summary>
        /// One point on a span. A cable span follows the SAME catenary the cable was drawn
        /// with (`TramRouter.PointOnSpan`), so the ship rides the cable's own curve rather
        /// than a chord above it.
        /// </summary>
        private static Vector3 Point(Vector3 a, Vector3 b, float t, bool sag)
        {
            if (!sag) return Vector3.Lerp(a, b, t);

            s_a[0] = a.x; s_a[1] = a.y; s_a[2] = a.z;
            s_b[0] = b.x; s_b[1] = b.y; s_b[2] = b.z;

            float extra = DvergrSkyTramPlugin.CableSag != null
                ? Mathf.Max(0f, DvergrSkyTramPlugin.CableSag.Value) : 0.06f;
            TramRouter.PointOnSpan(s_a, s_b, t, extra, s_into);
            return new Vector3(s_into[0], s_into[1], s_into[2]);
        }

        /// <summary>A heading from one point toward another, kept upright.</summary>
        private static Quaternion Face(Vector3 from, Vector3 toward)
        {
            Vector3 dir = toward - from;
            // Under 20 cm apart, as at the dock, the heading falls back to world forward instead
            // of an undefined direction.
            if (dir.sqrMagnitude < 0.04f) dir = Vector3.forward;
            return Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        /// <summary>
        /// Write the ship's world position and heading. Position is on the ZDO, so every peer
        /// sees the ship where the server put it.
        /// </summary>
        private static void Place(ZDO zdo, TramShip ship, Vector3 pos, Quaternion rot)
        {
            zdo.SetPosition(pos);
            // Unloaded ships have no transform, so the target rotation goes straight to the ZDO;
            // loaded ships turn toward it at TurnRate degrees per second instead.
            if (ship == null)
            {
                zdo.SetRotation(rot);
                if (TramHeavy.TierOf(zdo) > 0) TramHeavy.Carry(zdo);
                return;
            }

            Vector3 hull = pos;

            // Optional bob in flight, from config.
            float bob = 0f;
            if (DvergrSkyTramPlugin.BobAmplitude != null)
                bob = Mathf.Sin(Time.time * 1.7f) * DvergrSkyTramPlugin.BobAmplitude.Value;

            // The bob moves only the visible hull; the ZDO keeps the unbobbed route position.
            hull.y += bob;

            // Turn toward the heading rather than snapping to it.
            Quaternion from = ship.transform.rotation;
            float turnRate = DvergrSkyTramPlugin.TurnRate != null ? DvergrSkyTramPlugin.TurnRate.Value : 60f;
            Quaternion heading = Quaternion.RotateTowards(from, rot, turnRate * Time.deltaTime);
            zdo.SetRotation(heading);

            ship.transform.SetPositionAndRotation(hull, heading);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (body != null)
            {
                // A kinematic body with no interpolation keeps physics from pulling the hull off
                // the path the server writes.
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
                body.position = hull;
                body.rotation = heading;
            }

            if (TramHeavy.TierOf(zdo) > 0) TramHeavy.Carry(zdo);
        }

        private static ZDO ShipOf(TramNode depot)
        {
            if (depot == null) return null;
            ZDOMan zdoMan = ZDOMan.instance;
            ZDO enRoute = null;

            int berths = depot.BerthCount;
            for (int i = 0; i < berths; i++)
            {
                ZDOID id = depot.DockedAt(i);
                if (id.IsNone() || zdoMan == null) continue;
                ZDO z = zdoMan.GetZDO(id);
                if (z == null) continue;
                // A docked ship at any berth wins over an en-route one; an en-route ship is
                // returned only when none is docked, and ShipOnPad is the last resort.
                if (z.GetInt("tram_state", StateDocked) != StateEnRoute) return z;
                if (enRoute == null) enRoute = z;
            }
            if (enRoute != null) return enRoute;

            TramShip onPad = TramShip.ShipOnPad(depot);
            return onPad != null ? onPad.Zdo : null;
        }

        /// <summary>
        /// Fills `into` with every airship this world holds, walking each airship prefab with
        /// the game's incremental lookup until it reports that it is done.
        /// </summary>
        internal static void GatherShips(List<ZDO> into)
        {
            into.Clear();
            PullShips("ELVOTIA_SkyTram", into);
            PullShips("ELVOTIA_SkyTramBig", into);
            PullShips("ELVOTIA_SkyTramBase", into);
        }

        private static void PullShips(string prefab, List<ZDO> into)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null || string.IsNullOrEmpty(prefab)) return;

            int index = 0;
            // The iterative lookup returns true when finished; it runs until then, as ships
            // outside the sectors come only with the last call.
            while (!zdoMan.GetAllZDOsWithPrefabIterative(prefab, into, ref index)) { }
        }

        internal static Player PlayerOf(long sender)
        {
            ZNet net = ZNet.instance;
            if (net != null)
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer != null)
                {
                    List<Player> all = Player.GetAllPlayers();
                    for (int i = 0; i < all.Count; i++)
                    {
                        Player p = all[i];
                        if (p != null && p.GetPlayerID() == peer.m_playerID) return p;
                    }
                }
            }

            // Only a request of this process's own is the local player's; a remote sender whose
            // player is not found here is nobody.
            if (net != null && sender != ZNet.GetUID()) return null;
            Player local = Player.m_localPlayer;
            return local != null ? local : TramNode.LocalPlayer();
        }

        private static bool OnServer()
        {
            ZNet net = ZNet.instance;
            // With no network instance the game runs single-player, which counts as server.
            return net == null || net.IsServer();
        }

        private static float FuelRate()
        {
            return DvergrSkyTramPlugin.FuelPerKm != null
                ? Mathf.Max(0f, DvergrSkyTramPlugin.FuelPerKm.Value) : 0.25f;
        }

        internal static float Cruise(ZDO zdo)
        {
            float speed = DvergrSkyTramPlugin.TramSpeed != null ? DvergrSkyTramPlugin.TramSpeed.Value : 8f;
            // Configured speed is clamped to 2–20 m/s before upgrades; the final clamp keeps the
            // floor at 1.25 m/s for heavy hulls and 2 m/s otherwise, so a flight always makes
            // headway.
            speed = Mathf.Clamp(speed, 2f, 20f) * TramUpgrades.SpeedScale(zdo);

            // The big hull runs at a configurable share of the speed.
            if (!TramShip.IsSmallHull(zdo))
            {
                float pace = DvergrSkyTramPlugin.BigPace != null ? DvergrSkyTramPlugin.BigPace.Value : 0.85f;
                // Big hulls run at 40–100% of the speed; the default 0.85 turns 8 m/s into 6.8
                // m/s.
                speed *= Mathf.Clamp(pace, 0.4f, 1f);
            }

            speed *= TramHeavy.PaceOf(zdo);

            float floor = TramHeavy.TierOf(zdo) > 0 ? 1.25f : 2f;
            return Mathf.Clamp(speed, floor, 20f);
        }
    }
}
