using System;
using System.IO;
using System.Threading;
using BepInEx;
using DvergrSkyTram;
using Jotunn.Managers;
using StandIn;
using UnityEngine;

namespace DvergrSkyTram.Example
{
    /// <summary>
    /// Does the host's part and no more: starts the stand-in world as a host with a local player,
    /// loads the plug-in as BepInEx does, raises Jotunn's vanilla-prefabs event, runs frames at
    /// about 60 a second until Ctrl+C (or --frames N), then destroys the plug-in so OnDestroy runs.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = -1;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames")
                {
                    frames = int.Parse(args[i + 1]);
                }
            }

            // BepInEx's plug-in and config folders are this program's own output folder, so the
            // plug-in finds its models and icons beside its DLL and writes its .cfg there.
            string here = AppContext.BaseDirectory;
            Paths.PluginPath = here;
            Paths.ConfigPath = Path.Combine(here, "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            bool stop = false;
            System.Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop = true;
            };

            World.Start();
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<DvergrSkyTramPlugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();

            for (int n = 0; !stop && (frames < 0 || n < frames); n++)
            {
                Frames.Step();
                Thread.Sleep(16);
            }

            UnityEngine.Object.DestroyImmediate(manager);
            World.Stop();
            System.Console.WriteLine("Stopped.");
            return 0;
        }
    }
}
