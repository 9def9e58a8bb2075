/*
 * Checks the build pieces end to end through the real placement path. It covers what each tram
 * piece costs and leaves behind, how the nine machines get onto the Hammer and are found by
 * TramNetwork.FindMachines, the geyser rule for the geothermal generator, and the placement guide
 * that strings a cable to a pylon. It ends with the timed sweep that removes depot ZDOs nothing
 * stands for. Helpers at the end read the Hammer's PieceTable and the placement ghost, give the
 * items a cost setting asks for, and place pieces free with the no-cost cheat. Each test that
 * enters place mode leaves it in a finally so the next one starts without a selected piece.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    [Collection("game")]
    public class PieceTests
    {
        [Fact]
        public void EachTramPieceChargesItsConfigCostAndLeavesALiveNode()
        {
            Vector3 spot = Game.Spot();
            Player player = World.LocalPlayer;
            Inventory inventory = player.GetInventory();

            // Without the materials the Hammer refuses the depot.
            Assert.Null(World.Place(TramPiece.DepotPrefab, spot, Quaternion.identity));
            Assert.Contains("Missing requirements", World.LastPlaceProblem);

            // prefab, cost setting, place, is a station, berths
            var pieces = new (string Prefab, ConfigEntry<string> Cost, Vector3 At, bool Depot, int Berths)[]
            {
                (TramPiece.DepotPrefab, DvergrSkyTramPlugin.DepotCost, spot, true, 1),
                (TramPiece.Dock4Prefab, DvergrSkyTramPlugin.Dock4Cost, spot + new Vector3(40f, 0f, 0f), true, 4),
                (TramPiece.PowerPrefab, DvergrSkyTramPlugin.PowerCost, spot + new Vector3(0f, 0f, 60f), true, 4),
                (TramPiece.PylonPrefab, DvergrSkyTramPlugin.PylonCost, spot + new Vector3(0f, 0f, -30f), false, 1),
                (TramPiece.RelayPrefab, DvergrSkyTramPlugin.RelayCost, spot + new Vector3(-30f, 0f, 0f), false, 1),
            };
            try
            {
                foreach (var p in pieces)
                {
                    Dictionary<string, int> cost = GiveCost(p.Cost);
                    // The counts are taken after GiveCost, so the check below demands that exactly
                    // the cost was taken: for example, a cost of A:3 given on top of 2 already
                    // held makes held 5, and 2 must remain after placing.
                    Dictionary<string, int> held = cost.Keys.ToDictionary(k => k, k => Count(inventory, k));

                    GameObject placed = World.Place(p.Prefab, p.At, Quaternion.identity);

                    Assert.True(placed != null, p.Prefab + ": " + World.LastPlaceProblem);
                    foreach (KeyValuePair<string, int> c in cost)
                    {
                        Assert.Equal(held[c.Key] - c.Value, Count(inventory, c.Key));
                    }
                    // Two frames are stepped before the node is read, since the checks below
                    // expect it to be live by then.
                    Frames.Step(2);
                    TramNode node = placed.GetComponent<TramNode>();
                    Assert.True(node != null && node.IsLive, p.Prefab + " is no live node");
                    // The ZDO's creator field must hold the local player's ID.
                    Assert.Equal(World.LocalPlayerID, node.Zdo.GetLong(ZDOVars.s_creator));
                    Assert.Equal(p.Depot, node.IsDepot);
                    Assert.Equal(p.Berths, node.BerthCount);
                    // BerthCountOf reads the count from the ZDO alone, and it must agree with the
                    // live node's own count.
                    Assert.Equal(p.Berths, TramNode.BerthCountOf(node.Zdo));
                }
            }
            finally
            {
                // ExitPlaceMode runs in the finally so that a failed assert cannot leave the
                // Hammer's place mode active for later tests.
                player.ExitPlaceMode();
                Frames.Step(1);
            }
        }

        [Fact]
        public void TheNineMachinesAreOnTheHammerAndThePowerGridKnowsEachPlacedOne()
        {
            Vector3 spot = Game.Spot();
            var machines = new (string Prefab, ConfigEntry<string> Cost, string Label)[]
            {
                (TramPlant.HearthPrefab, DvergrSkyTramPlugin.HearthCost, "Hearth boiler"),
                (TramPlant.FurnacePrefab, DvergrSkyTramPlugin.FurnaceCost, "Core furnace"),
                (TramPlant.SpindlePrefab, DvergrSkyTramPlugin.SpindleCost, "Wind spindle"),
                (TramPlant.DynamoPrefab, DvergrSkyTramPlugin.DynamoCost, "Eitr dynamo"),
                (TramPlant.TurbinePrefab, DvergrSkyTramPlugin.TurbineCost, "Water turbine"),
                (TramPlant.CellPrefab, DvergrSkyTramPlugin.CellCost, "Capacitor bank"),
                (TramPlant.CoalPrefab, DvergrSkyTramPlugin.CoalCost, "Coal generator"),
                (TramPlant.TarPrefab, DvergrSkyTramPlugin.TarCost, "Tar generator"),
                (TramPlant.GeothermalPrefab, DvergrSkyTramPlugin.VentCost, "Geothermal"),
            };
            // Only the prefab names on the Hammer's build table are compared here.
            string[] hammer = HammerTable().m_pieces.Select(p => p.name).ToArray();
            foreach (var m in machines)
            {
                Assert.Contains(m.Prefab, hammer);
            }

            GameObject depot = PlaceFree(TramPiece.DepotPrefab, spot);
            // The geothermal generator's geyser, there before the builder comes (the vents are
            // looked up once a second).
            World.Spawn("fire_hole", spot + new Vector3(20f, 0f, 10f), Quaternion.identity);
            Frames.Step(61);
            try
            {
                for (int i = 0; i < machines.Length; i++)
                {
                    // The machines go in a row 5 m apart on x: i = 0 lands at x = -20 and i = 8,
                    // the geothermal generator, at x = +20, z = 10, exactly where the fire_hole
                    // was spawned.
                    Vector3 at = spot + new Vector3(-20f + 5f * i, 0f, 10f);
                    GiveCost(machines[i].Cost);
                    GameObject placed = World.Place(machines[i].Prefab, at, Quaternion.identity);
                    Assert.True(placed != null, machines[i].Prefab + ": " + World.LastPlaceProblem);
                }
            }
            finally
            {
                World.LocalPlayer.ExitPlaceMode();
            }
            Frames.Step(2);

            // Comparing sorted labels asks that all nine machines are found, with none missing and
            // no extras, in any order.
            List<TramNetwork.Candidate> reach = TramNetwork.FindMachines(depot.GetComponent<TramNode>(), null);
            Assert.Equal(machines.Select(m => m.Label).OrderBy(s => s), reach.Select(c => c.Label).OrderBy(s => s));
        }

        [Fact]
        public void AGeothermalGeneratorOnlyStandsOnAFreeGeyser()
        {
            Vector3 spot = Game.Spot();
            Player player = World.LocalPlayer;
            Piece vent = HammerPiece(TramPlant.GeothermalPrefab);
            // The no-cost cheat takes materials out of the picture, so only the placement rule can
            // refuse the generator.
            player.SetNoCostCheat(true);
            try
            {
                // Away from any geyser: the ghost is marked and the click refused with the reason.
                Assert.True(player.SetSelectedPiece(vent));
                player.SetPlacementAim(spot, Quaternion.identity);
                Frames.Step(1);
                // The ghost is read through reflection (see Ghost), and its Piece must show the
                // invalid-placement highlight.
                Assert.True(Ghost(player).GetComponent<Piece>().IsInvalidPlacementHighlighted());
                Assert.Null(World.Place(TramPlant.GeothermalPrefab, spot, Quaternion.identity));
                Assert.Equal("Stand it on a swamp geyser.", player.LastMessage());

                // On a free geyser the ghost is clear and the generator is built.
                World.Spawn("fire_hole", spot + new Vector3(1f, 0f, 0f), Quaternion.identity);
                Frames.Step(61); // the vents are looked up once a second
                Assert.False(Ghost(player).GetComponent<Piece>().IsInvalidPlacementHighlighted());
                Assert.NotNull(World.Place(TramPlant.GeothermalPrefab, spot, Quaternion.identity));

                // A second one on the same geyser is refused, and its ghost marked.
                Frames.Step(61);
                Assert.True(Ghost(player).GetComponent<Piece>().IsInvalidPlacementHighlighted());
                // A spot 2 m further along must still be refused, because the generator just built
                // already claims that geyser.
                Assert.Null(World.Place(TramPlant.GeothermalPrefab, spot + new Vector3(2f, 0f, 0f), Quaternion.identity));
                Assert.Equal("That geyser already has a generator.", player.LastMessage());
            }
            finally
            {
                player.SetNoCostCheat(false);
                player.ExitPlaceMode();
                Frames.Step(1);
            }
        }

        [Fact]
        public void HoldingAPylonInReachShowsTheGuideAndPlacingItStringsTheCable()
        {
            Vector3 spot = Game.Spot();
            Player player = World.LocalPlayer;
            TramNode depot = PlaceFree(TramPiece.DepotPrefab, spot).GetComponent<TramNode>();
            Vector3 at = spot + new Vector3(0f, 0f, -30f);
            player.SetNoCostCheat(true);
            try
            {
                Assert.True(player.SetSelectedPiece(HammerPiece(TramPiece.PylonPrefab)));
                player.SetPlacementAim(at, Quaternion.identity);
                // Two frames let the guide be drawn for a pylon held 30 m from the depot.
                Frames.Step(2);
                Assert.NotNull(GUI.FindText("CABLE PYLON IN RANGE"));
                Assert.NotNull(GUI.FindText("Place it and the cable strings to"));

                TramNode pylon = World.Place(TramPiece.PylonPrefab, at, Quaternion.identity).GetComponent<TramNode>();
                // Three frames pass before the edges are read, and the cable must show from both
                // ends.
                Frames.Step(3);
                Assert.True(pylon.HasEdgeTo(depot.Id));
                Assert.True(depot.HasEdgeTo(pylon.Id));
            }
            finally
            {
                player.SetNoCostCheat(false);
                player.ExitPlaceMode();
                Frames.Step(1);
            }
        }

        [Fact]
        public void TheGuideTellsABlockedOrTooFarTowerAndStringsNoCableThere()
        {
            Vector3 spot = Game.Spot();
            Player player = World.LocalPlayer;
            TramNode depot = PlaceFree(TramPiece.DepotPrefab, spot).GetComponent<TramNode>();
            player.SetNoCostCheat(true);
            try
            {
                Assert.True(player.SetSelectedPiece(HammerPiece(TramPiece.PylonPrefab)));

                // A ballista raised on the line between the depot's spindle and the pylon's wheels.
                World.Spawn("piece_turret", spot + new Vector3(0f, 1.5f, -2.5f), Quaternion.identity);
                player.SetPlacementAim(spot + new Vector3(0f, 0f, -20f), Quaternion.identity);
                Frames.Step(2);
                Assert.NotNull(GUI.FindText("IN RANGE BUT BLOCKED"));

                // Beyond the 120 m span: the nearest tower and how much closer to go.
                Vector3 far = spot + new Vector3(0f, 0f, -160f);
                player.SetPlacementAim(far, Quaternion.identity);
                Frames.Step(2);
                Assert.NotNull(GUI.FindText("CABLE PYLON OUT OF RANGE"));
                Assert.NotNull(GUI.FindText("closer"));

                TramNode pylon = World.Place(TramPiece.PylonPrefab, far, Quaternion.identity).GetComponent<TramNode>();
                Frames.Step(3);
                // A pylon placed out of range must get no edge at all, and the depot must not list
                // it.
                Assert.Equal(0, pylon.EdgeCount);
                Assert.False(depot.HasEdgeTo(pylon.Id));
            }
            finally
            {
                player.SetNoCostCheat(false);
                player.ExitPlaceMode();
                Frames.Step(1);
            }
        }

        [Fact]
        public void TheOrphanSweepRemovesAStrayDepotZdoAndKeepsPlacedOnes()
        {
            Vector3 spot = Game.Spot();
            TramNode placed = PlaceFree(TramPiece.DepotPrefab, spot).GetComponent<TramNode>();
            // Stray ZDOs are made directly with the depot's stable prefab hash, so the sweep takes
            // them for depots even though no object stands for any of them.
            int depotHash = TramPiece.DepotPrefab.GetStableHashCode();
            // Forty depot ZDOs nothing in the world stands for, and a loaded depot nobody built.
            ZDO[] strays = Enumerable.Range(0, 40).Select(i => ZDOMan.instance.CreateNewZDO(spot + new Vector3(10f, 0f, i), depotHash)).ToArray();
            // A depot spawned outside of building has a ZDO and an object but no builder, and the
            // sweep must remove both.
            GameObject preview = World.Spawn(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 15f), Quaternion.identity);
            ZDOID previewId = preview.GetComponent<ZNetView>().GetZDO().m_uid;
            // The sweep below reaches 500 m.
            float range = DvergrSkyTramPlugin.OrphanCleanupRange.Value;
            // At 520 m this ZDO lies just past the 500 m sweep range and must survive.
            ZDO far = ZDOMan.instance.CreateNewZDO(spot + new Vector3(520f, 0f, 0f), depotHash);
            // Placed depots whose objects are gone: one beside the player, where its zone is
            // loaded, and one in range but 300 m off, in a zone that is not.
            GameObject lost = PlaceFree(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 30f));
            GameObject away = PlaceFree(TramPiece.DepotPrefab, spot + new Vector3(300f, 0f, 0f));
            ZDOID lostId = lost.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID awayId = away.GetComponent<ZNetView>().GetZDO().m_uid;
            // Destroying only the objects leaves their ZDOs behind: lost lies in a loaded zone and
            // must be swept, away in an unloaded one and must be kept.
            Object.Destroy(lost);
            Object.Destroy(away);
            Frames.Step(1);

            // One frame longer than the sweep interval, so the next pass is due.
            float frame = Frames.FrameSeconds;
            // One frame longer than the sweep interval, but never shorter than 11 s: an interval
            // of 30 s gives a 31 s frame, and an interval of 5 s gives 11 s.
            Frames.FrameSeconds = Mathf.Max(10f, DvergrSkyTramPlugin.OrphanCleanupSeconds.Value) + 1f;
            DvergrSkyTramPlugin.OrphanCleanupRange.Value = 500f;
            try
            {
                Frames.Step(1);
            }
            finally
            {
                // The frame length and range are restored in a finally so a failing step cannot
                // skew later tests.
                Frames.FrameSeconds = frame;
                DvergrSkyTramPlugin.OrphanCleanupRange.Value = range;
            }
            // One more ordinary frame is stepped before the results below are read.
            Frames.Step(1);

            Assert.All(strays, stray => Assert.Null(ZDOMan.instance.GetZDO(stray.m_uid)));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("removing orphaned " + TramPiece.DepotPrefab + " ZDO " + strays[0].m_uid));
            // The spawned depot is checked with Unity's == null, which is true once its object has
            // been destroyed.
            Assert.True(preview == null);
            Assert.Null(ZDOMan.instance.GetZDO(previewId));
            Assert.True(placed != null && placed.IsLive);
            Assert.NotNull(ZDOMan.instance.GetZDO(placed.Id));
            Assert.NotNull(ZDOMan.instance.GetZDO(far.m_uid));
            Assert.Null(ZDOMan.instance.GetZDO(lostId));
            Assert.NotNull(ZDOMan.instance.GetZDO(awayId));
        }

        // ---- helpers ----------------------------------------------------------

        private static PieceTable HammerTable()
        {
            // The Hammer's build pieces live on its shared item data, so the table is read from
            // the item prefab in ObjectDB.
            return ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        }

        private static Piece HammerPiece(string prefab)
        {
            // First throws when the prefab is not on the Hammer, which fails the test at once.
            return HammerTable().m_pieces.First(p => p.name == prefab).GetComponent<Piece>();
        }

        private static GameObject Ghost(Player player)
        {
            // m_placementGhost is a non-public field of Player, so it is read by reflection; it is
            // null when no piece is selected.
            return (GameObject)typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
        }

        // Gives the local player what a cost setting asks for; returns item prefab -> amount.
        private static Dictionary<string, int> GiveCost(ConfigEntry<string> cost)
        {
            Dictionary<string, int> items = new Dictionary<string, int>();
            // The setting is a comma-separated list of item:count pairs; the same item named twice
            // is summed, so "A:2, A:3" gives A = 5, and an entry without a colon throws on
            // pair[1].
            foreach (string entry in cost.Value.Split(','))
            {
                string[] pair = entry.Trim().Split(':');
                string item = pair[0];
                items[item] = (items.TryGetValue(item, out int n) ? n : 0) + int.Parse(pair[1]);
            }
            foreach (KeyValuePair<string, int> i in items)
            {
                // Every item must be given in full, or the test fails naming the item.
                Assert.True(World.Give(i.Key, i.Value), "could not give " + i.Key);
            }
            return items;
        }

        private static int Count(Inventory inventory, string itemPrefab)
        {
            // CountItems counts by the item's shared name, so the prefab name is first turned into
            // that name through ObjectDB.
            string name = ObjectDB.instance.GetItemPrefab(itemPrefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            return inventory.CountItems(name);
        }

        // Places a piece with the no-cost cheat, for tests that are not about its cost, and puts
        // the Hammer away.
        private static GameObject PlaceFree(string prefab, Vector3 at)
        {
            Player player = World.LocalPlayer;
            // The cheat is turned off and place mode left in the finally even when the assert
            // fails, then two frames let the piece settle.
            player.SetNoCostCheat(true);
            try
            {
                GameObject placed = World.Place(prefab, at, Quaternion.identity);
                Assert.True(placed != null, prefab + ": " + World.LastPlaceProblem);
                return placed;
            }
            finally
            {
                player.SetNoCostCheat(false);
                player.ExitPlaceMode();
                Frames.Step(2);
            }
        }
    }
}
