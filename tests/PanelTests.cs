/*
 * Drives the tram node panel the way a player would, then checks what it shows, what closes it and
 * how it holds back game input while it is open. Each test builds its nodes at a fresh Game.Spot()
 * and opens the panel with Hands.Use. It then steps frames and reads the panel state, the drawn
 * GUI, the cursor and the input queries, some of them non-public ones reached by reflection. Every
 * test ends in a finally that releases any key or button it pressed and calls Hands.Leave, so the
 * next test does not start with the panel open.
 */
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// xUnit runs classes that share a collection one after another, so these tests never touch the
    /// shared game at the same time as another class.
    /// </summary>
    [Collection("game")]
    public class PanelTests
    {
        [Fact]
        public void UsingADepotOpensItsPanelWithItsTabsAPylonHasTwoAndEscapeClosesIt()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                TramNode pylon = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(100f, 0f, 0f));
                Hands.Use(depot);
                // The depot must show all five tabs, the cable tab looked for as "[Cables]" and
                // the rest by bare name; the failure text carries GUI.Dump() so a missing tab
                // shows what was drawn instead.
                foreach (string tab in new[] { "[Cables]", "Machines", "Ship", "Upgrades", "Routes" })
                {
                    Assert.True(Hands.Shows(tab), tab + " missing:\n" + GUI.Dump());
                }

                // A pylon is no station: its panel has the cable and machine tabs only.
                Hands.Use(pylon);
                Assert.True(Hands.Shows("Machines"));
                Assert.False(Hands.Shows("Upgrades"));

                // Holding Escape for one stepped frame has to be enough to close the panel.
                Input.SetKey(KeyCode.Escape, true);
                Frames.Step(1);
                Assert.False(TramNodePanel.IsOpen);
            }
            finally
            {
                // Escape is released here and not after the assert, so a failed check cannot leave
                // the key held for later tests.
                Input.SetKey(KeyCode.Escape, false);
                Hands.Leave();
            }
        }

        [Fact]
        public void ThePanelClosesOnItsButtonWhenThePlayerWalksOffAndWhenItsNodeIsRemoved()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                TramNode pylon = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(30f, 0f, 0f));
                Hands.Use(depot);
                Hands.Click("Close");
                Assert.False(TramNodePanel.IsOpen);

                Hands.Use(depot);
                // The player is moved 13 m behind the depot on z, and one frame later the panel
                // must have closed; the test relies on 13 m being past the distance at which the
                // panel stays open.
                World.LocalPlayer.transform.position = depot.transform.position + new Vector3(0f, 0f, -13f);
                Frames.Step(1);
                Assert.False(TramNodePanel.IsOpen);

                Hands.Use(pylon);
                // The pylon is removed through ZNetScene while its panel is open, and two frames
                // are stepped before the panel is read as shut and no "Close" button is drawn any
                // more.
                ZNetScene.instance.Destroy(pylon.gameObject);
                Frames.Step(2);
                Assert.False(TramNodePanel.IsOpen);
                Assert.DoesNotContain(GUI.Drawn, e => e.Kind == "Button" && e.Text == "Close");
            }
            finally
            {
                Hands.Leave();
            }
        }

        [Fact]
        public void WhileThePanelIsOpenThePlayerAndControllerTakeNoInputAndTheCursorIsFree()
        {
            Vector3 spot = Game.Spot();
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                Player player = World.LocalPlayer;
                PlayerController controller = player.GetComponent<PlayerController>();
                // TakeInput and InInventoryEtc are non-public, so they are reached by reflection;
                // the controller overload is picked by its single bool parameter.
                MethodInfo playerInput = typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo controllerInput = typeof(PlayerController).GetMethod("TakeInput",
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                MethodInfo busy = typeof(PlayerController).GetMethod("InInventoryEtc", BindingFlags.Instance | BindingFlags.NonPublic);
                // One frame is stepped so the baseline below is read from a settled, panel-free
                // state.
                Frames.Step(1);
                // Baseline with no panel: both input gates read true, the controller is not busy
                // and the cursor is locked.
                Assert.True((bool)playerInput.Invoke(player, null));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { false }));
                Assert.False((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

                // TakeInput(true) also reads false for the free cursor alone; TakeInput(false) only
                // through the patch.
                Hands.Use(depot);
                Assert.False((bool)playerInput.Invoke(player, null));
                Assert.False((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.False((bool)controllerInput.Invoke(controller, new object[] { false }));
                Assert.True((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);

                // After Close and one frame the gates open again, the busy flag clears and the
                // cursor is locked once more.
                Hands.Click("Close");
                Frames.Step(1);
                Assert.True((bool)playerInput.Invoke(player, null));
                Assert.True((bool)controllerInput.Invoke(controller, new object[] { true }));
                Assert.False((bool)busy.Invoke(controller, null));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                Hands.Leave();
            }
        }

        [Fact]
        public void WhileThePanelIsOpenMovementCombatAndJumpButtonsReadReleased()
        {
            Vector3 spot = Game.Spot();
            // These three buttons are expected to be blocked by the panel; "Use" is pressed
            // alongside them as a control that must stay readable.
            string[] blocked = { "Forward", "Attack", "Jump" };
            try
            {
                TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
                // With no panel open, the pressed buttons must read as held and as just pressed,
                // which shows the later false readings come from the panel.
                Press(blocked, true);
                ZInput.SetButton("Use", true);
                Frames.Step(1);
                Assert.True(ZInput.GetButton("Forward"));
                Assert.True(ZInput.GetButtonDown("Attack"));
                Assert.True(ZInput.GetButtonDown("Jump"));
                // Everything is released and a frame stepped, so the next press counts as a fresh
                // down.
                Press(blocked, false);
                ZInput.SetButton("Use", false);
                Frames.Step(1);

                Hands.Use(depot);
                Press(blocked, true);
                ZInput.SetButton("Use", true);
                Frames.Step(1);
                Assert.False(ZInput.GetButton("Forward"));
                Assert.False(ZInput.GetButtonDown("Attack"));
                Assert.False(ZInput.GetButtonDown("Jump"));
                // Buttons the panel does not own still read as pressed.
                Assert.True(ZInput.GetButtonDown("Use"));
                // Releasing Attack while the panel is open must not surface as a button-up either,
                // so a press the panel swallowed does not leave a stray release behind.
                Press(blocked, false);
                Frames.Step(1);
                Assert.False(ZInput.GetButtonUp("Attack"));

                Hands.Click("Close");
                // Right after Close, fresh presses read through again.
                Press(blocked, true);
                Frames.Step(1);
                Assert.True(ZInput.GetButton("Forward"));
                Assert.True(ZInput.GetButtonDown("Attack"));
            }
            finally
            {
                // The finally releases every button and steps a frame so no held input leaks into
                // the next test.
                Press(blocked, false);
                ZInput.SetButton("Use", false);
                Frames.Step(1);
                Hands.Leave();
            }
        }

        /// <summary>
        /// Sets every named button to the same pressed or released state through ZInput.SetButton.
        /// </summary>
        private static void Press(string[] buttons, bool down)
        {
            foreach (string button in buttons)
            {
                ZInput.SetButton(button, down);
            }
        }
    }
}
