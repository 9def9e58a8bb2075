using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    [Collection("game")]
    public class PanelTests
    {
        [Fact]
        public void UsingADepotOpensItsPanelWhoseButtonsLinkWireRenameBuildUpgradeStorePlaceSendAndRoute()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode pylon;
                TramNode far;
                TramNode depot = Terminal.Line(spot, out pylon, out far);
                GameObject hearth = Terminal.Place("ELVOTIA_SkyTramHearth", spot + new Vector3(-8f, 0f, 8f));
                Terminal.Use(depot);
                foreach (string tab in new[] { "[Cables]", "Machines", "Ship", "Upgrades", "Routes" })
                {
                    Assert.True(Terminal.Shows(tab), tab + " missing:\n" + GUI.Dump());
                }
                // The cable strung as the pylon went up, taken down and put up again.
                Assert.True(Terminal.Shows("Tram Pylon   100 m"), GUI.Dump());
                Terminal.Click("Unlink");
                Assert.False(depot.HasEdgeTo(pylon.Id) || pylon.HasEdgeTo(depot.Id));
                Terminal.Click("Link");
                Assert.True(depot.HasEdgeTo(pylon.Id) && pylon.HasEdgeTo(depot.Id));

                // A pylon is no station: its panel has the cable and machine tabs only.
                Terminal.Use(pylon);
                Assert.True(Terminal.Shows("Machines"));
                Assert.False(Terminal.Shows("Upgrades"));
                Assert.True(pylon.HasEdgeTo(far.Id));

                Terminal.Use(depot);
                Terminal.Pick("Machines");
                Terminal.Click("Wire");
                ZDO plant = hearth.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(1, plant.GetInt(TramPower.KeyWire, 0));
                Assert.Equal(depot.Id, plant.GetZDOID(TramPower.KeyBus));

                Terminal.Type("North Yard");
                Terminal.Click("Rename");
                Assert.Equal("North Yard", depot.DisplayName);

                Terminal.Pick("Ship");
                Terminal.Pick("Small airship", true);
                Terminal.GiveAll(Terminal.ShipCost);
                Terminal.Click("Build");
                ZDOID id = depot.ParkedId();
                Assert.NotNull(TramShip.Find(id));

                Terminal.Pick("Upgrades");
                Terminal.GiveAll("FineWood:20,Iron:8");
                Terminal.Click("Buy Storage");
                Assert.Equal(1, TramShip.Find(id).Zdo.GetInt("tram_store", 0));

                Terminal.Pick("Ship");
                Terminal.Click("Store");
                Assert.Null(TramShip.Find(id));
                Terminal.ClickPlace(id);
                Assert.NotNull(TramShip.Find(id));
                Assert.Equal(id, depot.DockedAt(0));

                Terminal.GiveAll("SurtlingCore:1");
                Terminal.Click("Send");
                ZDO flying = TramShip.Find(id).Zdo;
                Assert.Equal(TramShip.EnRoute, flying.GetInt(TramShip.KeyState, 0));
                Assert.Equal(far.Id, flying.GetZDOID(TramShip.KeyDest));

                Terminal.Pick("Routes");
                Terminal.Click("+ Establish Route");
                Assert.Equal(1, depot.Zdo.GetInt("tram_rc", 0));
                Frames.Step(1);
                Assert.True(Terminal.Shows("To: Tram Depot"));

                Input.SetKey(KeyCode.Escape, true);
                Frames.Step(1);
                Assert.False(TramNodePanel.IsOpen);
            }
            finally
            {
                Input.SetKey(KeyCode.Escape, false);
                Terminal.Leave();
            }
        }

        [Fact]
        public void ThePanelClosesOnItsButtonWhenThePlayerWalksOffAndWhenItsNodeIsRemoved()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                TramNode pylon = Terminal.Node(TramPiece.PylonPrefab, spot + new Vector3(30f, 0f, 0f));
                Terminal.Use(depot);
                Terminal.Click("Close");
                Assert.False(TramNodePanel.IsOpen);

                Terminal.Use(depot);
                World.LocalPlayer.transform.position = depot.transform.position + new Vector3(0f, 0f, -13f);
                Frames.Step(1);
                Assert.False(TramNodePanel.IsOpen);

                Terminal.Use(pylon);
                ZNetScene.instance.Destroy(pylon.gameObject);
                Frames.Step(2);
                Assert.False(TramNodePanel.IsOpen);
                Assert.DoesNotContain(GUI.Drawn, e => e.Kind == "Button" && e.Text == "Close");
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void WhileThePanelIsOpenThePlayerAndControllerTakeNoInputAndTheCursorIsFree()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                Player player = World.LocalPlayer;
                PlayerController controller = player.GetComponent<PlayerController>();
                MethodInfo playerInput = typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo controllerInput = typeof(PlayerController).GetMethod("TakeInput",
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                MethodInfo busy = typeof(PlayerController).GetMethod("InInventoryEtc", BindingFlags.Instance | BindingFlags.NonPublic);
                Frames.Step(1);
                Assert.True((bool)playerInput.Invoke(player, null));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { false }));
                Assert.False((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

                // TakeInput(true) also reads false for the free cursor alone; TakeInput(false) only
                // through the patch.
                Terminal.Use(depot);
                Assert.False((bool)playerInput.Invoke(player, null));
                Assert.False((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.False((bool)controllerInput.Invoke(controller, new object[] { false }));
                Assert.True((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);

                Terminal.Click("Close");
                Frames.Step(1);
                Assert.True((bool)playerInput.Invoke(player, null));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.False((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                Terminal.Leave();
            }
        }

        [Fact]
        public void WhileThePanelIsOpenMovementCombatAndJumpButtonsReadReleased()
        {
            Vector3 spot = Game.Spot();
            string[] blocked = { "Forward", "Attack", "Jump" };
            try
            {
                TramNode depot = Terminal.Node(TramPiece.DepotPrefab, spot);
                Press(blocked, true);
                ZInput.SetButton("Use", true);
                Frames.Step(1);
                Assert.True(ZInput.GetButton("Forward"));
                Assert.True(ZInput.GetButtonDown("Attack"));
                Assert.True(ZInput.GetButtonDown("Jump"));
                Press(blocked, false);
                ZInput.SetButton("Use", false);
                Frames.Step(1);

                Terminal.Use(depot);
                Press(blocked, true);
                ZInput.SetButton("Use", true);
                Frames.Step(1);
                Assert.False(ZInput.GetButton("Forward"));
                Assert.False(ZInput.GetButtonDown("Attack"));
                Assert.False(ZInput.GetButtonDown("Jump"));
                // Buttons the panel does not own still read as pressed.
                Assert.True(ZInput.GetButtonDown("Use"));
                Press(blocked, false);
                Frames.Step(1);
                Assert.False(ZInput.GetButtonUp("Attack"));

                Terminal.Click("Close");
                Press(blocked, true);
                Frames.Step(1);
                Assert.True(ZInput.GetButton("Forward"));
                Assert.True(ZInput.GetButtonDown("Attack"));
            }
            finally
            {
                Press(blocked, false);
                ZInput.SetButton("Use", false);
                Frames.Step(1);
                Terminal.Leave();
            }
        }

        private static void Press(string[] buttons, bool down)
        {
            foreach (string button in buttons)
            {
                ZInput.SetButton(button, down);
            }
        }
    }

    /// <summary>
    /// The player's side of the depot terminal, for the panel and airship tests: building pieces
    /// from the pockets, using a node and clicking the panel's buttons by their text.
    /// </summary>
    internal static class Terminal
    {
        /// <summary>What the depot charges for an airship, by default.</summary>
        public const string ShipCost = "FineWood:30,Iron:20,TrollHide:10,SurtlingCore:5";

        /// <summary>Builds a Hammer piece with the player beside it, paying its cost.</summary>
        public static GameObject Place(string prefab, Vector3 at)
        {
            World.LocalPlayer.transform.position = at + new Vector3(0f, 0f, -4f);
            return Hands.Build(prefab, at);
        }

        public static TramNode Node(string prefab, Vector3 at)
        {
            return Place(prefab, at).GetComponent<TramNode>();
        }

        /// <summary>Walks up to a node and uses it, which opens its panel.</summary>
        public static void Use(TramNode node)
        {
            World.LocalPlayer.transform.position = node.transform.position + new Vector3(0f, 0f, -3f);
            Assert.True(node.Interact(World.LocalPlayer, false, false));
            Frames.Step(1);
            Assert.True(TramNodePanel.IsOpen);
        }

        /// <summary>Clicks the last-drawn control showing this text.</summary>
        public static void Click(string text)
        {
            Assert.True(GUI.ClickText(text), "no '" + text + "' on the panel:\n" + GUI.Dump());
            Frames.Step(1);
        }

        /// <summary>
        /// A tab, or with `onPage` a choice on the page below the tabs (a hull), by its exact
        /// label; the chosen one is drawn in brackets.
        /// </summary>
        public static void Pick(string label, bool onPage = false)
        {
            if (Button("[" + label + "]", onPage) != null)
            {
                return;
            }
            GUI.Entry button = Button(label, onPage);
            Assert.True(button != null, "no '" + label + "' on the panel:\n" + GUI.Dump());
            GUI.QueueClick(button.Visible.center);
            Frames.Step(1);
        }

        /// <summary>The first (or last) button drawn with exactly this text: the tabs come before the page.</summary>
        private static GUI.Entry Button(string text, bool last = false)
        {
            Func<GUI.Entry, bool> match = e => e.Kind == "Button" && e.Text == text;
            return last ? GUI.Drawn.LastOrDefault(match) : GUI.Drawn.FirstOrDefault(match);
        }

        /// <summary>Types into the panel's name field.</summary>
        public static void Type(string text)
        {
            GUI.Entry field = GUI.Drawn.First(e => e.Kind == "TextField");
            GUI.QueueClick(field.Visible.center);
            GUI.QueueText(text);
            Frames.Step(1);
        }

        /// <summary>The "Place here" button on the storage row of this ship.</summary>
        public static void ClickPlace(ZDOID ship)
        {
            List<TramYard.KeptShip> stored = new List<TramYard.KeptShip>();
            TramYard.FillStored(stored);
            int row = stored.FindIndex(k => k.Id == ship);
            GUI.Entry[] buttons = GUI.Drawn.Where(e => e.Kind == "Button" && e.Text == "Place here").ToArray();
            Assert.True(row >= 0 && row < buttons.Length, "the ship is not on the storage list:\n" + GUI.Dump());
            GUI.QueueClick(buttons[row].Visible.center);
            Frames.Step(1);
        }

        public static bool Shows(string text)
        {
            return GUI.FindText(text) != null;
        }

        /// <summary>Puts "Prefab:amount,..." in the pockets.</summary>
        public static void GiveAll(string cost)
        {
            foreach (string pair in cost.Split(','))
            {
                string[] kv = pair.Split(':');
                Assert.True(World.Give(kv[0], int.Parse(kv[1])), "the pockets are full");
            }
        }

        public static int Pockets(string prefab)
        {
            return World.LocalPlayer.GetInventory().CountItems(NameOf(prefab));
        }

        /// <summary>Drops every one of these the player carries.</summary>
        public static void Empty(string prefab)
        {
            Inventory pockets = World.LocalPlayer.GetInventory();
            pockets.RemoveItem(NameOf(prefab), pockets.CountItems(NameOf(prefab)));
        }

        /// <summary>Moves items from the pockets into an opened chest or hold.</summary>
        public static void Stow(Container box, string prefab, int amount)
        {
            Assert.True(Pockets(prefab) >= amount);
            World.LocalPlayer.GetInventory().RemoveItem(NameOf(prefab), amount);
            Assert.True(box.GetInventory().AddItem(prefab, amount));
        }

        public static int Count(Container box, string prefab)
        {
            return box.GetInventory().CountItems(NameOf(prefab));
        }

        public static string NameOf(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        /// <summary>Builds a small airship from the depot's panel and closes the panel.</summary>
        public static TramShip BuildShip(TramNode depot)
        {
            GiveAll(ShipCost);
            Use(depot);
            Pick("Ship");
            Pick("Small airship", true);
            Click("Build");
            TramShip ship = TramShip.Find(depot.ParkedId());
            Assert.True(ship != null, "no airship was built:\n" + GUI.Dump());
            Click("Close");
            return ship;
        }

        /// <summary>
        /// Two depots 200 m apart with a pylon halfway, cabled as the panels' Link buttons ask
        /// (whatever the Hammer strung as they went up).
        /// </summary>
        public static TramNode Line(Vector3 spot, out TramNode pylon, out TramNode far)
        {
            TramNode depot = Node(TramPiece.DepotPrefab, spot);
            pylon = Node(TramPiece.PylonPrefab, spot + new Vector3(100f, 0f, 0f));
            far = Node(TramPiece.DepotPrefab, spot + new Vector3(200f, 0f, 0f));
            TramRpc.RequestLink(depot.Id, pylon.Id);
            TramRpc.RequestLink(pylon.Id, far.Id);
            Assert.True(pylon.HasEdgeTo(depot.Id) && pylon.HasEdgeTo(far.Id), World.LocalPlayer.m_messages.LastOrDefault());
            return depot;
        }

        /// <summary>
        /// Runs half-second frames until `done` holds, so a flight of a few hundred metres takes
        /// a few dozen frames; the frame length is put back afterwards.
        /// </summary>
        public static void RunUntil(Func<bool> done, Action each = null)
        {
            float was = Frames.FrameSeconds;
            Frames.FrameSeconds = 0.5f;
            try
            {
                for (int i = 0; i < 200 && !done(); i++)
                {
                    Frames.Step(1);
                    if (each != null)
                    {
                        each();
                    }
                }
            }
            finally
            {
                Frames.FrameSeconds = was;
            }
            Assert.True(done(), "still waiting after 100 s of game time");
        }

        /// <summary>Puts the player back on their feet with no screen open, for the next test.</summary>
        public static void Leave()
        {
            TramNodePanel.Close();
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
            World.LocalPlayer.AttachStop();
            Frames.Step(1);
        }
    }
}
