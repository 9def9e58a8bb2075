using System;
using System.Linq;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// Power: machines wired to a node from its panel, TramPower's once-a-second pass (generation,
    /// banks, cables, docked ships), the readouts, and the API other plug-ins use.
    /// </summary>
    [Collection("game")]
    public class PowerTests
    {
        [Fact]
        public void PanelWiresAMachineToTheNodeAndDrawsItsWire()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
            ZDO hearth = Zdo(Hands.Build(TramPlant.HearthPrefab, spot + new Vector3(6f, 0f, 4f)));

            depot.Interact(player, false, false);
            Frames.Step(1);
            GUI.ClickText("Machines");
            Frames.Step(1);
            Hands.ClickRow("Hearth boiler", "Wire");
            Frames.Step(15);
            Assert.Equal(depot.Id, hearth.GetZDOID(TramPower.KeyBus));
            Assert.Equal(1, hearth.GetInt(TramPower.KeyWire));
            Assert.NotNull(GUI.FindText("Unwire"));
            Assert.NotNull(WireLine(depot.Anchor, TramPlant.WirePoint(hearth)));

            Hands.ClickRow("Hearth boiler", "Unwire");
            Frames.Step(15);
            Assert.Equal(0, hearth.GetInt(TramPower.KeyWire));
            Assert.True(hearth.GetZDOID(TramPower.KeyBus).IsNone());
            Assert.Null(WireLine(depot.Anchor, TramPlant.WirePoint(hearth)));
            Assert.NotNull(GUI.FindText("No machine is wired to this node."));
            GUI.ClickText("Close");
            Frames.Step(1);
        }

        [Fact]
        public void AFuelledHearthWiredToADepotChargesItAndTheBankAndReadoutsShowIt()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
            GameObject hearth = Hands.Build(TramPlant.HearthPrefab, spot + new Vector3(6f, 0f, 4f));
            Hands.Build(TramPlant.CellPrefab, spot + new Vector3(0f, 0f, 5f));

            depot.Interact(player, false, false);
            Frames.Step(1);
            GUI.ClickText("Machines");
            Frames.Step(1);
            Hands.ClickRow("Hearth boiler", "Wire");
            Frames.Step(2);
            Hands.ClickRow("Capacitor bank", "Wire");
            Frames.Step(2);
            GUI.ClickText("Close");
            Frames.Step(1);

            // Fuel: the player uses the hearth, which opens its store, and moves three coal into it.
            Assert.True(hearth.GetComponent<TramPlant>().Interact(player, false, false));
            Container store = InventoryGui.instance.GetCurrentContainer();
            Assert.True(store != null && store.gameObject == hearth, "using the hearth did not open its store");
            store.GetInventory().AddItem("Coal", 3);
            player.GetInventory().RemoveItem("$item_coal", 3);
            InventoryGui.instance.Hide();

            ZDO node = depot.Zdo;
            Assert.True(StepUntil(() => node.GetFloat(TramPower.KeyStored) > 0f, 70), "the hearth put no charge in the depot");
            // One coal pays for one unit, the hearth's first 60 seconds at 1 a minute.
            Assert.Equal(2, store.GetInventory().CountItems("$item_coal"));
            Assert.Equal(1f / 60f, node.GetFloat(TramPower.KeyStored), 4);
            Assert.Contains("Hearth boiler|+1.0/min", node.GetString(TramPower.KeyFlow));
            // The bank adds its 50 to the node's own 40.
            Assert.Equal(90f, node.GetFloat(TramPower.KeyCap));

            Frames.Step(1);
            Assert.Contains("Power 0/90    +1.0/min    -0.0/min", depot.GetHoverText());
            Assert.Contains("Power 0/90    +1.0/min    -0.0/min", hearth.GetComponent<TramPlant>().GetHoverText());
            GUI.Entry card = GUI.FindText("POWER");
            Assert.True(card != null && GUI.FindText("Tram Depot") != null, "no readout card:\n" + GUI.Dump());
            Assert.NotNull(GUI.FindText("0 / 90"));
            Assert.NotNull(GUI.FindText("+1.0    -0.0 /min"));
        }

        [Fact]
        public void EachMachineMakesPowerOnlyWhereItCan()
        {
            Vector3 spot = Game.Arrive();
            ZoneSystem zones = ZoneSystem.instance;
            float sea = zones.m_waterLevel;
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
                World.Spawn("fire_hole", spot + new Vector3(-6f, 0f, 0f), Quaternion.identity);
                // Geysers are part of the world long before a generator is placed on one.
                Frames.Step(61);
                ZDO[] plants =
                {
                    Zdo(Hands.Build(TramPlant.SpindlePrefab, spot + new Vector3(6f, 0f, 6f))),
                    Zdo(Hands.Build(TramPlant.TurbinePrefab, spot + new Vector3(0f, 0f, 8f))),
                    Zdo(Hands.Build(TramPlant.GeothermalPrefab, spot + new Vector3(-6f, 0f, 0f))),
                    Zdo(Hands.Build(TramPlant.HearthPrefab, spot + new Vector3(6f, 0f, -6f))),
                };
                foreach (ZDO plant in plants)
                {
                    TramRpc.RequestWire(depot.Id, plant.m_uid);
                }
                // The turbine's base 2 m under water: half of its 2 a minute (nothing at 1 m, all at 3 m).
                zones.m_waterLevel = spot.y + 2f;
                Frames.Step(65);
                string flow = depot.Zdo.GetString(TramPower.KeyFlow);
                Assert.Contains("Wind spindle|+1.0/min", flow);
                Assert.Contains("Water turbine|+1.0/min", flow);
                Assert.Contains("Geothermal|+12.0/min", flow);
                Assert.Contains("Hearth boiler|needs fuel", flow);
                Assert.Equal(0f, plants[3].GetFloat(TramPower.KeyOut));

                zones.m_waterLevel = spot.y - 1f;
                Frames.Step(65);
                Assert.Contains("Water turbine|out of water", depot.Zdo.GetString(TramPower.KeyFlow));
                Assert.Equal(0f, plants[1].GetFloat(TramPower.KeyOut));
            }
            finally
            {
                zones.m_waterLevel = sea;
            }
        }

        [Fact]
        public void ChargeMadeAtAPylonRunsAlongTheCableIntoTheAirshipDockedAtTheDepot()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
            TramNode pylon = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(60f, 0f, 0f));
            Assert.True(depot.HasEdgeTo(pylon.Id), "placing the pylon in reach strung no cable");
            World.Spawn("fire_hole", spot + new Vector3(64f, 0f, 0f), Quaternion.identity);
            // Geysers are part of the world long before a generator is placed on one.
            Frames.Step(61);
            ZDO vent = Zdo(Hands.Build(TramPlant.GeothermalPrefab, spot + new Vector3(64f, 0f, 0f)));
            TramRpc.RequestWire(pylon.Id, vent.m_uid);
            Hands.GiveAll(Hands.ShipCost);
            depot.Interact(player, false, false);
            Frames.Step(1);
            GUI.ClickText("Ship");
            Frames.Step(1);
            GUI.ClickText("Small airship");
            Frames.Step(1);
            GUI.ClickText("Build");
            Frames.Step(1);
            string note = GUI.Dump();
            GUI.ClickText("Close");
            Frames.Step(1);
            ZDO ship = ZDOMan.instance.GetZDO(depot.ParkedId());
            Assert.True(ship != null, "no airship was built:\n" + note);

            Assert.True(StepUntil(() => ship.GetFloat(TramPower.KeyCell) > 0f, 250), "the docked airship's cell took no charge");
            Assert.Contains("Airship cell|-", depot.Zdo.GetString(TramPower.KeyFlow));
            Assert.Equal(12f, pylon.Zdo.GetFloat(TramPower.KeyGen), 3);
            Assert.Equal(0f, depot.Zdo.GetFloat(TramPower.KeyGen));
        }

        [Fact]
        public void AnotherPluginsNodeMachineAndDrawJoinTheGrid()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            // The other plug-in: a mast that is a node of the grid making 0.5 a second, a pump that
            // takes a wire, and a lamp that draws 0.01 a second from each node it is given.
            TramPower.RegisterNode("OtherMod_Mast", false, "Other Mast", 0.5f, 6f);
            TramPower.RegisterMachine("OtherMod_Pump", "Other Pump");
            GameObject mastPrefab = PrefabManager.Instance.CreateEmptyPrefab("OtherMod_Mast");
            mastPrefab.AddComponent<TramNode>();
            PrefabManager.Instance.RegisterToZNetScene(mastPrefab);
            PrefabManager.Instance.RegisterToZNetScene(PrefabManager.Instance.CreateEmptyPrefab("OtherMod_Pump"));
            TramPower.RegisterNode("OtherMod_Port", true, "Other Port", 0f, 2.5f);
            GameObject portPrefab = PrefabManager.Instance.CreateEmptyPrefab("OtherMod_Port");
            portPrefab.AddComponent<TramNode>();
            PrefabManager.Instance.RegisterToZNetScene(portPrefab);

            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
            // The other plug-in's port beyond the mast, out of the depot's reach.
            TramNode beyond = World.Spawn("OtherMod_Port", spot + new Vector3(197f, 0f, 0f), Quaternion.identity).GetComponent<TramNode>();
            GameObject mast = World.Spawn("OtherMod_Mast", spot + new Vector3(100f, 0f, 0f), Quaternion.identity);
            ZDO pump = Zdo(World.Spawn("OtherMod_Pump", spot + new Vector3(6f, 0f, 4f), Quaternion.identity));
            ZDO node = depot.Zdo;
            ZDO mastZdo = Zdo(mast);
            TramPower.Listen("othermod.lamp", "Other Lamp", z => z == node || z == mastZdo ? 0.01f : 0f);

            depot.Interact(player, false, false);
            Frames.Step(1);
            Hands.ClickRow("Other Mast", "Link");
            Frames.Step(2);
            GUI.ClickText("Machines");
            Frames.Step(1);
            Hands.ClickRow("Other Pump", "Wire");
            Frames.Step(2);
            GUI.ClickText("Close");
            Frames.Step(1);
            Assert.Equal(depot.Id, pump.GetZDOID(TramPower.KeyBus));
            Assert.Equal(1, pump.GetInt(TramPower.KeyWire));

            // The mast makes its own charge and shares it along the cable; the lamp is served from
            // both nodes (the depot makes nothing, so it can serve the lamp only from shared charge).
            Assert.True(StepUntil(() => node.GetString(TramPower.KeyFlow).Contains("Other Lamp|-0.6/min"), 250),
                "the lamp was not served at the depot: " + node.GetString(TramPower.KeyFlow));
            Assert.Equal(30f, mastZdo.GetFloat(TramPower.KeyGen), 3);
            Assert.Contains("Other Mast|+30.0/min", mastZdo.GetString(TramPower.KeyFlow));
            Assert.Contains("Other Lamp|-0.6/min", mastZdo.GetString(TramPower.KeyFlow));

            // Routes: the port beyond the mast, cabled to it, is a trip away through the mast even
            // while the mast is unloaded, and an airship sent there arrives.
            TramRpc.RequestLink(beyond.Id, mast.GetComponent<TramNode>().Id);
            Object.Destroy(mast);
            Frames.Step(1);
            Assert.NotNull(ZDOMan.instance.GetZDO(mastZdo.m_uid));
            ZDO ship = Hands.BuildShip(depot).Zdo;
            Hands.GiveAll("SurtlingCore:1");
            Hands.Use(depot);
            Hands.Pick("Ship");
            Hands.ClickRow("Other Port   ", "Send");
            Frames.Step(1);
            Assert.Equal(TramShip.EnRoute, ship.GetInt(TramShip.KeyState, 0));
            Hands.Leave();
            Hands.RunUntil(() => ship.GetInt(TramShip.KeyState, 0) == TramShip.Docked);
            Assert.Equal(beyond.Id, ship.GetZDOID(TramShip.KeyHome));
        }

        private static ZDO Zdo(GameObject go)
        {
            return go.GetComponent<ZNetView>().GetZDO();
        }

        // Runs frames until the condition holds, at most `frames` of them.
        private static bool StepUntil(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                Frames.Step(1);
            }
            return done();
        }

        // The drawn wire from a node's anchor to a machine's wire point, or null.
        private static LineRenderer WireLine(Vector3 from, Vector3 to)
        {
            return Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.name == "cable" && l.enabled && l.positionCount > 1
                && (l.GetPosition(0) - from).magnitude < 0.01f && (l.GetPosition(l.positionCount - 1) - to).magnitude < 0.01f);
        }
    }
}
