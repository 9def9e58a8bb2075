using System;
using System.Collections.Generic;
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
    /// The player's hands, shared by the test classes: building pieces from the pockets, using a
    /// node's panel and clicking its buttons by their text, and the items they carry.
    /// </summary>
    public static class Hands
    {
        /// <summary>What the depot charges for an airship, by default.</summary>
        public const string ShipCost = "FineWood:30,Iron:20,TrollHide:10,SurtlingCore:5";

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

        /// <summary>Walks up to a node and uses it, which opens its panel.</summary>
        public static void Use(TramNode node)
        {
            World.LocalPlayer.transform.position = node.transform.position + new Vector3(0f, 0f, -3f);
            Assert.True(node.Interact(World.LocalPlayer, false, false));
            Frames.Step(1);
            Assert.True(TramNodePanel.IsOpen);
        }

        /// <summary>Uses the node, which opens its panel, and clicks a tab or button on it.</summary>
        public static void Open(TramNode node, string click)
        {
            Use(node);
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

        /// <summary>
        /// A tab, or with `onPage` a choice on the page below the tabs (a hull), by its exact
        /// label; the chosen one is drawn in brackets.
        /// </summary>
        public static void Pick(string label, bool onPage = false)
        {
            if (Button("[" + label + "]", onPage) != null)
            {
                return;
            }
            GUI.Entry button = Button(label, onPage);
            Assert.True(button != null, "no '" + label + "' on the panel:\n" + GUI.Dump());
            GUI.QueueClick(button.Visible.center);
            Frames.Step(1);
        }

        /// <summary>The first (or last) button drawn with exactly this text: the tabs come before the page.</summary>
        private static GUI.Entry Button(string text, bool last = false)
        {
            Func<GUI.Entry, bool> match = e => e.Kind == "Button" && e.Text == text;
            return last ? GUI.Drawn.LastOrDefault(match) : GUI.Drawn.FirstOrDefault(match);
        }

        /// <summary>Types into the panel's name field.</summary>
        public static void Type(string text)
        {
            GUI.Entry field = GUI.Drawn.First(e => e.Kind == "TextField");
            GUI.QueueClick(field.Visible.center);
            GUI.QueueText(text);
            Frames.Step(1);
        }

        /// <summary>The "Place here" button on the storage row of this ship.</summary>
        public static void ClickPlace(ZDOID ship)
        {
            List<TramYard.KeptShip> stored = new List<TramYard.KeptShip>();
            TramYard.FillStored(stored);
            int row = stored.FindIndex(k => k.Id == ship);
            GUI.Entry[] buttons = GUI.Drawn.Where(e => e.Kind == "Button" && e.Text == "Place here").ToArray();
            Assert.True(row >= 0 && row < buttons.Length, "the ship is not on the storage list:\n" + GUI.Dump());
            GUI.QueueClick(buttons[row].Visible.center);
            Frames.Step(1);
        }

        public static bool Shows(string text)
        {
            return GUI.FindText(text) != null;
        }

        /// <summary>Puts "Prefab:amount,..." in the pockets.</summary>
        public static void GiveAll(string cost)
        {
            foreach (string pair in cost.Split(','))
            {
                string[] kv = pair.Split(':');
                Assert.True(World.Give(kv[0], int.Parse(kv[1])), "the pockets are full");
            }
        }

        public static int Pockets(string prefab)
        {
            return World.LocalPlayer.GetInventory().CountItems(NameOf(prefab));
        }

        /// <summary>Drops every one of these the player carries.</summary>
        public static void Empty(string prefab)
        {
            Inventory pockets = World.LocalPlayer.GetInventory();
            pockets.RemoveItem(NameOf(prefab), pockets.CountItems(NameOf(prefab)));
        }

        /// <summary>Moves items from the pockets into an opened chest or hold.</summary>
        public static void Stow(Container box, string prefab, int amount)
        {
            Assert.True(Pockets(prefab) >= amount);
            World.LocalPlayer.GetInventory().RemoveItem(NameOf(prefab), amount);
            Assert.True(box.GetInventory().AddItem(prefab, amount));
        }

        public static int Count(Container box, string prefab)
        {
            return box.GetInventory().CountItems(NameOf(prefab));
        }

        public static string NameOf(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        /// <summary>Builds a small airship from the depot's panel and closes the panel.</summary>
        public static TramShip BuildShip(TramNode depot)
        {
            GiveAll(ShipCost);
            Use(depot);
            Pick("Ship");
            Pick("Small airship", true);
            Click("Build");
            TramShip ship = TramShip.Find(depot.ParkedId());
            Assert.True(ship != null, "no airship was built:\n" + GUI.Dump());
            Click("Close");
            return ship;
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

        /// <summary>
        /// Two depots 200 m apart with a pylon halfway, cabled as the panels' Link buttons ask
        /// (whatever the Hammer strung as they went up).
        /// </summary>
        public static TramNode Line(Vector3 spot, out TramNode pylon, out TramNode far)
        {
            TramNode depot = BuildNode(TramPiece.DepotPrefab, spot);
            pylon = BuildNode(TramPiece.PylonPrefab, spot + new Vector3(100f, 0f, 0f));
            far = BuildNode(TramPiece.DepotPrefab, spot + new Vector3(200f, 0f, 0f));
            TramRpc.RequestLink(depot.Id, pylon.Id);
            TramRpc.RequestLink(pylon.Id, far.Id);
            Assert.True(pylon.HasEdgeTo(depot.Id) && pylon.HasEdgeTo(far.Id), World.LocalPlayer.m_messages.LastOrDefault());
            return depot;
        }

        /// <summary>
        /// Runs half-second frames until `done` holds, so a flight of a few hundred metres takes
        /// a few dozen frames; the frame length is put back afterwards.
        /// </summary>
        public static void RunUntil(Func<bool> done, Action each = null)
        {
            float was = Frames.FrameSeconds;
            Frames.FrameSeconds = 0.5f;
            try
            {
                for (int i = 0; i < 200 && !done(); i++)
                {
                    Frames.Step(1);
                    if (each != null)
                    {
                        each();
                    }
                }
            }
            finally
            {
                Frames.FrameSeconds = was;
            }
            Assert.True(done(), "still waiting after 100 s of game time");
        }

        /// <summary>Puts the player back on their feet with no screen open, for the next test.</summary>
        public static void Leave()
        {
            TramNodePanel.Close();
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
            World.LocalPlayer.AttachStop();
            Frames.Step(1);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
