/*
 * Drives the sky-tram mod through a running game the way a player would: building quays and
 * depots, buying rigs at a terminal, sending them along a line, riding the Base Power elevator,
 * checking an airship's lanterns and nudging a capacitor bank's antenna. Each test builds its
 * pieces around Game.Spot() and advances time with Frames.Step, often after shortening
 * Frames.FrameSeconds so long trips fit in a few hundred frames. Anything a test changes that
 * outlives it (frame length, global keys, biome areas, plugin config, the node panel) is put back
 * in a finally block. The private helpers at the end hold the player-level steps the tests share.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// Tests in the "game" collection share one running world, and xUnit runs a collection's tests
    /// one at a time, so no two tests move the same player or clock at once.
    /// </summary>
    [Collection("game")]
    public class RigTests
    {
        // ---- heavy rigs ---------------------------------------------------------------

        [Fact]
        public void AHeavyRigFliesItsDeckPiecesToTheNextQuayAndBackForAWoodFare()
        {
            Vector3 spot = Game.Spot();
            TramNode home = Hands.BuildNode(TramPiece.Dock4Prefab, spot + new Vector3(0f, 0f, 5f));
            // The quays stand 60 m apart on x, so later checks against spot.x + 50 and spot.x + 10
            // tell which end of the line the chest is at.
            TramNode next = Hands.BuildNode(TramPiece.Dock4Prefab, spot + new Vector3(60f, 0f, 5f));
            Hands.Link(home, next);
            // Saved before anything changes it and restored in finally, since other tests step at
            // the default frame length.
            float frame = Frames.FrameSeconds;
            try
            {
                TramShip rig = BuildRig(home, "Sylvan Skiff");
                // A second rig waits in the next quay's first berth, where the first rig docks beside it.
                TramShip other = BuildRig(next, "Sylvan Skiff");
                Assert.Equal("Sylvan Skiff", rig.DisplayName);
                Assert.Equal(0, Hands.Pockets("Wood"));

                // A chest built beside the rig rides with it.
                World.Give("Wood", 10);
                Vector3 beside = rig.transform.position + new Vector3(3f, 0f, 0f);
                GameObject chest = World.Place("piece_chest_wood", beside, Quaternion.identity);
                Assert.True(chest != null, World.LastPlaceProblem);
                World.LocalPlayer.ExitPlaceMode();
                // The chest's position in the rig's own frame; while riding it must stay within
                // 0.05 m of this, so it moves with the deck rather than being left or dragged.
                Vector3 offset = rig.transform.InverseTransformPoint(chest.transform.position);

                // Exactly the one-wood fare, as the 10 wood went into the chest; the check for 0
                // wood after Send shows the fare was taken.
                World.Give("Wood", 1);
                Hands.Open(home, "Ship");
                Hands.Click("Send");
                Assert.True(GUI.FindText("away to Sky-Tram Quay") != null, GUI.Dump());
                Assert.Equal(0, Hands.Pockets("Wood"));
                Hands.Click("Close");
                // Sending stamps the chest's ZDO with the deck key set to 1 before the rig moves.
                Assert.Equal(1, chest.GetComponent<ZNetView>().GetZDO().GetInt(TramHeavy.KeyDeck));

                Frames.FrameSeconds = 0.25f;
                float highest = 0f;
                // At 0.25 s a frame the 200-step cap gives the trip at most 50 s; the loop ends as
                // soon as the rig leaves EnRoute.
                for (int i = 0; i < 200 && rig.Zdo.GetInt("tram_state") == TramShip.EnRoute; i++)
                {
                    Frames.Step(1);
                    // A destroyed chest compares equal to null in Unity, so the loop stops instead
                    // of reading a dead transform; the assertion after the loop reports it.
                    if (chest == null)
                    {
                        break;
                    }
                    // Checked again after the step because that step may have docked the rig,
                    // after which the offset need not hold.
                    if (rig.Zdo.GetInt("tram_state") == TramShip.EnRoute)
                    {
                        Assert.True(Vector3.Distance(offset, rig.transform.InverseTransformPoint(chest.transform.position)) < 0.05f);
                        highest = Mathf.Max(highest, chest.transform.position.y);
                    }
                }
                // Up on the line the chest has nothing under it, and still it is whole.
                Assert.True(chest != null, "the chest broke on the way");
                // A peak height above 2 shows the chest rose with the rig instead of sliding along
                // the ground.
                Assert.True(highest > 2f, "the chest never left the ground: " + highest);
                // KeyHome now names the next quay, so the rig counts as docked there.
                Assert.Equal(next.Id, rig.Zdo.GetZDOID(TramShip.KeyHome));
                Assert.True(chest.transform.position.x > spot.x + 50f, "the chest stayed behind at " + chest.transform.position);

                // The rig beside it leaves without the chest; the chest's own rig takes it home.
                Vector3 kept = chest.transform.position;
                SendFrom(next, other);
                Assert.True(Vector3.Distance(kept, chest.transform.position) < 0.01f, "the other rig took the chest");
                SendFrom(next, rig);
                Assert.Equal(home.Id, rig.Zdo.GetZDOID(TramShip.KeyHome));
                // Back under spot.x + 10 means the chest rode home with its own rig.
                Assert.True(chest.transform.position.x < spot.x + 10f, "the chest stayed behind at " + chest.transform.position);
            }
            finally
            {
                Frames.FrameSeconds = frame;
                // Closed in finally so a failed assertion never leaves the panel open for the next
                // test.
                TramNodePanel.Close();
            }
        }

        [Fact]
        public void RigsAreHeldToTheirBossKeysBiomesAndFare()
        {
            Vector3 spot = Game.Spot();
            TramNode home = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
            TramNode next = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
            Hands.Link(home, next);
            ZoneSystem zones = ZoneSystem.instance;
            try
            {
                Hands.Open(home, "Ship");
                Hands.Click("Bog Hauler");
                // Before the Elder is beaten the Bog Hauler shows the lock and Build is disabled.
                Assert.NotNull(GUI.FindText("[LOCKED: Defeat the Elder]"));
                Assert.False(GUI.FindText("Build").Enabled);
                // One frame after the key is set the panel redraws with the hull cleared; the key
                // is removed at once so the rest of the test runs without it.
                zones.SetGlobalKey("defeated_gdking");
                Frames.Step(1);
                Assert.NotNull(GUI.FindText("[CLEARED] through the Swamp and Ocean"));
                Assert.True(GUI.FindText("Build").Enabled);
                zones.RemoveGlobalKey("defeated_gdking");
                Hands.Click("Close");

                TramShip rig = BuildRig(home, "Sylvan Skiff");
                Vector3 between = spot + new Vector3(30f, 0f, 5f);
                // A 10 m Swamp patch centred halfway along the 60 m line, so the route from home
                // to next crosses it.
                WorldGenerator.instance.AddBiomeArea(between, 10f, Heightmap.Biome.Swamp);
                World.Give("Wood", 1);
                Hands.Open(home, "Ship");
                Hands.Click("Send");
                Assert.NotNull(GUI.FindText("Sylvan Skiff: the line crosses the Swamp, and this hull cannot. The rig stays docked."));

                // A Black Forest patch at the same centre and radius; the refusal now names it and
                // the missing Eikthyr key instead of the Swamp.
                WorldGenerator.instance.AddBiomeArea(between, 10f, Heightmap.Biome.BlackForest);
                Hands.Click("Send");
                Assert.NotNull(GUI.FindText("the line crosses the Black Forest. Defeat Eikthyr first."));
                // After both refusals the rig is still docked, the wood is still in pocket and the
                // next depot keeps its free berth, so a refused send spends and reserves nothing.
                Assert.Equal(TramShip.Docked, rig.Zdo.GetInt("tram_state"));
                Assert.Equal(1, Hands.Pockets("Wood"));
                Assert.True(next.HasRoom);

                zones.SetGlobalKey("defeated_eikthyr");
                // With Eikthyr beaten the biome checks pass, and taking the wood away leaves only
                // the fare to fail on.
                World.LocalPlayer.GetInventory().RemoveItem("$item_wood", 1);
                Hands.Click("Send");
                Assert.NotNull(GUI.FindText("or 1 wood in the hold."));
                Assert.Equal(TramShip.Docked, rig.Zdo.GetInt("tram_state"));

                World.Give("Wood", 1);
                Hands.Click("Send");
                // With the key and the fare both in place the send goes through, the rig is
                // EnRoute and the wood is spent.
                Assert.NotNull(GUI.FindText("away to Tram Depot"));
                Assert.Equal(TramShip.EnRoute, rig.Zdo.GetInt("tram_state"));
                Assert.Equal(0, Hands.Pockets("Wood"));
            }
            finally
            {
                // Both keys and all biome areas are cleared here whichever assertion failed, so no
                // later test inherits them.
                zones.RemoveGlobalKey("defeated_gdking");
                zones.RemoveGlobalKey("defeated_eikthyr");
                WorldGenerator.instance.ClearBiomeAreas();
                TramNodePanel.Close();
            }
        }

        [Fact]
        public void ARigMeetingAClosedLineTurnsBackScarredToTheDockItLeft()
        {
            Vector3 spot = Game.Spot();
            TramNode home = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
            TramNode next = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
            Hands.Link(home, next);
            TramShip rig = BuildRig(home, "Sylvan Skiff");
            // The berth the rig must settle back onto, within 0.5 m, once it has turned back.
            Vector3 berth = rig.transform.position;
            World.Give("Wood", 1);
            float health = DvergrSkyTramPlugin.Health.Value;
            float frame = Frames.FrameSeconds;
            try
            {
                // Scars are off at the default Health of -1. The hull's wear was made immune when
                // its prefab was built at -1, so here the scar shows only as its stamp.
                DvergrSkyTramPlugin.Health.Value = 500f;
                Hands.Open(home, "Ship");
                Hands.Click("Send");
                Hands.Click("Close");
                Frames.FrameSeconds = 0.25f;
                // At most 40 frames of 0.25 s (10 s), stopping once tram_travel reaches 4, so the
                // rig is out on the line before the swamp appears.
                for (int i = 0; i < 40 && rig.Zdo.GetFloat("tram_travel") < 4f; i++)
                {
                    Frames.Step(1);
                }
                Assert.Equal(TramShip.EnRoute, rig.Zdo.GetInt("tram_state"));

                // The swamp spreads over the rest of the line.
                WorldGenerator.instance.AddBiomeArea(rig.transform.position + new Vector3(25f, 0f, 0f), 21f, Heightmap.Biome.Swamp);
                // Up to 10 s more for the retreat flag to be set.
                for (int i = 0; i < 40 && rig.Zdo.GetInt(TramHeavy.KeyRetreat) == 0; i++)
                {
                    Frames.Step(1);
                }
                Assert.Equal(1, rig.Zdo.GetInt(TramHeavy.KeyRetreat));
                Assert.Contains("Sylvan Skiff: the line crosses the Swamp, and this hull cannot. The rig is turning back.",
                    World.LocalPlayer.m_messages);
                // The scar is read one step after the retreat flag appears.
                Frames.Step(1);
                float scar = rig.Zdo.GetFloat(TramHeavy.KeyScar);
                Assert.True(scar > 0f, "no scar on the way back");

                for (int i = 0; i < 100 && rig.Zdo.GetInt("tram_state") == TramShip.EnRoute; i++)
                {
                    Frames.Step(1);
                }
                Assert.Equal(TramShip.Docked, rig.Zdo.GetInt("tram_state"));
                Assert.Equal(home.Id, rig.Zdo.GetZDOID(TramShip.KeyHome));
                Assert.Contains("The rig is back at the dock. The line ahead is closed.", World.LocalPlayer.m_messages);
                // The far depot still has room because the rig never arrived to take a berth
                // there.
                Assert.True(next.HasRoom);
                // One scar for the whole short way back: the next is 12 s off.
                Assert.Equal(scar, rig.Zdo.GetFloat(TramHeavy.KeyScar));
                // Four more frames let the docked rig settle onto the berth it left.
                Frames.Step(4);
                Assert.True(Vector3.Distance(berth, rig.transform.position) < 0.5f, "not on its berth: " + rig.transform.position);
            }
            finally
            {
                // Health goes back to its saved value so later rigs are built with scars as
                // before.
                DvergrSkyTramPlugin.Health.Value = health;
                Frames.FrameSeconds = frame;
                WorldGenerator.instance.ClearBiomeAreas();
                TramNodePanel.Close();
            }
        }

        // ---- the Base Power elevator ----------------------------------------------------

        [Fact]
        public void TheBasePowerCallButtonsRideTheCarAndItsRiderBetweenTheDecks()
        {
            Vector3 spot = Game.Spot();
            GameObject power = Hands.Build(TramPiece.PowerPrefab, spot + new Vector3(0f, 0f, 20f));
            Transform car = power.transform.Find("PowerLift");
            Player player = World.LocalPlayer;
            // Both deck heights are the piece's base plus the lift's fixed offsets.
            float low = power.transform.position.y + TramPiece.PowerLiftLow;
            float high = power.transform.position.y + TramPiece.PowerLiftHigh;
            // The player stands in the shaft at the low deck, where the car can lift them.
            player.transform.position = new Vector3(car.position.x, low, car.position.z);

            // Pressed with the car already at the bottom, the low call button sends it up with its
            // rider.
            Use(power.transform.Find("PowerCallLowA").gameObject);
            Frames.Step(270);
            // The car's top is compared to 2 decimals and the rider's height to 1, since the rider
            // stands on the car.
            Assert.Equal(high, CarTop(car), 2);
            Assert.Equal(high, player.transform.position.y, 1);

            // Using the car itself sends it back to the other deck.
            Use(car.gameObject);
            Frames.Step(270);
            Assert.Equal(low, CarTop(car), 2);
            Assert.Equal(low, player.transform.position.y, 1);

            // At 30 frames a second the car still carries its rider up.
            float frame = Frames.FrameSeconds;
            try
            {
                // 150 frames of 1/30 s give the same trip 5 s of game time.
                Frames.FrameSeconds = 1f / 30f;
                Use(power.transform.Find("PowerCallLowA").gameObject);
                Frames.Step(150);
                Assert.Equal(high, player.transform.position.y, 1);
            }
            finally
            {
                Frames.FrameSeconds = frame;
            }
        }

        [Fact]
        public void ALandingButtonSummonsTheCarOrSendsItAwayAndAHeldPressDoesNothing()
        {
            Vector3 spot = Game.Spot();
            GameObject power = Hands.Build(TramPiece.PowerPrefab, spot + new Vector3(0f, 0f, 20f));
            Transform car = power.transform.Find("PowerLift");
            GameObject top = power.transform.Find("PowerCallHighB").gameObject;
            float low = power.transform.position.y + TramPiece.PowerLiftLow;
            float high = power.transform.position.y + TramPiece.PowerLiftHigh;
            // The player waits on the top deck beside the shaft.
            World.LocalPlayer.transform.position = new Vector3(top.transform.position.x - 1f, high, top.transform.position.z);
            float frame = Frames.FrameSeconds;
            try
            {
                Frames.FrameSeconds = 0.25f;
                // Passing true for hold makes this a held press: it returns false and, 30 frames
                // (7.5 s) later, the car is still at the bottom.
                Assert.False(World.LocalPlayer.Interact(top, true, false));
                Frames.Step(30);
                Assert.Equal(low, CarTop(car), 2);

                // The hover text follows the car: with it down the top button offers to call it
                // up, with it up to send it down.
                Assert.Contains("Call the elevator up", top.GetComponent<TramLiftCall>().GetHoverText());
                Use(top);
                Frames.Step(30);
                Assert.Equal(high, CarTop(car), 2);

                Assert.Contains("Send the elevator down", top.GetComponent<TramLiftCall>().GetHoverText());
                Use(top);
                Frames.Step(30);
                Assert.Equal(low, CarTop(car), 2);
            }
            finally
            {
                Frames.FrameSeconds = frame;
            }
        }

        // ---- lanterns ------------------------------------------------------------------

        [Fact]
        public void AnAirshipHangsItsLanternsOnce()
        {
            Vector3 spot = Game.Spot();
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
            // The log's line count before the rig is built, so only lines logged from here on are
            // searched.
            int lines = ManualLogSource.Lines.Count;
            TramShip ship = BuildRig(depot, "Small airship");
            // 60 frames give any repeated setup a chance to hang a second set; one holder and one
            // log line show it ran once.
            Frames.Step(60);

            Transform[] holders = ship.GetComponentsInChildren<Transform>(true).Where(t => t.name == "SkyTramLamps").ToArray();
            Assert.Single(holders);
            Transform[] lanterns = holders[0].GetComponentsInChildren<Transform>(true).Where(t => t.name == "SkyTramLantern").ToArray();
            Assert.Equal(4, lanterns.Length);
            foreach (Transform lantern in lanterns)
            {
                Assert.NotNull(lantern.GetComponent<Light>());
                Assert.NotNull(lantern.GetComponentInChildren<MeshRenderer>());
                // Each lantern is 0.7 m tall and hangs from its top centre.
                Renderer[] parts = lantern.GetComponentsInChildren<Renderer>();
                // The union starts from the first renderer's bounds so it never takes in the world
                // origin.
                Bounds look = parts[0].bounds;
                foreach (Renderer part in parts) look.Encapsulate(part.bounds);
                Assert.Equal(0.7f, look.size.y, 2);
                // The lantern's pivot sits within 1 cm of the top centre of its combined bounds.
                Assert.True(Vector3.Distance(lantern.position, new Vector3(look.center.x, look.max.y, look.center.z)) < 0.01f);
            }
            Assert.Single(ManualLogSource.Lines.Skip(lines), l => l.Contains("hung 4 lantern(s)"));
        }

        // ---- antenna offsets -------------------------------------------------------------

        [Fact]
        public void AltAndTheArrowsNudgeTheAimedAntennaAndSaveTheOffset()
        {
            Vector3 spot = Game.Spot();
            Transform mast = PlaceCell(spot + new Vector3(0f, 0f, 3f));
            Vector3 before = mast.localPosition;
            // The current mast plan from the web endpoint, posted back in finally so these offsets
            // do not carry into other tests.
            string saved = WebTests.Ask("GET", "/mast").body;
            float frame = Frames.FrameSeconds;
            try
            {
                // Without Alt the arrows are the player's own.
                Press(KeyCode.RightArrow, 1);
                Assert.Equal(before, mast.localPosition);

                Input.SetKey(KeyCode.LeftAlt, true);
                Press(KeyCode.RightArrow, 1);
                Press(KeyCode.PageUp, 1);
                Frames.Step(1);
                // One Alt press each moves the antenna 0.1 on x (right arrow) and on y (Page Up);
                // the message and the config file record both.
                Assert.Equal(before.x + 0.1f, mast.localPosition.x, 3);
                Assert.Equal(before.y + 0.1f, mast.localPosition.y, 3);
                Assert.StartsWith("Capacitor Bank antenna", World.LocalPlayer.m_messages.Last());
                Assert.Contains("MastCellX = 0.1", Config());
                Assert.Contains("MastCellY = 0.1", Config());

                // Held, the key repeats, and the offset stops at its bound.
                Frames.FrameSeconds = 0.15f;
                // Holding Down for 90 frames of 0.15 s (13.5 s) drives z to exactly 8 below where
                // it started and no further, and the config records -8.
                Press(KeyCode.DownArrow, 90);
                Frames.Step(1);
                Assert.Equal(before.z - 8f, mast.localPosition.z, 3);
                Assert.Contains("MastCellZ = -8", Config());
            }
            finally
            {
                // Alt is released here even when an assertion failed, so later tests' arrow keys
                // reach the player.
                Input.SetKey(KeyCode.LeftAlt, false);
                Frames.FrameSeconds = frame;
                WebTests.Ask("POST", "/mast", WebTests.PlanOf(saved));
                Frames.Step(2);
            }
        }

        // ---- helpers ----------------------------------------------------------------------

        // A capacitor bank straight ahead of the player, who looks at it; returns its antenna.
        private static Transform PlaceCell(Vector3 at)
        {
            // Facing +z, the way the callers place the bank ahead of the player.
            World.LocalPlayer.transform.rotation = Quaternion.identity;
            Transform mast = Hands.Build(TramPlant.CellPrefab, at).transform.Find("tram_antenna");
            Assert.NotNull(mast);
            return mast;
        }

        // Sends the first docked ship from the quay for its wood fare and runs until it docks.
        private static void SendFrom(TramNode quay, TramShip ship)
        {
            // Exactly the one-wood fare.
            World.Give("Wood", 1);
            Hands.Use(quay);
            Hands.Pick("Ship");
            Hands.Click("Send");
            // The ship must be EnRoute straight after Send, before the panel is left and the trip
            // is run.
            Assert.Equal(TramShip.EnRoute, ship.Zdo.GetInt("tram_state"));
            Hands.Leave();
            // Runs until this ship is docked again.
            Hands.RunUntil(() => ship.Zdo.GetInt("tram_state") == TramShip.Docked);
        }

        // Pays for the hull at the depot's terminal and builds it there, as the player does.
        private static TramShip BuildRig(TramNode depot, string hull)
        {
            // Every hull takes the common ship cost; the Sylvan Skiff also takes 40 wood.
            Hands.GiveAll(Hands.ShipCost);
            if (hull == "Sylvan Skiff")
            {
                World.Give("Wood", 40);
            }
            try
            {
                Hands.Open(depot, "Ship");
                Hands.Click(hull);
                Hands.Click("Build");
                // The message confirms berth 1, which the lookup by ParkedId below depends on.
                Assert.NotNull(GUI.FindText("is built. It is in berth 1."));
            }
            finally
            {
                // Closed even when the build fails, so the caller's next Open starts from a shut
                // panel.
                TramNodePanel.Close();
            }
            TramShip ship = TramShip.Find(depot.ParkedId());
            Assert.NotNull(ship);
            return ship;
        }

        // The player looks at the thing and presses the use key.
        private static void Use(GameObject thing)
        {
            Player player = World.LocalPlayer;
            player.SetHoverObject(thing);
            // Use is held for exactly one frame, and the hover is cleared after, so later frames
            // act on nothing.
            ZInput.SetButton("Use", true);
            Frames.Step(1);
            ZInput.SetButton("Use", false);
            player.SetHoverObject(null);
        }

        /// <summary>
        /// Holds the key down for the given number of frames, then lets it go.
        /// </summary>
        private static void Press(KeyCode key, int frames)
        {
            Input.SetKey(key, true);
            Frames.Step(frames);
            Input.SetKey(key, false);
        }

        /// <summary>
        /// Takes the car's top as its centre plus half its world y scale, which is the top face of
        /// a body one unit tall before scaling.
        /// </summary>
        private static float CarTop(Transform car)
        {
            return car.position.y + car.lossyScale.y * 0.5f;
        }

        /// <summary>
        /// Reads the plugin's config file as written to disk, named by its GUID in Game.ConfigDir.
        /// </summary>
        private static string Config()
        {
            return File.ReadAllText(Path.Combine(Game.ConfigDir, DvergrSkyTramPlugin.PluginGUID + ".cfg"));
        }
    }
}
