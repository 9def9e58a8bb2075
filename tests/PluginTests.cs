/*
 * Exercises the plug-in's life cycle: Awake binds its config and puts the tram pieces on the
 * Hammer. OnDestroy removes its Harmony patches, closes the panel and stops the web page, and
 * loading it again brings them back. A disabled config is checked in child processes, because it
 * cannot share the running game. Child copies the test output into a temp folder of its own,
 * writes the .cfg there and runs the example host with dotnet. It gathers the host's stdout and
 * stderr from async events under locks, and kills the process and deletes the folder on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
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
            // The .cfg is read back from disk, so these checks show that Awake wrote the bound
            // settings and their values out to the file.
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

        [Fact]
        public async Task OnDestroyStopsThePagePatchesAndPanelAndTheHostCanLoadItAgain()
        {
            Vector3 spot = Game.Spot();
            TramNode depot = Hands.BuildNode(TramPiece.DepotPrefab, spot);
            Hands.Use(depot);
            // The state page is served on the loopback address at the configured web port.
            string page = "http://127.0.0.1:" + Game.WebPort + "/state";
            using HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
            Assert.True(TramNodePanel.IsOpen);
            Assert.NotEmpty(Patched());
            // GetStringAsync throws on failure, so awaiting it is itself the check that the page
            // answers.
            await http.GetStringAsync(page);

            // DestroyImmediate runs the plug-in's OnDestroy at once instead of at the end of the
            // frame, so the checks below see its effect straight away.
            UnityEngine.Object.DestroyImmediate(Game.Plugin.gameObject);
            try
            {
                Assert.False(TramNodePanel.IsOpen);
                Assert.Empty(Patched());
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(page));
            }
            finally
            {
                // The plug-in is loaded again even when an assert fails, so later tests in the
                // collection still find it running.
                Game.Load();
                StandIn.Frames.Step(1);
            }
            Assert.NotEmpty(Patched());
            await http.GetStringAsync(page);
        }

        /// <summary>
        /// Lists every method Harmony has patched where the plug-in's GUID is among the patch
        /// owners.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> Patched()
        {
            return HarmonyLib.Harmony.GetAllPatchedMethods()
                .Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(DvergrSkyTramPlugin.PluginGUID));
        }

        /// <summary>
        /// A disabled load cannot share the running game, so this runs the example host twice in
        /// child processes, each from its own folder with its own .cfg and a free port: once with
        /// FreeBuild on (the page answers while it runs) and once with Enabled = false (nothing
        /// starts). Both end through OnDestroy without an error.
        /// </summary>
        [Fact]
        public async Task TheExampleHostRunsThePluginAndADisabledConfigLeavesItOff()
        {
            // Each host gets its own free port so the two can run side by side.
            int onPort = FreePort();
            int offPort = FreePort();
            using Child on = Child.Start("[1 - General]\nFreeBuild = true\n\n[4 - Models]\nWebPort = " + onPort + "\n", 300);
            using Child off = Child.Start("[1 - General]\nEnabled = false\n\n[4 - Models]\nWebPort = " + offPort + "\n", 300);
            using HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };

            // While the hosts run: the disabled one's page is shut; the other answers with the four
            // quay pads.
            Assert.True(off.WaitFor("Dvergr Sky-Tram is disabled in config."), off.Output);
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("http://127.0.0.1:" + offPort + "/state"));
            // The off host is still running, so the refused request shows that its page never
            // started, not that the process had already ended.
            Assert.False(off.Process.HasExited);
            string state = null;
            // Polls every 100 ms until the page answers or the host exits; a refused connection
            // and the client timeout, which shows up as TaskCanceledException, both just mean to
            // try again.
            while (state == null && !on.Process.HasExited)
            {
                try
                {
                    state = await http.GetStringAsync("http://127.0.0.1:" + onPort + "/state");
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    await Task.Delay(100);
                }
            }
            // The state must be an object whose "pads" holds exactly four bracketed lists of
            // numbers: the first list plus {3} more.
            Assert.Matches(@"^\{""pads"":\[\[[-0-9.,]+\](,\[[-0-9.,]+\]){3}\]\}$", state);

            // Both hosts run their 300 frames and end on their own; the checks below read their
            // complete output.
            on.Finish();
            off.Finish();
            Assert.Contains("Dvergr Sky-Tram v" + DvergrSkyTramPlugin.PluginVersion + " loaded.", on.Output);
            Assert.Contains("pieces are on the Hammer", on.Output);
            // FreeBuild waives the pieces' costs.
            Assert.Contains("FreeBuild is on, so DepotCost has no material cost.", on.Output);
            // OnDestroy ran on both paths without an error (the stand-in reports one on stderr).
            Assert.Equal(0, on.Process.ExitCode);
            Assert.Equal(0, off.Process.ExitCode);
            Assert.Equal("", on.Errors);
            Assert.Equal("", off.Errors);

            // Disabled: the settings are still all bound, and the plug-in said that one line only.
            string offCfg = File.ReadAllText(Path.Combine(off.Folder, "config", DvergrSkyTramPlugin.PluginGUID + ".cfg"));
            Assert.Contains("Enabled = false", offCfg);
            Assert.Contains("TramSpeed = 8", offCfg);
            Assert.Contains("WebPort = " + offPort, offCfg);
            // Exactly one output line may carry the plug-in's log tag, the disabled notice awaited
            // above.
            Assert.Single(off.Output.Split('\n'), line => line.Contains(":Dvergr Sky-Tram]"));
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose a free loopback port, which is read back and
            // released for the host to take.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The example host (built beside the tests, as they reference it) copied with the plug-in,
        /// its models and icons into a folder of its own, whose config/ gets the given .cfg, and run
        /// there with `dotnet Example.dll --frames N`.
        /// </summary>
        private sealed class Child : IDisposable
        {
            /// <summary>
            /// Output lines arrive on async event threads, so both lists are only read and written
            /// under their own lock.
            /// </summary>
            private readonly List<string> m_out = new List<string>();
            private readonly List<string> m_err = new List<string>();

            public Process Process { get; private set; }
            public string Folder { get; private set; }

            public string Output
            {
                get { lock (m_out) { return string.Join("\n", m_out); } }
            }

            public string Errors
            {
                get { lock (m_err) { return string.Join("\n", m_err); } }
            }

            public static Child Start(string cfg, int frames)
            {
                Child child = new Child();
                // A GUID in "N" format gives every child a folder name no other run can share.
                child.Folder = Path.Combine(Path.GetTempPath(), "skytram-example-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(child.Folder, "config"));
                // Only files directly in the test output folder are copied, not its subfolders.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                {
                    File.Copy(file, Path.Combine(child.Folder, Path.GetFileName(file)));
                }
                File.WriteAllText(Path.Combine(child.Folder, "config", DvergrSkyTramPlugin.PluginGUID + ".cfg"), cfg);

                // When the tests themselves run under dotnet, that same executable starts the
                // child; otherwise "dotnet" is looked up on the path.
                string host = Environment.ProcessPath;
                if (host == null || !Path.GetFileNameWithoutExtension(host).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    host = "dotnet";
                }
                ProcessStartInfo start = new ProcessStartInfo(host)
                {
                    WorkingDirectory = child.Folder,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                // ArgumentList passes each argument as it is, so a temp path with spaces needs no
                // quoting.
                start.ArgumentList.Add(Path.Combine(child.Folder, "Example.dll"));
                start.ArgumentList.Add("--frames");
                start.ArgumentList.Add(frames.ToString());
                child.Process = new Process { StartInfo = start };
                // A null Data marks the end of the stream and is skipped.
                child.Process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (child.m_out) { child.m_out.Add(e.Data); } } };
                child.Process.ErrorDataReceived += (sender, e) => { if (e.Data != null) { lock (child.m_err) { child.m_err.Add(e.Data); } } };
                child.Process.Start();
                // Async reading has to begin after Start, or no lines are delivered.
                child.Process.BeginOutputReadLine();
                child.Process.BeginErrorReadLine();
                return child;
            }

            /// <summary>Waits (at most 30 s) until the host printed a line holding the text.</summary>
            public bool WaitFor(string text)
            {
                // Polls the gathered output every 20 ms; once the host exits or 30 s pass, the
                // output is read one last time and that result returned.
                Stopwatch clock = Stopwatch.StartNew();
                while (!Output.Contains(text))
                {
                    if (Process.HasExited || clock.Elapsed.TotalSeconds > 30)
                    {
                        return Output.Contains(text);
                    }
                    Thread.Sleep(20);
                }
                return true;
            }

            /// <summary>Waits for the host to end on its own and for the last of its output.</summary>
            public void Finish()
            {
                // The timed wait bounds how long a host may run, and the parameterless wait after
                // it makes sure the async output events have all been handled before Output is
                // read.
                Assert.True(Process.WaitForExit(60000), "the example host did not end: " + Output);
                Process.WaitForExit();
            }

            public void Dispose()
            {
                // A host still running is killed before it is disposed, so no child process
                // outlives the test.
                if (Process != null && !Process.HasExited)
                {
                    Process.Kill();
                }
                Process?.Dispose();
                try
                {
                    // An IOException while deleting the folder is ignored, so a file still in use
                    // cannot fail a test that has already passed.
                    Directory.Delete(Folder, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
