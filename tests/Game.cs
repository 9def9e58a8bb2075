using System;
using System.IO;
using System.Linq;
using BepInEx;
using DvergrSkyTram;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrSkyTram.Tests
{
    /// <summary>
    /// One game for the whole run, as the plug-in lives once per game session: the stand-in world
    /// is started as a host with a local player, the plug-in is added to a GameObject as BepInEx
    /// adds it (so Unity's Awake runs), Jotunn's vanilla-prefabs event is raised, and frames run.
    /// The plug-in keeps static state for the session, so every test shares this one and works at
    /// its own spot of the world.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public static DvergrSkyTramPlugin Plugin { get; private set; }
        public static string ConfigDir { get; private set; }
        public static int WebPort { get; private set; }
        static int s_spots;

        public Game()
        {
            ConfigDir = Path.Combine(Path.GetTempPath(), "skytram-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            Paths.PluginPath = AppContext.BaseDirectory;
            // A free port for the landing-spot page, so that runs side by side do not collide.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            WebPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(Path.Combine(ConfigDir, DvergrSkyTramPlugin.PluginGUID + ".cfg"),
                "[4 - Models]\nWebPort = " + WebPort + "\n");
            World.Start();
            Load();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Frames.Step(5);
        }

        /// <summary>Adds the plug-in to a GameObject, as BepInEx does; Unity runs its Awake.</summary>
        public static void Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DvergrSkyTramPlugin>();
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            World.Stop();
        }

        /// <summary>A fresh corner of the world, 5 km from any other test's, with the player on it.</summary>
        public static Vector3 Spot()
        {
            s_spots++;
            Vector3 spot = new Vector3(5000f * s_spots, 0f, 0f);
            World.LocalPlayer.transform.position = spot;
            return spot;
        }

        /// <summary>
        /// A fresh spot and one frame: a panel or store left open elsewhere closes as the player
        /// walks away from it.
        /// </summary>
        public static Vector3 Arrive()
        {
            Vector3 spot = Spot();
            Frames.Step(1);
            return spot;
        }
    }

    /// <summary>
    /// The player's hands, shared by the test classes: building a piece from the pockets, using
    /// a node's panel and clicking its buttons by their text.
    /// </summary>
    public static class Hands
    {
        /// <summary>
        /// Places a piece as the player does, paying what the Hammer asks for it, then puts the
        /// Hammer away, so its placement ghost does not stand in a cable's way.
        /// </summary>
        public static GameObject Build(string prefab, Vector3 at)
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            Piece piece = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.GetPiece(prefab);
            foreach (Piece.Requirement need in piece.m_resources)
            {
                Assert.True(World.Give(need.m_resItem.gameObject.name, need.m_amount), "the pockets are full");
            }
            GameObject placed = World.Place(prefab, at, Quaternion.identity);
            Assert.True(placed != null, prefab + ": " + World.LastPlaceProblem);
            World.LocalPlayer.ExitPlaceMode();
            Frames.Step(2);
            return placed;
        }

        public static TramNode BuildNode(string prefab, Vector3 at)
        {
            return Build(prefab, at).GetComponent<TramNode>();
        }

        /// <summary>Uses the node, which opens its panel, and clicks a tab or button on it.</summary>
        public static void Open(TramNode node, string click)
        {
            node.Interact(World.LocalPlayer, false, false);
            Frames.Step(1);
            Click(click);
        }

        // A click lands on the next frame's pass, and that pass still draws the old state.
        public static void Click(string text)
        {
            Assert.True(GUI.ClickText(text), "no control shows '" + text + "':\n" + GUI.Dump());
            Frames.Step(2);
        }

        // Clicks the button with this text on the panel row whose label starts with `row`.
        public static void ClickRow(string row, string button)
        {
            GUI.Entry hit = GUI.Drawn.Where(l => l.Kind == "Label" && GUI.StripTags(l.Text).StartsWith(row))
                .Select(l => GUI.Drawn.FirstOrDefault(e => e.Kind == "Button" && e.Text == button && Mathf.Abs(e.Rect.y - l.Rect.y) < 6f))
                .FirstOrDefault(e => e != null);
            Assert.True(hit != null, "no " + button + " button on a row '" + row + "':\n" + GUI.Dump());
            GUI.QueueClick(hit.Visible.center);
        }

        // Strings the cable from the first depot's panel when the placement did not already.
        public static void Link(TramNode from, TramNode to)
        {
            if (!from.HasEdgeTo(to.Id))
            {
                try
                {
                    Open(from, "Link");
                }
                finally
                {
                    TramNodePanel.Close();
                }
            }
            Assert.True(from.HasEdgeTo(to.Id) && to.HasEdgeTo(from.Id), "no cable between the depots");
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
