using System.IO;
using System.Linq;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    [Collection("game")]
    public class PluginTests
    {
        [Fact]
        public void AwakeBindsTheSettingsAndPutsTheFivePiecesOnTheHammer()
        {
            string cfg = File.ReadAllText(Path.Combine(Game.ConfigDir, DvergrSkyTramPlugin.PluginGUID + ".cfg"));
            Assert.Contains("[1 - General]", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("WebPort = " + Game.WebPort, cfg);
            Assert.Contains("TramSpeed = 8", cfg);

            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            string[] names = table.m_pieces.Select(p => p.name).ToArray();
            Assert.Contains(TramPiece.DepotPrefab, names);
            Assert.Contains(TramPiece.Dock4Prefab, names);
            Assert.Contains(TramPiece.PowerPrefab, names);
            Assert.Contains(TramPiece.PylonPrefab, names);
            Assert.Contains(TramPiece.RelayPrefab, names);
        }
    }
}
