using System.Net.Http;
using MyMods;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    [Collection("game")]
    public class BoardTests
    {
        /// <summary>
        /// The hall's "tram" tab follows the network: an airship built at one depot from its panel
        /// shows docked there, and once sent from the panel, flying to the other depot. The hall
        /// redraws a board every 60 s of game time, so one long frame stands for that wait.
        /// </summary>
        [Fact]
        public void TheHallsTramTabShowsAnAirshipDockedAndThenFlyingToTheOtherDepot()
        {
            Vector3 spot = Game.Spot();
            Assert.Equal("Sky-Tram", HallMonitor.Title(DvergrSkyTramPlugin.BoardTab));
            TramNode near = Line(spot);

            near.Interact(World.LocalPlayer, false, false);
            Frames.Step(1);
            Assert.True(GUI.ClickText("Ship"));
            Frames.Step(1);
            Assert.True(GUI.ClickText("Build"));
            Frames.Step(2);
            AHallMinute();
            Assert.Contains("\nSmall airship   docked at Near Dock   ", HallMonitor.Board(DvergrSkyTramPlugin.BoardTab));

            Assert.True(GUI.ClickText("Send"));
            Frames.Step(2);
            AHallMinute();
            Assert.Contains("\nSmall airship   flying to Far Dock", HallMonitor.Board(DvergrSkyTramPlugin.BoardTab));
            Assert.True(GUI.ClickText("Close"));
            Frames.Step(1);

            // The landing-spot page carries the hall's navigation bar with its own entry marked.
            string page = LandingPage();
            Assert.Contains(MyMods.Web.WebNav.Html("skytram"), page);
            Assert.Contains(" class=\"here\">Sky-Tram</a>", page);
        }

        /// <summary>
        /// The near one of two depots 100 m apart with a pylon between, placed from the Hammer
        /// with just the materials they cost, cabled as the panel's Link does and named as its
        /// Rename does; the pockets also hold an airship's cost and one trip's core.
        /// </summary>
        private static TramNode Line(Vector3 spot)
        {
            Terminal.GiveAll(Terminal.ShipCost + ",SurtlingCore:1");
            TramNode near = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(0f, 0f, 5f));
            TramNode pylon = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(50f, 0f, 5f));
            TramNode far = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(100f, 0f, 5f));
            TramRpc.RequestLink(near.Id, pylon.Id);
            TramRpc.RequestLink(pylon.Id, far.Id);
            TramRpc.RequestName(near.Id, "Near Dock");
            TramRpc.RequestName(far.Id, "Far Dock");
            Frames.Step(2);
            return near;
        }

        private static string LandingPage()
        {
            using HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
            return http.GetStringAsync("http://127.0.0.1:" + Game.WebPort + "/").GetAwaiter().GetResult();
        }

        /// <summary>One frame a minute long, after which the hall has drawn every board again.</summary>
        private static void AHallMinute()
        {
            float frame = Frames.FrameSeconds;
            Frames.FrameSeconds = 61f;
            try
            {
                Frames.Step(1);
            }
            finally
            {
                Frames.FrameSeconds = frame;
            }
        }
    }
}
