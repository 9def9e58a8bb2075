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
    [Collection("game")]
    public class AirshipTests
    {
        [Fact]
        public void BuildingAnAirshipQuotesItsCostTellsTheShortfallAndPaysFromPocketsThenTheChest()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                Container chest = depot.GetComponent<Container>();
                foreach (string item in new[] { "FineWood", "Iron", "TrollHide", "SurtlingCore" })
                {
                    Terminal.Empty(item);
                }
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Pick("Small airship", true);
                Assert.True(Terminal.Shows("Cost: Fine wood 0/30, Iron 0/20, Troll hide 0/10, Surtling core 0/5"), GUI.Dump());

                Terminal.GiveAll("FineWood:20,Iron:20,TrollHide:10,SurtlingCore:5");
                Terminal.Click("Build");
                Assert.True(depot.ParkedId().IsNone());
                Assert.True(Terminal.Shows("Fine wood: 20 in pockets, need 30."), GUI.Dump());
                Assert.Equal(20, Terminal.Pockets("FineWood"));

                // The depot's own store makes up what the pockets lack.
                Terminal.GiveAll("FineWood:15");
                Terminal.Stow(chest, "FineWood", 15);
                Frames.Step(1);
                Assert.True(Terminal.Shows("Fine wood 35/30"));
                Terminal.Click("Build");
                TramShip ship = TramShip.Find(depot.ParkedId());
                Assert.NotNull(ship);
                Assert.True(Terminal.Shows("The small airship is built. It is in berth 1."));
                Assert.Equal(depot.Id, ship.Zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(ship.Zdo.m_uid, depot.DockedAt(0));
                Vector3 off = ship.transform.position - depot.transform.position;
                Assert.True(new Vector2(off.x, off.z).magnitude < 4f, "the hull is not on the pad: " + off);
                Assert.Equal(0, Terminal.Pockets("FineWood"));
                Assert.Equal(5, Terminal.Count(chest, "FineWood"));
                Assert.Equal(0, Terminal.Pockets("Iron") + Terminal.Pockets("TrollHide") + Terminal.Pockets("SurtlingCore"));

                // One berth, and it is taken: nothing more is built or paid.
                Terminal.GiveAll(Terminal.ShipCost);
                Terminal.Click("Build");
                Assert.True(Terminal.Shows("Every berth at this depot is full."));
                Assert.Equal(30, Terminal.Pockets("FineWood"));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void ASentAirshipFliesAlongTheCablesPaysItsFareDocksUnloadsAndCanBeCalledBack()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Terminal.Empty("SurtlingCore");
                Terminal.GiveAll("SurtlingCore:2,Wood:5");
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Open hold");
                Terminal.Stow(ship.GetComponent<Container>(), "Wood", 5);
                InventoryGui.instance.Hide();

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Assert.True(Terminal.Shows("Tram Depot   201 m   1 core(s)"), GUI.Dump());
                Terminal.Click("Send");
                Assert.True(Terminal.Shows("The airship is away to Tram Depot (201 m, 1 core)."), GUI.Dump());
                Assert.Equal(1, Terminal.Pockets("SurtlingCore"));
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                Vector3[] anchors = CableStops(zdo.GetString(TramShip.KeyRoute, string.Empty));
                Assert.Equal(3, anchors.Length);
                Assert.True(Vector3.Distance(depot.Anchor, anchors[0]) < 0.01f);
                Assert.True(Vector3.Distance(pylon.Anchor, anchors[1]) < 0.01f);
                Assert.True(Vector3.Distance(far.Anchor, anchors[2]) < 0.01f);

                // Up to the pylon's cable, nine metres up, and down onto the far pad.
                float top = 0f;
                Terminal.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked,
                    () => top = Mathf.Max(top, ship.transform.position.y));
                Assert.True(top > 8f, "the ship stayed low: " + top);
                Assert.Equal(far.Id, zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(zdo.m_uid, far.DockedAt(0));
                Assert.True(depot.DockedAt(0).IsNone());
                Vector3 off = ship.transform.position - far.transform.position;
                Assert.True(new Vector2(off.x, off.z).magnitude < 4f, "the hull is not on the far pad: " + off);
                Assert.Equal(5, Terminal.Count(far.GetComponent<Container>(), "Wood"));
                Assert.Equal(0, Terminal.Count(ship.GetComponent<Container>(), "Wood"));
                Assert.Contains("The airship has arrived at Tram Depot. 5 items are in the dock store.", World.LocalPlayer.m_messages);

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Call nearest airship");
                Assert.True(Terminal.Shows("The airship is coming (201 m, 1 core)."), GUI.Dump());
                Assert.Equal(0, Terminal.Pockets("SurtlingCore"));
                Terminal.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);
                Assert.Equal(depot.Id, zdo.GetZDOID(TramShip.KeyHome));
                Assert.Equal(zdo.m_uid, depot.DockedAt(0));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void TheFareComesFromTheCellBeforeCoresAndASendNothingPaysForIsRefused()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                GameObject hearth = Terminal.Place("ELVOTIA_SkyTramHearth", spot + new Vector3(-8f, 0f, 8f));
                Terminal.Empty("SurtlingCore");
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                Assert.True(Terminal.Shows("Need 1 Surtling core for that trip. The hold has 0 and your pockets have 0."), GUI.Dump());
                Assert.Equal(TramShip.Docked, zdo.GetInt(TramShip.KeyState, 0));
                Assert.Equal(string.Empty, zdo.GetString(TramShip.KeyRoute, string.Empty));
                Assert.True(far.DockedAt(0).IsNone());

                // A hearth wired to the depot and fed coal charges the docked ship's cell.
                Terminal.Pick("Machines");
                Terminal.Click("Wire");
                Terminal.Click("Close");
                Terminal.GiveAll("Coal:2");
                Terminal.Stow(hearth.GetComponent<Container>(), "Coal", 2);
                Terminal.RunUntil(() => zdo.GetFloat(TramPower.KeyCell, 0f) >= 0.3f);
                float cell = zdo.GetFloat(TramPower.KeyCell, 0f);

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                Assert.True(Terminal.Shows("The airship is away to Tram Depot (201 m, 0.2 charge)."), GUI.Dump());
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                Assert.Equal(cell - 0.201f, zdo.GetFloat(TramPower.KeyCell, 0f), 2);
                Assert.Equal(0, Terminal.Pockets("SurtlingCore"));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void ARefusedSendLeavesTheAirshipOnItsOwnBerth()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode home = Terminal.Node(TramPiece.Dock4Prefab, spot);
                TramNode other = Terminal.Node(TramPiece.Dock4Prefab, spot + new Vector3(60f, 0f, 0f));
                Hands.Link(home, other);
                ZDO zdo = Terminal.BuildShip(home).Zdo;
                Terminal.BuildShip(home);
                Terminal.BuildShip(other);
                TramShip beside = TramShip.Find(home.DockedAt(1));
                Terminal.Empty("SurtlingCore");
                Terminal.Use(home);
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                Assert.True(Terminal.Shows("Need 1 Surtling core for that trip."), GUI.Dump());
                Frames.Step(2);
                Assert.Equal(0, zdo.GetInt(TramShip.KeyBerth, -1));
                Assert.True(Vector3.Distance(TramShip.Find(zdo.m_uid).transform.position, beside.transform.position) > 3f);
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void AnAirshipWhoseDepotIsTakenDownIsBoundToTheDepotBuiltInItsPlace()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                depot.GetComponent<WearNTear>().Remove();
                Frames.Step(1);
                TramNode rebuilt = Terminal.Node(TramPiece.DepotPrefab, spot);
                Hands.Link(rebuilt, pylon);
                int lines = ManualLogSource.Lines.Count;
                Assert.True(ship.Interact(World.LocalPlayer, false, false));
                Frames.Step(1);
                Assert.Contains(ManualLogSource.Lines.Skip(lines), l => l.Contains("airship home was missing, bound it to Tram Depot."));
                Terminal.Pick("Ship");
                Assert.True(Terminal.Shows(ship.DisplayName + " is docked."), GUI.Dump());

                Terminal.GiveAll("SurtlingCore:1");
                Terminal.Click("Send");
                Terminal.RunUntil(() => ship.Zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);
                Assert.Equal(far.Id, ship.Zdo.GetZDOID(TramShip.KeyHome));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void UpgradesBoughtAtTheDepotGrowTheHoldSpeedUpTheShipMountAGunAndGrowTheDockStore()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                foreach (string item in new[] { "FineWood", "Iron", "SurtlingCore" })
                {
                    Terminal.Empty(item);
                }
                // Storage, speed, deck gun and dock store, each at its first tier.
                Terminal.GiveAll("FineWood:20,Iron:8" + ",SurtlingCore:4,Iron:8" + ",Iron:20,FineWood:16,SurtlingCore:4" + ",FineWood:16,Iron:8");
                Terminal.Use(depot);
                Terminal.Pick("Upgrades");
                Terminal.Click("Buy Storage");
                Terminal.Click("Buy Speed");
                Terminal.Click("Buy Turrets");
                Terminal.Click("Buy dock store");
                Frames.Step(1);
                Assert.True(Terminal.Shows("Storage 1/3   Hold 6 by 3"), GUI.Dump());
                Assert.True(Terminal.Shows("Speed 1/3   10 m/s"));
                Assert.True(Terminal.Shows("Turrets 1/1   1 deck gun"));
                Assert.True(Terminal.Shows("DOCK STORE   tier 1   6 by 3"));
                Assert.Equal(0, Terminal.Pockets("FineWood") + Terminal.Pockets("Iron") + Terminal.Pockets("SurtlingCore"));

                Inventory hold = ship.GetComponent<Container>().GetInventory();
                Assert.Equal("6x3", hold.GetWidth() + "x" + hold.GetHeight());
                Inventory store = depot.GetComponent<Container>().GetInventory();
                Assert.Equal("6x3", store.GetWidth() + "x" + store.GetHeight());
                Assert.Single(ship.GetComponentsInChildren<Transform>(true), t => t.name == "SkyTramTurret");

                // Cruising along the cable at 8 m/s x 1.25.
                Terminal.GiveAll("SurtlingCore:1");
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                Terminal.RunUntil(() => zdo.GetFloat(TramShip.KeyTravel, 0f) > 30f);
                float from = zdo.GetFloat(TramShip.KeyTravel, 0f);
                Frames.Step(6);
                float pace = (zdo.GetFloat(TramShip.KeyTravel, 0f) - from) / (6f * Frames.FrameSeconds);
                Assert.Equal(10f, pace, 1);
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void AnUpgradeThePlayerCannotPayForIsNotSoldAndALargeHullMountsMoreThanOneGun()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                Terminal.GiveAll(Terminal.ShipCost);
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Pick("Airship", true);
                Terminal.Click("Build");
                TramShip ship = TramShip.Find(depot.ParkedId());
                Assert.True(ship != null, GUI.Dump());
                ZDO zdo = ship.Zdo;
                Assert.Equal(0, zdo.GetInt(TramShip.KeyHull, -1));
                foreach (string item in new[] { "FineWood", "Iron", "SurtlingCore", "BlackMetal" })
                {
                    Terminal.Empty(item);
                }

                Terminal.Pick("Upgrades");
                Assert.True(Terminal.Shows("Next: Fine wood 0/20 Iron 0/8"), GUI.Dump());
                Terminal.Click("Buy Storage");
                Assert.Equal(0, zdo.GetInt("tram_store", 0));

                // The first two gun tiers are paid for, the third is not.
                Terminal.GiveAll("Iron:20,FineWood:16,SurtlingCore:4,Iron:30,BlackMetal:10,SurtlingCore:8");
                Terminal.Click("Buy Turrets");
                Terminal.Click("Buy Turrets");
                Assert.True(Terminal.Shows("Turrets is now tier 2. 2 deck guns."), GUI.Dump());
                Terminal.Click("Buy Turrets");
                Frames.Step(1);
                Assert.Equal(2, zdo.GetInt("tram_guns", 0));
                Assert.True(Terminal.Shows("Turrets 2/3   2 deck guns"));
                Assert.Equal(2, ship.GetComponentsInChildren<Transform>(true).Count(t => t.name == "SkyTramTurret"));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void AStoredAirshipKeepsItsHoldAndIsPlacedOnAFreeBerthOfAnyDepot()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                TramNode quay = Terminal.Node(TramPiece.Dock4Prefab, spot + new Vector3(60f, 0f, 0f));
                TramShip ship = Terminal.BuildShip(depot);
                TramShip first = Terminal.BuildShip(quay);
                ZDOID id = ship.Zdo.m_uid;
                Terminal.GiveAll("Wood:5");
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Open hold");
                Terminal.Stow(ship.GetComponent<Container>(), "Wood", 5);
                InventoryGui.instance.Hide();

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Store");
                Assert.True(Terminal.Shows("Stored small airship."), GUI.Dump());
                Frames.Step(1);
                Assert.Null(TramShip.Find(id));
                Assert.True(depot.DockedAt(0).IsNone());
                Assert.Equal(TramShip.Stored, ZDOMan.instance.GetZDO(id).GetInt(TramShip.KeyState, 0));
                Assert.True(Terminal.Shows("No airship on the pad."));

                Terminal.Use(quay);
                Terminal.Pick("Ship");
                Terminal.ClickPlace(id);
                Assert.True(Terminal.Shows("Placed small airship in berth 2."), GUI.Dump());
                TramShip placed = TramShip.Find(id);
                Assert.NotNull(placed);
                Assert.Equal(id, quay.DockedAt(1));
                Assert.Equal(first.Zdo.m_uid, quay.DockedAt(0));
                Assert.Equal(TramShip.Docked, placed.Zdo.GetInt(TramShip.KeyState, 0));
                Assert.True(Vector3.Distance(placed.transform.position, first.transform.position) > 4f);
                Assert.True(Vector3.Distance(placed.transform.position, quay.transform.position) < 25f);
                Assert.Equal(5, Terminal.Count(placed.GetComponent<Container>(), "Wood"));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void StoringWaitsForRidersAndLandingAndPlacingWaitsForAFreeBerth()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Terminal.GiveAll("SurtlingCore:1");
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Take a seat");
                Assert.True(ship.Interact(World.LocalPlayer, false, false));
                Frames.Step(1);
                Terminal.Pick("Ship");
                Terminal.Click("Store");
                Assert.True(Terminal.Shows("Someone is aboard. They need to stand up first."), GUI.Dump());
                Assert.Equal(TramShip.Docked, zdo.GetInt(TramShip.KeyState, 0));
                World.LocalPlayer.AttachStop();

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                Terminal.Click("Store");
                Assert.True(Terminal.Shows("The airship is flying. It has to be docked before it can be stored."), GUI.Dump());
                Assert.Equal(TramShip.EnRoute, zdo.GetInt(TramShip.KeyState, 0));
                Terminal.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked);

                // The far depot's one berth is taken now; a second ship stored at home waits for room.
                TramShip second = Terminal.BuildShip(depot);
                ZDOID id = second.Zdo.m_uid;
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Store");
                Terminal.Use(far);
                Terminal.Pick("Ship");
                Terminal.ClickPlace(id);
                Assert.True(Terminal.Shows("Every berth at this depot is full."), GUI.Dump());
                Assert.Equal(TramShip.Stored, ZDOMan.instance.GetZDO(id).GetInt(TramShip.KeyState, 0));

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.ClickPlace(id);
                Assert.Equal(id, depot.DockedAt(0));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void TheHoldOpensAndASeatedPlayerRidesWithTheShipWhileTheirWalkIsHeld()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                TramShip ship = Terminal.BuildShip(depot);
                ZDO zdo = ship.Zdo;
                Player player = World.LocalPlayer;
                Terminal.GiveAll("SurtlingCore:1");
                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Open hold");
                Assert.False(TramNodePanel.IsOpen);
                Assert.True(InventoryGui.IsVisible());
                Assert.Same(ship.GetComponent<Container>(), InventoryGui.instance.GetCurrentContainer());
                InventoryGui.instance.Hide();

                Terminal.Use(depot);
                Terminal.Pick("Ship");
                Terminal.Click("Take a seat");
                Assert.False(TramNodePanel.IsOpen);
                Assert.True(player.IsAttached());
                Transform seat = player.GetAttachPoint();
                Assert.NotNull(seat.GetComponent<TramSeat>());
                Assert.Same(ship, seat.GetComponentInParent<TramShip>());

                ZInput.SetButton("Forward", true);
                Frames.Step(5);
                Assert.False(ZInput.GetButton("Forward"));
                Assert.True(player.IsAttached());
                ZInput.SetButton("Forward", false);

                // Using the airship opens its depot's panel: the rider sends it off with them aboard.
                Assert.True(ship.Interact(player, false, false));
                Frames.Step(1);
                Terminal.Pick("Ship");
                Terminal.Click("Send");
                float gap = 0f;
                Terminal.RunUntil(() => zdo.GetInt(TramShip.KeyState, 0) == TramShip.Docked,
                    () => gap = Mathf.Max(gap, Vector3.Distance(player.transform.position, seat.position)));
                Assert.True(gap < 0.01f, "the rider fell behind the seat by " + gap + " m");
                Assert.True(player.IsAttached());
                Assert.True(Vector3.Distance(player.transform.position, far.transform.position) < 6f);
                Assert.False(TramNodePanel.IsOpen);

                ZInput.SetButton("Jump", true);
                Frames.Step(2);
                Assert.False(player.IsAttached());
            }
            finally
            {
                ZInput.SetButton("Forward", false);
                ZInput.SetButton("Jump", false);
                Terminal.Leave();
            }
        }

        [Fact]
        public void ARenamedDepotAndShipKeepTwentyFourPlainCharactersShownOnHoverPanelAndBoard()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                TramShip ship = Terminal.BuildShip(depot);
                Terminal.Use(depot);
                Terminal.Type("<Sky> Harbour of the Northern Ridge");
                Terminal.Click("Rename");
                Frames.Step(1);
                Assert.Equal("Sky Harbour of the Nor", depot.DisplayName);
                Assert.True(Terminal.Shows("Sky Harbour of the Nor   Depot"), GUI.Dump());

                // The same field names the docked airship from its tab.
                Terminal.Pick("Ship");
                Terminal.Type("Kestrel");
                Terminal.Click("Rename ship");
                Assert.Equal("Kestrel", ship.DisplayName);

                Terminal.Click("Close");
                Assert.Equal("Sky Harbour of the Nor", depot.GetHoverName());
                // The hall redraws the board once a minute of game time.
                Terminal.RunUntil(() => (HallMonitor.Board(DvergrSkyTramPlugin.BoardTab) ?? string.Empty)
                    .Contains("Kestrel   docked at Sky Harbour of the Nor"));
            }
            finally
            {
                Terminal.Leave();
            }
        }

        /// <summary>The cable anchors on a baked route, "flag,x,y,z;..." with flag 1 on a cable.</summary>
        private static Vector3[] CableStops(string route)
        {
            List<Vector3> stops = new List<Vector3>();
            foreach (string point in route.Split(';'))
            {
                float[] f = point.Split(',').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (point.StartsWith("1,"))
                {
                    stops.Add(new Vector3(f[0], f[1], f[2]));
                }
            }
            return stops.ToArray();
        }
    }
}
