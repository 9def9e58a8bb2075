/*
 * Checks cargo routes between two linked depots 60 m apart: a route made in the node panel's
 * Routes tab moves the origin store's contents to the destination store, on Send Now or every 30 s
 * in auto mode. The tests cover the cargo filter, shipments that return when their destination is
 * gone, a destination that is not loaded when cargo arrives, and the cap on waiting shipments.
 * Each test shortens Frames.FrameSeconds so trips take few frames, and restores it together with
 * the node panel in finally. Choose and ShowsButton drive the route creator's cycling option
 * buttons.
 */
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace DvergrSkyTram.Tests
{
    [Collection("game")]
    public class RouteTests
    {
        [Fact]
        public void ARouteCarriesTheStoreToTheOtherDepotWhenSentAndOnItsOwn()
        {
            Vector3 spot = Game.Spot();
            float frame = Frames.FrameSeconds;
            try
            {
                TramNode origin = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
                TramNode dest = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
                Hands.Link(origin, dest);
                Inventory from = origin.GetComponent<Container>().GetInventory();
                Inventory to = dest.GetComponent<Container>().GetInventory();
                from.AddItem("Wood", 20);
                Hands.Open(origin, "Routes");
                // The route is made in Manual mode, so it starts with auto off.
                Choose("Mode: Manual", "Mode: Auto (30s)", "Mode: Manual");
                Hands.Click("+ Establish Route");
                Assert.NotNull(GUI.FindText("To: Tram Depot"));
                Assert.NotNull(GUI.FindText("Auto: OFF"));

                Hands.Click("Send Now");
                // Send Now empties the origin store at once while the destination is still empty:
                // the wood is in transit and an ETA shows.
                Assert.Equal(0, from.CountItems("$item_wood"));
                Assert.NotNull(GUI.FindText("ETA"));
                Assert.Equal(0, to.CountItems("$item_wood"));

                // 60 m at 8 m/s is 7.5 s on the way; a quarter second a frame keeps it short.
                Frames.FrameSeconds = 0.25f;
                // 40 frames of 0.25 s are 10 s, more than the 7.5 s trip.
                Frames.Step(40);
                Assert.Equal(20, to.CountItems("$item_wood"));
                Assert.Null(GUI.FindText("ETA"));

                // Switched to auto, the route sends what is stocked again 30 s after the last run.
                from.AddItem("Stone", 10);
                Hands.Click("Auto: OFF");
                Assert.NotNull(GUI.FindText("Auto: ON"));
                // 20 frames (5 s) after switching, the stone is still there, so switching to auto
                // sends nothing by itself.
                Frames.Step(20);
                Assert.Equal(10, from.CountItems("$item_stone"));
                // 120 more frames (30 s) and the stone has gone and arrived.
                Frames.Step(120);
                Assert.Equal(0, from.CountItems("$item_stone"));
                Assert.Equal(10, to.CountItems("$item_stone"));

                Hands.Click("Delete");
                Assert.NotNull(GUI.FindText("No cargo routes configured"));
                from.AddItem("Stone", 5);
                // 140 frames (35 s) is longer than one auto period, and the stone stays: the
                // deleted route no longer runs.
                Frames.Step(140);
                Assert.Equal(5, from.CountItems("$item_stone"));
            }
            finally
            {
                Frames.FrameSeconds = frame;
                TramNodePanel.Close();
            }
        }

        [Fact]
        public void TheFilterPicksTheCargoCoresStayAndAMissingDestinationSendsItBack()
        {
            Vector3 spot = Game.Spot();
            float frame = Frames.FrameSeconds;
            try
            {
                TramNode origin = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
                TramNode dest = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
                Hands.Link(origin, dest);
                Inventory from = origin.GetComponent<Container>().GetInventory();
                from.AddItem("Wood", 10);
                from.AddItem("SurtlingCore", 3);
                Hands.Open(origin, "Routes");
                Choose("Mode: Manual", "Mode: Auto (30s)", "Mode: Manual");
                Choose("Ore & Metals", s_filters);
                Hands.Click("+ Establish Route");
                Assert.NotNull(GUI.FindText("Filter: Ore & Metals"));

                Hands.Click("Send Now");
                // Only wood and surtling cores are stocked; neither matches Ore & Metals, so
                // nothing leaves.
                Assert.NotNull(GUI.FindText("No cargo matching filter in dock store."));
                Assert.Equal(10, from.CountItems("$item_wood"));

                from.AddItem("Iron", 6);
                Hands.Click("Send Now");
                Assert.Equal(0, from.CountItems("$item_iron"));
                Assert.Equal(10, from.CountItems("$item_wood"));
                // Iron goes; wood and surtling cores stay behind under this filter.
                Assert.Equal(3, from.CountItems("$item_surtlingcore"));

                // The destination is torn down while the iron is on its way: it comes home once
                // the store, filled up meanwhile, has room.
                from.AddItem("Stone", 300);
                dest.GetComponent<WearNTear>().Remove();
                Frames.FrameSeconds = 0.25f;
                Frames.Step(40);
                // Ten seconds on, the iron has still not come back into the full store.
                Assert.Equal(0, from.CountItems("$item_iron"));
                from.RemoveItem("$item_stone", 300);
                Frames.Step(80);
                // Twenty seconds after the stone is cleared the iron is home and no ETA remains.
                Assert.Equal(6, from.CountItems("$item_iron"));
                Assert.Null(GUI.FindText("ETA"));
            }
            finally
            {
                Frames.FrameSeconds = frame;
                TramNodePanel.Close();
            }
        }

        [Fact]
        public void ARouteIntoAnUnloadedStoreFillsItsOwnSlotsAndQueuesTheRest()
        {
            Vector3 spot = Game.Spot();
            float frame = Frames.FrameSeconds;
            try
            {
                TramNode origin = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
                TramNode dest = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
                Hands.Link(origin, dest);
                // Six stacks put in by hand, then the destination unloads: its 4 by 2 store has two
                // slots left for the seven stacks on their way.
                dest.GetComponent<Container>().GetInventory().AddItem("Stone", 300);
                ZDO destZdo = dest.Zdo;
                // Destroying the object unloads the destination while its ZDO is kept, to be
                // loaded again below.
                Object.Destroy(dest.gameObject);
                // 350 wood is seven stacks of 50.
                origin.GetComponent<Container>().GetInventory().AddItem("Wood", 350);
                Hands.Open(origin, "Routes");
                Choose("Mode: Manual", "Mode: Auto (30s)", "Mode: Manual");
                Choose("All Cargo", s_filters);
                Hands.Click("+ Establish Route");
                Hands.Click("Send Now");
                Frames.FrameSeconds = 0.25f;
                Frames.Step(40);
                // After 10 s the ETA still shows, as the wood that did not fit stays queued.
                Assert.NotNull(GUI.FindText("ETA"));

                // Loading the object again from the kept ZDO shows what was written while it was
                // unloaded: the stone untouched and 100 wood, two stacks of 50, filling the last
                // two of 8 slots.
                Inventory to = ZNetScene.instance.CreateObject(destZdo).GetComponent<Container>().GetInventory();
                Assert.Equal(300, to.CountItems("$item_stone"));
                Assert.Equal(100, to.CountItems("$item_wood"));
                Assert.Equal(8, to.GetAllItems().Count);
            }
            finally
            {
                Frames.FrameSeconds = frame;
                TramNodePanel.Close();
            }
        }

        [Fact]
        public void AFullQueueOfShipmentsTakesNothingMoreFromTheStore()
        {
            Vector3 spot = Game.Spot();
            float frame = Frames.FrameSeconds;
            try
            {
                TramNode origin = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
                TramNode dest = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(60f, 0f, 5f));
                Hands.Link(origin, dest);
                Inventory from = origin.GetComponent<Container>().GetInventory();
                Inventory to = dest.GetComponent<Container>().GetInventory();
                // The destination is full of stone, so each wood sent on auto waits on the way.
                to.AddItem("Stone", 400);
                Hands.Open(origin, "Routes");
                Choose("Mode: Auto (30s)", "Mode: Auto (30s)", "Mode: Manual");
                Choose("All Cargo", s_filters);
                Hands.Click("+ Establish Route");
                // The panel is closed so auto runs with no panel open.
                TramNodePanel.Close();
                // Seven frames of 5 s are 35 s per loop, longer than the 30 s auto period, so each
                // wood added gets its own run.
                Frames.FrameSeconds = 5f;
                for (int i = 0; i < 33; i++)
                {
                    from.AddItem("Wood", 1);
                    Frames.Step(7);
                }
                // The 33rd wood finds 32 shipments waiting and stays; with room, all of it arrives.
                Assert.Equal(1, from.CountItems("$item_wood"));
                to.RemoveItem("$item_stone", 400);
                // Ten frames of 5 s give the 32 queued shipments and the last wood 50 s to arrive.
                Frames.Step(10);
                Assert.Equal(33, to.CountItems("$item_wood"));
            }
            finally
            {
                Frames.FrameSeconds = frame;
                TramNodePanel.Close();
            }
        }

        /// <summary>
        /// The filter button's choices in cycle order; Choose searches these for whichever one is
        /// showing.
        /// </summary>
        private static readonly string[] s_filters =
            { "All Cargo", "Ore & Metals", "Wood & Stone", "Food & Crops", "Valuables (Coins/Gems)" };

        // The creator's choices cycle on each click and stay as the last panel left them, so the
        // choice shown is clicked until it is the wanted one.
        private static void Choose(string choice, params string[] cycle)
        {
            // Bounded by the cycle's length, so a choice never offered ends the loop and fails the
            // assertion with the panel dump.
            for (int i = 0; i < cycle.Length && !ShowsButton(choice); i++)
            {
                // Array.Find returns the first entry shown as a button, the current choice, and
                // clicking it moves to the next.
                Hands.Click(System.Array.Find(cycle, ShowsButton));
            }
            Assert.True(ShowsButton(choice), "the creator does not offer '" + choice + "':\n" + GUI.Dump());
        }

        private static bool ShowsButton(string text)
        {
            GUI.Entry e = GUI.FindText(text);
            // Only a button counts, so a label with the same text is not mistaken for the current
            // choice.
            return e != null && e.Kind == "Button";
        }
    }
}
