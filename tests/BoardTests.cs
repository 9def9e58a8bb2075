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
        /// The hall's "tram" tab follows the network: an airship sent from the panel shows flying
        /// to the other depot. The hall redraws a board every 60 s of game time, so one long frame
        /// stands for that wait.
        /// </summary>
        [Fact]
        public void TheHallsTramTabShowsAnAirshipFlyingToTheOtherDepot()
        {
            Vector3 spot = Game.Spot();
            Assert.Equal("Sky-Tram", HallMonitor.Title(DvergrSkyTramPlugin.BoardTab));
            TramNode pylon;
            TramNode far;
            TramNode near = Hands.Line(spot, out pylon, out far);
            TramRpc.RequestName(far.Id, "Far Dock");
            Hands.BuildShip(near);
            Hands.GiveAll("SurtlingCore:1");
            Hands.Open(near, "Ship");
            Hands.Click("Send");
            AHallMinute();
            Assert.Contains("\nSmall airship   flying to Far Dock", HallMonitor.Board(DvergrSkyTramPlugin.BoardTab));
            Hands.Leave();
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
