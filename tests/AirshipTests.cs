/*
 * Drives the sky-tram airship features end to end inside a running game world. Each test builds
 * depots, pylons and ships through the Hands helpers, clicks through the depot panel by its button
 * texts, and then checks both the visible text and the ship's ZDO fields. Shared state lives in
 * ZDO keys on TramShip, TramNode and TramPower, so the tests read KeyState, KeyHome, KeyRoute,
 * KeyCell and the berth slots directly rather than trusting the panel alone. Flights are advanced
 * with Frames.Step or Hands.RunUntil with a condition on the ZDO. Every test takes a fresh
 * position from Game.Spot and calls Hands.Leave in a finally block, so that call still runs when
 * an assertion fails.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using MyMods;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// The game collection makes xUnit run these tests one at a time with the rest of that
    /// collection, since they share one live world, one local player and one input state.
    /// </summary>
    [Collection("game")]
    public class AirshipTests
    {
        /// <summary>
        /// Covers the build path: the quote lists each material as held/needed, a short build names
        /// the missing material and takes nothing, and a paid build empties the pockets before
        /// drawing the rest from the depot's chest.
        /// </summary>
        [Fact]
        public void BuildingAnAirshipQuotesItsCostTellsTheShortfallAndPaysFromPocketsThenTheChest()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                Container chest = depot.GetComponent<Container>();
                // Emptying these four first makes the quoted 0/30, 0/20, 0/10 and 0/5 and the
                // later pocket counts exact, whatever earlier tests left behind.
                foreach (string item in new[] { "FineWood", "Iron", "TrollHide", "SurtlingCore" })
                {
                    Hands.Empty(item);
                }
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Pick("Small airship", true);
                // GUI.Dump() is only the failure message, so a mismatch prints what the panel did
                // show.
                Assert.True(Hands.Shows("Cost: Fine wood 0/30, Iron 0/20, Troll hide 0/10, Surtling core 0/5"), GUI.Dump());

                // Everything but fine wood is covered here; with 20 of the 30 the build must fail,
                // park no ship and leave all 20 pieces in the pockets.
                Hands.GiveAll("FineWood:20,Iron:20,TrollHide:10,SurtlingCore:5");
                Hands.Click("Build");
                Assert.True(depot.ParkedId().IsNone());
                Assert.True(Hands.Shows("Fine wood: 20 in pockets, need 30."), GUI.Dump());
                Assert.Equal(20, Hands.Pockets("FineWood"));

                // The depot's own store makes up what the pockets lack.
                Hands.GiveAll("FineWood:15");
                // The gift above raises the pockets to 35, and 15 then go into the chest, leaving
                // 20 carried and 15 stored; the quote counts both sources, hence 35/30.
                Hands.Stow(chest, "FineWood", 15);
                // One frame lets the panel redraw with the chest contents included.
                Frames.Step(1);
                Assert.True(Hands.Shows("Fine wood 35/30"));
                Hands.Click("Build");
                // The build takes 20 from the pockets and the remaining 10 from the chest, which
                // is why the pockets end at 0 and the chest at 5 below.
                TramShip ship = TramShip.Find(depot.ParkedId());
                Assert.NotNull(ship);
                Assert.True(Hands.Shows("The small airship is built. It is in berth 1."));
                // The new ship records the depot as its home, and the depot records the ship at
                // berth index 0, which the panel calls berth 1.
                Assert.Equal(depot.Id, ship.Zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(ship.Zdo.m_uid, depot.DockedAt(0));
                Vector3 off = ship.transform.position - depot.transform.position;
                // Only the horizontal offset is checked, so the hull's height above the pad does
                // not matter.
                Assert.True(new Vector2(off.x, off.z).magnitude < 4f, "the hull is not on the pad: " + off);
                Assert.Equal(0, Hands.Pockets("FineWood"));
                Assert.Equal(5, Hands.Count(chest, "FineWood"));
                Assert.Equal(0, Hands.Pockets("Iron") + Hands.Pockets("TrollHide") + Hands.Pockets("SurtlingCore"));

                // One berth, and it is taken: nothing more is built or paid.
                Hands.GiveAll(Hands.ShipCost);
                // The full ship cost is handed over again, and with the single berth taken the
                // build is refused before any payment, so all 30 fine wood stay in the pockets.
                Hands.Click("Build");
                Assert.True(Hands.Shows("Every berth at this depot is full."));
                Assert.Equal(30, Hands.Pockets("FineWood"));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// Follows a full trip: the send charges one core for the 201 m route through depot, pylon
        /// and far depot, the ship re-homes at the far depot and empties its hold into the dock
        /// store, and a call from the first depot brings it back for another core.
        /// </summary>
        [Fact]
        public void ASentAirshipFliesAlongTheCablesPaysItsFareDocksUnloadsAndCanBeCalledBack()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Hands.Empty("SurtlingCore");
                // Two cores pay for the trip out and the call back; the five wood go into the hold
                // so the unload at the far end can be counted.
                Hands.GiveAll("SurtlingCore:2,Wood:5");
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Open hold");
                Hands.Stow(ship.GetComponent<Container>(), "Wood", 5);
                // The hold's inventory screen is hidden so the next Use opens the depot panel
                // again.
                InventoryGui.instance.Hide();

                Hands.Use(depot);
                Hands.Pick("Ship");
                // The destination row gives name, distance and fare, and 201 m costs 1 core.
                Assert.True(Hands.Shows("Tram Depot   201 m   1 core(s)"), GUI.Dump());
                Hands.Click("Send");
                Assert.True(Hands.Shows("The airship is away to Tram Depot (201 m, 1 core)."), GUI.Dump());
                Assert.Equal(1, Hands.Pockets("SurtlingCore"));
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                // KeyRoute holds the baked path; CableStops keeps only its cable points, which
                // must be exactly the three node anchors in travel order.
                Vector3[] anchors = CableStops(zdo.GetString(TramShip.KeyRoute, string.Empty));
                Assert.Equal(3, anchors.Length);
                Assert.True(Vector3.Distance(depot.Anchor, anchors[0]) < 0.01f);
                Assert.True(Vector3.Distance(pylon.Anchor, anchors[1]) < 0.01f);
                Assert.True(Vector3.Distance(far.Anchor, anchors[2]) < 0.01f);

                // Up to the pylon's cable, nine metres up, and down onto the far pad.
                float top = 0f;
                // The second lambda runs while waiting and keeps the highest point the hull
                // reaches.
                Hands.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked,
                    () => top = Mathf.Max(top, ship.transform.position.y));
                // With the cable about nine metres up, a peak above 8 m shows the ship rose to it
                // rather than skimming the ground.
                Assert.True(top > 8f, "the ship stayed low: " + top);
                Assert.Equal(far.Id, zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(zdo.m_uid, far.DockedAt(0));
                // Docking at the far end also frees berth 0 at the starting depot.
                Assert.True(depot.DockedAt(0).IsNone());
                Vector3 off = ship.transform.position - far.transform.position;
                Assert.True(new Vector2(off.x, off.z).magnitude < 4f, "the hull is not on the far pad: " + off);
                Assert.Equal(5, Hands.Count(far.GetComponent<Container>(), "Wood"));
                Assert.Equal(0, Hands.Count(ship.GetComponent<Container>(), "Wood"));
                // The arrival notice is checked among the local player's messages, not on the
                // panel.
                Assert.Contains("The airship has arrived at Tram Depot. 5 items are in the dock store.", World.LocalPlayer.m_messages);

                Hands.Use(depot);
                Hands.Pick("Ship");
                // Calling the ship back spends the second core, so the pockets go from 1 to 0, and
                // the ship re-homes to the calling depot.
                Hands.Click("Call nearest airship");
                Assert.True(Hands.Shows("The airship is coming (201 m, 1 core)."), GUI.Dump());
                Assert.Equal(0, Hands.Pockets("SurtlingCore"));
                Hands.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);
                Assert.Equal(depot.Id, zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(zdo.m_uid, depot.DockedAt(0));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// With no cores anywhere, a send is refused and leaves the ship docked with no route and
        /// the far berth empty; once a wired hearth has charged the ship's cell, the next send is
        /// paid from the cell and takes no core.
        /// </summary>
        [Fact]
        public void TheFareComesFromTheCellBeforeCoresAndASendNothingPaysForIsRefused()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                GameObject hearth = Hands.Build("ELVOTIA_SkyTramHearth", spot + new Vector3(-8f, 0f, 8f));
                Hands.Empty("SurtlingCore");
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Send");
                // The refusal names both places a core could come from, the hold and the pockets.
                Assert.True(Hands.Shows("Need 1 Surtling core for that trip. The hold has 0 and your pockets have 0."), GUI.Dump());
                Assert.Equal(TramShip.Docked, zdo.GetInt(TramShip.KeyState, 0));
                Assert.Equal(string.Empty, zdo.GetString(TramShip.KeyRoute, string.Empty));
                Assert.True(far.DockedAt(0).IsNone());

                // A hearth wired to the depot and fed coal charges the docked ship's cell.
                Hands.Pick("Machines");
                Hands.Click("Wire");
                Hands.Click("Close");
                Hands.GiveAll("Coal:2");
                Hands.Stow(hearth.GetComponent<Container>(), "Coal", 2);
                // Waiting for at least 0.3 leaves enough charge for the 201 m trip, which uses
                // 0.201 of the cell.
                Hands.RunUntil(() => zdo.GetFloat(TramPower.KeyCell, 0f) >= 0.3f);
                float cell = zdo.GetFloat(TramPower.KeyCell, 0f);

                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Send");
                Assert.True(Hands.Shows("The airship is away to Tram Depot (201 m, 0.2 charge)."), GUI.Dump());
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                // The cell falls by 0.201 for 201 m, shown rounded as 0.2 charge; the comparison
                // is to two decimal places.
                Assert.Equal(cell - 0.201f, zdo.GetFloat(TramPower.KeyCell, 0f), 2);
                Assert.Equal(0, Hands.Pockets("SurtlingCore"));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// A refused send must neither move the ship out of berth 0 nor slide it onto the
        /// neighbouring hull in berth 1.
        /// </summary>
        [Fact]
        public void ARefusedSendLeavesTheAirshipOnItsOwnBerth()
        {
            Vector3 spot = Game.Spot();
            try
            {
                // Two Dock4 nodes are linked: home gets two ships, in berths 0 and 1, and the
                // other dock gets one.
                TramNode home = Hands.BuildNode(TramPiece.Dock4Prefab, spot);
                TramNode other = Hands.BuildNode(TramPiece.Dock4Prefab, spot + new Vector3(60f, 0f, 0f));
                Hands.Link(home, other);
                ZDO zdo = Hands.BuildShip(home).Zdo;
                Hands.BuildShip(home);
                Hands.BuildShip(other);
                TramShip beside = TramShip.Find(home.DockedAt(1));
                Hands.Empty("SurtlingCore");
                Hands.Use(home);
                Hands.Pick("Ship");
                Hands.Click("Send");
                Assert.True(Hands.Shows("Need 1 Surtling core for that trip."), GUI.Dump());
                // Two frames give any repositioning time to happen before the berth and the
                // spacing are checked.
                Frames.Step(2);
                Assert.Equal(0, zdo.GetInt(TramShip.KeyBerth, -1));
                // More than 3 m between the hulls shows the refused ship did not move onto the
                // ship beside it.
                Assert.True(Vector3.Distance(TramShip.Find(zdo.m_uid).transform.position, beside.transform.position) > 3f);
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// A depot whose ZDOID differs from the far depot's only in the user part must still be
        /// listed as a separate destination.
        /// </summary>
        [Fact]
        public void ADepotAnotherPlayerBuiltIsATripOfItsOwnThoughItsIdSharesANumber()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                // Not loaded here, cabled to the pylon, under the far depot's number with another
                // player's user part.
                ZDO hill = ZDOMan.instance.CreateNewZDO(new ZDOID(far.Id.UserID + 1L, far.Id.ID),
                    pylon.transform.position + new Vector3(0f, 0f, 150f), TramPiece.DepotPrefab.GetStableHashCode());
                // tram_name supplies the label the destination list shows for this depot.
                hill.Set(ZDOVars.s_creator, 7L);
                hill.Set("tram_name", "Hill Depot");
                hill.Set(TramNode.KeyEdges, 1);
                hill.Set(TramNode.KeyEdge(0), pylon.Id);
                // A node's edges are a count plus indexed slots. The new edge goes into the slot
                // at the current count and the count is raised afterwards, so existing edges keep
                // their indices.
                int edges = pylon.Zdo.GetInt(TramNode.KeyEdges, 0);
                pylon.Zdo.Set(TramNode.KeyEdge(edges), hill.m_uid);
                pylon.Zdo.Set(TramNode.KeyEdges, edges + 1);

                Hands.Use(depot);
                Hands.Pick("Ship");
                Assert.True(Hands.Shows("Tram Depot   201 m"), GUI.Dump());
                // For the hill depot only its name and the spacing after it are checked, not a
                // distance or fare.
                Assert.True(Hands.Shows("Hill Depot   "), GUI.Dump());
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// When a ship's home depot is gone, using the ship binds it to the depot now standing
        /// there and logs that; the ship then flies as usual.
        /// </summary>
        [Fact]
        public void AnAirshipWhoseDepotIsTakenDownIsBoundToTheDepotBuiltInItsPlace()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                // The depot is taken down through WearNTear, and one frame lets the removal settle
                // before a new depot goes up on the same spot.
                depot.GetComponent<WearNTear>().Remove();
                Frames.Step(1);
                TramNode rebuilt = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                // The rebuilt depot is cabled to the pylon again so the later send has a route to
                // the far depot.
                Hands.Link(rebuilt, pylon);
                // The log line count is taken before the interaction so that only lines written
                // after it are searched.
                int lines = ManualLogSource.Lines.Count;
                Assert.True(ship.Interact(World.LocalPlayer, false, false));
                Frames.Step(1);
                Assert.Contains(ManualLogSource.Lines.Skip(lines), l => l.Contains("airship home was missing, bound it to Tram Depot."));
                Hands.Pick("Ship");
                Assert.True(Hands.Shows(ship.DisplayName + " is docked."), GUI.Dump());

                Hands.GiveAll("SurtlingCore:1");
                Hands.Click("Send");
                Hands.RunUntil(() => ship.Zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);
                // Arriving re-homes the ship to the far depot, showing that the rebound ship
                // routes like any other.
                Assert.Equal(far.Id, ship.Zdo.GetZDOID(TramShip.KeyHome));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// Four first-tier upgrades resize the hold and the dock store to 6 by 3, add one deck gun
        /// and raise the cruise speed, and together they cost exactly the materials handed over.
        /// </summary>
        [Fact]
        public void UpgradesBoughtAtTheDepotGrowTheHoldSpeedUpTheShipMountAGunAndGrowTheDockStore()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                foreach (string item in new[] { "FineWood", "Iron", "SurtlingCore" })
                {
                    Hands.Empty(item);
                }
                // Storage, speed, deck gun and dock store, each at its first tier.
                Hands.GiveAll("FineWood:20,Iron:8" + ",SurtlingCore:4,Iron:8" + ",Iron:20,FineWood:16,SurtlingCore:4" + ",FineWood:16,Iron:8");
                Hands.Use(depot);
                Hands.Pick("Upgrades");
                Hands.Click("Buy Storage");
                Hands.Click("Buy Speed");
                Hands.Click("Buy Turrets");
                Hands.Click("Buy dock store");
                Frames.Step(1);
                Assert.True(Hands.Shows("Storage 1/3   Hold 6 by 3"), GUI.Dump());
                Assert.True(Hands.Shows("Speed 1/3   10 m/s"));
                Assert.True(Hands.Shows("Turrets 1/1   1 deck gun"));
                Assert.True(Hands.Shows("DOCK STORE   tier 1   6 by 3"));
                Assert.Equal(0, Hands.Pockets("FineWood") + Hands.Pockets("Iron") + Hands.Pockets("SurtlingCore"));

                Inventory hold = ship.GetComponent<Container>().GetInventory();
                Assert.Equal("6x3", hold.GetWidth() + "x" + hold.GetHeight());
                Inventory store = depot.GetComponent<Container>().GetInventory();
                Assert.Equal("6x3", store.GetWidth() + "x" + store.GetHeight());
                // Exactly one child named SkyTramTurret, counting inactive ones, stands for the
                // first-tier gun.
                Assert.Single(ship.GetComponentsInChildren<Transform>(true), t => t.name == "SkyTramTurret");

                // Cruising along the cable at 8 m/s x 1.25.
                Hands.GiveAll("SurtlingCore:1");
                Hands.Pick("Ship");
                Hands.Click("Send");
                // Waiting until 30 m along the route skips the start of the trip, so the sample is
                // taken while cruising.
                Hands.RunUntil(() => zdo.GetFloat(TramShip.KeyTravel, 0f) > 30f);
                float from = zdo.GetFloat(TramShip.KeyTravel, 0f);
                Frames.Step(6);
                // Pace is the metres gained on KeyTravel divided by six frames' time: 8 m/s times
                // 1.25 for speed tier 1 gives the expected 10 m/s, checked to one decimal place.
                float pace = (zdo.GetFloat(TramShip.KeyTravel, 0f) - from) / (6f * Frames.FrameSeconds);
                Assert.Equal(10f, pace, 1);
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// A purchase without the materials changes nothing, and the larger Airship hull, recorded
        /// as hull 0, accepts gun tiers beyond the first, each adding a turret child.
        /// </summary>
        [Fact]
        public void AnUpgradeThePlayerCannotPayForIsNotSoldAndALargeHullMountsMoreThanOneGun()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                Hands.GiveAll(Hands.ShipCost);
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Pick("Airship", true);
                Hands.Click("Build");
                TramShip ship = TramShip.Find(depot.ParkedId());
                Assert.True(ship != null, GUI.Dump());
                ZDO zdo = ship.Zdo;
                Assert.Equal(0, zdo.GetInt(TramShip.KeyHull, -1));
                foreach (string item in new[] { "FineWood", "Iron", "SurtlingCore", "BlackMetal" })
                {
                    Hands.Empty(item);
                }

                Hands.Pick("Upgrades");
                // The next storage tier quotes 20 fine wood and 8 iron against the emptied
                // pockets, so the click that follows must leave tram_store at 0.
                Assert.True(Hands.Shows("Next: Fine wood 0/20 Iron 0/8"), GUI.Dump());
                Hands.Click("Buy Storage");
                Assert.Equal(0, zdo.GetInt("tram_store", 0));

                // The first two gun tiers are paid for, the third is not.
                Hands.GiveAll("Iron:20,FineWood:16,SurtlingCore:4,Iron:30,BlackMetal:10,SurtlingCore:8");
                // Tier 1 takes 20 iron, 16 fine wood and 4 cores, and tier 2 takes 30 iron, 10
                // black metal and 8 cores; nothing is left for tier 3, so the third click must be
                // refused.
                Hands.Click("Buy Turrets");
                Hands.Click("Buy Turrets");
                Assert.True(Hands.Shows("Turrets is now tier 2. 2 deck guns."), GUI.Dump());
                Hands.Click("Buy Turrets");
                // After one frame the stored gun count, the panel line and the turret children
                // must all agree at two.
                Frames.Step(1);
                Assert.Equal(2, zdo.GetInt("tram_guns", 0));
                Assert.True(Hands.Shows("Turrets 2/3   2 deck guns"));
                Assert.Equal(2, ship.GetComponentsInChildren<Transform>(true).Count(t => t.name == "SkyTramTurret"));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// Storing removes the ship from the world but keeps its ZDO, marked Stored, with the hold
        /// contents; placing it at another depot spawns it again in a free berth there.
        /// </summary>
        [Fact]
        public void AStoredAirshipKeepsItsHoldAndIsPlacedOnAFreeBerthOfAnyDepot()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                TramNode quay = Hands.BuildNode(TramPiece.Dock4Prefab, spot + new Vector3(60f, 0f, 0f));
                TramShip ship = Hands.BuildShip(depot);
                TramShip first = Hands.BuildShip(quay);
                ZDOID id = ship.Zdo.m_uid;
                Hands.GiveAll("Wood:5");
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Open hold");
                Hands.Stow(ship.GetComponent<Container>(), "Wood", 5);
                InventoryGui.instance.Hide();

                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Store");
                Assert.True(Hands.Shows("Stored small airship."), GUI.Dump());
                Frames.Step(1);
                // Find returns null once the ship is out of the world, while ZDOMan still holds
                // the ZDO, which is where the Stored state is read.
                Assert.Null(TramShip.Find(id));
                Assert.True(depot.DockedAt(0).IsNone());
                Assert.Equal(TramShip.Stored, ZDOMan.instance.GetZDO(id).GetInt(TramShip.KeyState, 0));
                Assert.True(Hands.Shows("No airship on the pad."));

                Hands.Use(quay);
                Hands.Pick("Ship");
                Hands.ClickPlace(id);
                Assert.True(Hands.Shows("Placed small airship in berth 2."), GUI.Dump());
                TramShip placed = TramShip.Find(id);
                Assert.NotNull(placed);
                // The ship goes to berth index 1, shown as berth 2, because the quay's first berth
                // holds the ship built there.
                Assert.Equal(id, quay.DockedAt(1));
                Assert.Equal(first.Zdo.m_uid, quay.DockedAt(0));
                Assert.Equal(TramShip.Docked, placed.Zdo.GetInt(TramShip.KeyState, 0));
                Assert.True(Vector3.Distance(placed.transform.position, first.transform.position) > 4f);
                // More than 4 m from the first ship and within 25 m of the quay puts it on a berth
                // of its own at this dock.
                Assert.True(Vector3.Distance(placed.transform.position, quay.transform.position) < 25f);
                // The five wood stowed before storing are back in the hold.
                Assert.Equal(5, Hands.Count(placed.GetComponent<Container>(), "Wood"));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// Storing is refused while a player is seated or while the ship is flying, and placing a
        /// stored ship is refused where no berth is free; each refusal leaves the ship's state
        /// unchanged.
        /// </summary>
        [Fact]
        public void StoringWaitsForRidersAndLandingAndPlacingWaitsForAFreeBerth()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Hands.GiveAll("SurtlingCore:1");
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Take a seat");
                Assert.True(ship.Interact(World.LocalPlayer, false, false));
                Frames.Step(1);
                Hands.Pick("Ship");
                Hands.Click("Store");
                Assert.True(Hands.Shows("Someone is aboard. They need to stand up first."), GUI.Dump());
                Assert.Equal(TramShip.Docked, zdo.GetInt(TramShip.KeyState, 0));
                // Standing the player up clears the rider so the send below can go ahead.
                World.LocalPlayer.AttachStop();

                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Send");
                Hands.Click("Store");
                Assert.True(Hands.Shows("The airship is flying. It has to be docked before it can be stored."), GUI.Dump());
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                Hands.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);

                // The far depot's one berth is taken now; a second ship stored at home waits for room.
                TramShip second = Hands.BuildShip(depot);
                // The first ship left home on its trip, so berth 0 there is free again; this ship
                // cannot be placed at the full far depot but can be placed back at home.
                ZDOID id = second.Zdo.m_uid;
                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Store");
                Hands.Use(far);
                Hands.Pick("Ship");
                Hands.ClickPlace(id);
                Assert.True(Hands.Shows("Every berth at this depot is full."), GUI.Dump());
                Assert.Equal(TramShip.Stored, ZDOMan.instance.GetZDO(id).GetInt(TramShip.KeyState, 0));

                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.ClickPlace(id);
                Assert.Equal(id, depot.DockedAt(0));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>
        /// The hold opens from the panel, and a seated player is attached to a TramSeat inside the
        /// ship, has forward input swallowed, rides along exactly and leaves by jumping.
        /// </summary>
        [Fact]
        public void TheHoldOpensAndASeatedPlayerRidesWithTheShipWhileTheirWalkIsHeld()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Hands.Line(spot, out pylon, out far);
                TramShip ship = Hands.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Player player = World.LocalPlayer;
                Hands.GiveAll("SurtlingCore:1");
                Hands.Use(depot);
                Hands.Pick("Ship");
                // Looked at on the next frame: the screen closes again once the player, at the
                // terminal, is more than 5 m from the hull.
                Assert.True(GUI.ClickText("Open hold"));
                Frames.Step(1);
                Assert.False(TramNodePanel.IsOpen);
                Assert.True(InventoryGui.IsVisible());
                Assert.Same(ship.GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());
                InventoryGui.instance.Hide();

                Hands.Use(depot);
                Hands.Pick("Ship");
                Hands.Click("Take a seat");
                Assert.False(TramNodePanel.IsOpen);
                Assert.True(player.IsAttached());
                Transform seat = player.GetAttachPoint();
                Assert.NotNull(seat.GetComponent<TramSeat>());
                Assert.Same(ship, seat.GetComponentInParent<TramShip>());

                // Forward is held for five frames; reading it back as false shows the press is
                // taken while seated, and the player stays attached.
                ZInput.SetButton("Forward", true);
                Frames.Step(5);
                Assert.False(ZInput.GetButton("Forward"));
                Assert.True(player.IsAttached());
                ZInput.SetButton("Forward", false);

                // Using the airship opens its depot's panel: the rider sends it off with them aboard.
                Assert.True(ship.Interact(player, false, false));
                Frames.Step(1);
                Hands.Pick("Ship");
                Hands.Click("Send");
                // gap keeps the largest player-to-seat distance seen during the flight; under 1 cm
                // means the rider moves with the seat every frame.
                float gap = 0f;
                Hands.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked,
                    () => gap = Mathf.Max(gap, Vector3.Distance(player.transform.position, seat.position)));
                Assert.True(gap < 0.01f, "the rider fell behind the seat by " + gap + " m");
                Assert.True(player.IsAttached());
                // Being within 6 m of the far depot shows the player arrived with the ship.
                Assert.True(Vector3.Distance(player.transform.position, far.transform.position) < 6f);
                Assert.False(TramNodePanel.IsOpen);

                // Jumping is the way off: two frames after pressing it the player is no longer
                // attached.
                ZInput.SetButton("Jump", true);
                Frames.Step(2);
                Assert.False(player.IsAttached());
            }
            finally
            {
                // Buttons set through ZInput stay pressed until cleared, so they are released here
                // even when an assertion failed.
                ZInput.SetButton("Forward", false);
                ZInput.SetButton("Jump", false);
                Hands.Leave();
            }
        }

        /// <summary>
        /// Names are cut and stripped of angle brackets, and the result appears the same on the
        /// hover text, the panel and the hall board.
        /// </summary>
        [Fact]
        public void ARenamedDepotAndShipKeepTwentyFourPlainCharactersShownOnHoverPanelAndBoard()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                TramShip ship = Hands.BuildShip(depot);
                Hands.Use(depot);
                // The expected name matches cutting the input to 24 characters first, giving
                // "<Sky> Harbour of the Nor", and then dropping the angle brackets, which leaves
                // 22 characters.
                Hands.Type("<Sky> Harbour of the Northern Ridge");
                Hands.Click("Rename");
                Frames.Step(1);
                Assert.Equal("Sky Harbour of the Nor", depot.DisplayName);
                Assert.True(Hands.Shows("Sky Harbour of the Nor   Depot"), GUI.Dump());

                // The same field names the docked airship from its tab.
                Hands.Pick("Ship");
                Hands.Type("Kestrel");
                Hands.Click("Rename ship");
                Assert.Equal("Kestrel", ship.DisplayName);

                Hands.Click("Close");
                // The hover name shows the same cut name. The board read below may be null before
                // it is drawn, so it falls back to an empty string for the Contains check.
                Assert.Equal("Sky Harbour of the Nor", depot.GetHoverName());
                // The hall redraws the board once a minute of game time.
                Hands.RunUntil(() => (HallMonitor.Board(DvergrSkyTramPlugin.BoardTab) ?? string.Empty)
                    .Contains("Kestrel   docked at Sky Harbour of the Nor"));
            }
            finally
            {
                Hands.Leave();
            }
        }

        /// <summary>The cable anchors on a baked route, "flag,x,y,z;..." with flag 1 on a cable.</summary>
        private static Vector3[] CableStops(string route)
        {
            // An empty route splits into one empty point with no numbers and no flag match, so it
            // yields no stops.
            List<Vector3> stops = new List<Vector3>();
            foreach (string point in route.Split(';'))
            {
                // Skip(1) drops the flag field, and the numbers are parsed with the invariant
                // culture so '.' is the decimal mark; this happens for every point, before its
                // flag is checked.
                float[] f = point.Split(',').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                // Only points flagged 1 are kept, in route order, so the result lists the cable
                // anchors in travel order.
                if (point.StartsWith("1,"))
                {
                    stops.Add(new Vector3(f[0], f[1], f[2]));
                }
            }
            return stops.ToArray();
        }
    }
}
