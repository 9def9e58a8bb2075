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
        /// Rename does.
        /// </summary>
        private static TramNode Line(Vector3 spot)
        {
            World.Give("BlackMarble", 40);
            World.Give("Copper", 20);
            World.Give("SurtlingCore", 8 + 5 + 1);
            World.Give("BronzeNails", 4);
            World.Give("Wood", 10);
            World.Give("Iron", 4 + 20);
            World.Give("Chain", 2);
            World.Give("FineWood", 30);
            World.Give("TrollHide", 10);
            GameObject[] placed = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                World.LocalPlayer.transform.position = spot + new Vector3(50f * i, 0f, 0f);
                string prefab = i == 1 ? TramPiece.PylonPrefab : TramPiece.DepotPrefab;
                placed[i] = World.Place(prefab, spot + new Vector3(50f * i, 0f, 5f), Quaternion.identity);
                Assert.True(placed[i] != null, World.LastPlaceProblem);
            }
            // The Hammer put away, so its placement ghost does not stand in a cable's way.
            World.LocalPlayer.ExitPlaceMode();
            World.LocalPlayer.transform.position = spot;
            Frames.Step(2);
            TramNode near = placed[0].GetComponent<TramNode>();
            TramNode pylon = placed[1].GetComponent<TramNode>();
            TramNode far = placed[2].GetComponent<TramNode>();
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
