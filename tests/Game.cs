using System;
using System.IO;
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
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
