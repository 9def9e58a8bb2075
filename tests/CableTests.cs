using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// Cables between nodes: strung and cut from the node panel (TramRpc.RequestLink/RequestUnlink
    /// and the server's RPC_Link/RPC_Unlink), the refusals the player is told, the lines
    /// TramNetwork draws, and TramNode.RepairEdges.
    /// </summary>
    [Collection("game")]
    public class CableTests
    {
        [Fact]
        public void PanelCutsAndStringsACableOnBothEndsAndTheCableIsDrawn()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot + new Vector3(3f, 0f, 0f));
            // Placing the pylon in reach strings the first cable (the build guide asks the same RPC).
            TramNode pylon = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(60f, 0f, 0f));
            Assert.True(depot.HasEdgeTo(pylon.Id) && pylon.HasEdgeTo(depot.Id), "placing the pylon in reach strung no cable");
            int said = player.m_messages.Count;

            depot.Interact(player, false, false);
            Frames.Step(1);
            Hands.ClickRow("Tram Pylon", "Unlink");
            Frames.Step(15);
            Assert.False(depot.HasEdgeTo(pylon.Id));
            Assert.False(pylon.HasEdgeTo(depot.Id));
            Assert.Null(CableLine(depot.Anchor, pylon.Anchor));

            Hands.ClickRow("Tram Pylon", "Link");
            Frames.Step(15);
            Assert.True(depot.HasEdgeTo(pylon.Id));
            Assert.True(pylon.HasEdgeTo(depot.Id));
            Assert.Equal(pylon.Anchor, depot.EdgePosition(0));
            Assert.Equal(depot.Anchor, pylon.EdgePosition(0));
            Assert.NotNull(CableLine(depot.Anchor, pylon.Anchor));
            GUI.ClickText("Close");
            Frames.Step(1);
            // Nothing was refused, so the player is told nothing (no "There is already a cable there.").
            Assert.True(player.m_messages.Count == said, "the player was told: " + player.LastMessage());
        }

        [Fact]
        public void RefusedCablesAreToldToThePlayerAndLeaveNoCable()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;

            // Too far: 150 m is past the 120 m span. The panel offers only towers in reach, so this
            // is the request a client with a longer span setting sends; the host refuses it.
            TramNode near = Hands.BuildNode(TramPiece.PylonPrefab, spot);
            TramNode far = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(150f, 0f, 0f));
            TramRpc.RequestLink(near.Id, far.Id);
            Assert.Equal("That is 150 m away; the limit is 120 m.", player.LastMessage());

            // Blocked: a pylon stands on the line from the depot to the far pylon, which the
            // panel marks but still offers.
            Vector3 row = spot + new Vector3(0f, 0f, 400f);
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, row);
            Hands.BuildNode(TramPiece.PylonPrefab, row + new Vector3(30f, 0f, 0f));
            TramNode behind = Hands.BuildNode(TramPiece.PylonPrefab, row + new Vector3(60f, 0f, 0f));
            player.transform.position = row;
            depot.Interact(player, false, false);
            Frames.Step(1);
            Assert.NotNull(GUI.FindText("blocked"));
            Hands.ClickRow("Tram Pylon", "Link");
            Frames.Step(1);
            GUI.ClickText("Close");
            Frames.Step(1);
            Assert.Equal("The line is blocked. A cable cannot pass through rock or a building.", player.LastMessage());

            // Neither refused cable is kept on either end.
            Assert.False(near.HasEdgeTo(far.Id), "the cable refused as too long was kept");
            Assert.False(far.HasEdgeTo(near.Id));
            Assert.False(depot.HasEdgeTo(behind.Id), "the cable refused as blocked was kept");
            Assert.False(behind.HasEdgeTo(depot.Id));
        }

        [Fact]
        public void AFullPylonRefusesAnotherCableAndThePlayerIsTold()
        {
            Vector3 spot = Game.Arrive();
            Player player = World.LocalPlayer;
            TramNode first = Hands.BuildNode(TramPiece.PylonPrefab, spot);
            Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(40f, 0f, 0f));
            int was = DvergrSkyTramPlugin.MaxLinksPerNode.Value;
            try
            {
                // One cable per node: the first pylon is full, and a new pylon placed beside it asks
                // for a cable to it.
                DvergrSkyTramPlugin.MaxLinksPerNode.Value = 1;
                TramNode late = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(-40f, 0f, 0f));
                Assert.Equal("That pole already holds all the cables it can take.", player.LastMessage());
                // No half cable on either pole, counted past the cap.
                Assert.Equal(0, late.Zdo.GetInt(TramNode.KeyEdges));
                Assert.Equal(1, first.Zdo.GetInt(TramNode.KeyEdges));
            }
            finally
            {
                DvergrSkyTramPlugin.MaxLinksPerNode.Value = was;
            }
        }

        [Fact]
        public void RepairEdgesRebindsACableToTheNodeStandingWhereItsFarEndWas()
        {
            Vector3 spot = Game.Arrive();
            TramNode a = Hands.BuildNode(TramPiece.PylonPrefab, spot);
            TramNode b = Hands.BuildNode(TramPiece.PylonPrefab, spot + new Vector3(40f, 0f, 0f));
            Assert.True(a.HasEdgeTo(b.Id), "placing the pylon in reach strung no cable");

            // The world as saved: a's cable names the pole that stood where b stands now (since
            // rebuilt under a new id), and b has no cable back.
            ZDOID gone = new ZDOID(ZDOMan.instance.GetMyID(), 987654321u);
            a.Zdo.Set(TramNode.KeyEdge(0), gone);
            b.Zdo.Set(TramNode.KeyEdges, 0);
            // A new session: the repair has not run yet.
            typeof(TramNode).GetField("s_edgesRepaired", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Frames.Step(1);

            Assert.Equal(b.Id, a.EdgeTarget(0));
            Assert.Equal(b.Anchor, a.EdgePosition(0));
            Assert.True(b.HasEdgeTo(a.Id));
        }

        // The drawn cable line between two points, either way round, or null.
        private static LineRenderer CableLine(Vector3 a, Vector3 b)
        {
            return Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.name == "cable" && l.enabled && l.positionCount > 1
                && ((Near(l.GetPosition(0), a) && Near(l.GetPosition(l.positionCount - 1), b))
                    || (Near(l.GetPosition(0), b) && Near(l.GetPosition(l.positionCount - 1), a))));
        }

        private static bool Near(Vector3 p, Vector3 q)
        {
            return (p - q).magnitude < 0.01f;
        }
    }
}
