// Stand-in for the shared "hall" plug-in (com.dfghub.dfghub, namespace MyMods): the client side
// that other plug-ins file their status boards with (HallClient), the hall's monitor that shows
// the latest board per tab (HallMonitor), and the navigation bar the hall's web pages share
// (MyMods.Web.WebNav). Written plainly from how the Sky-Tram plug-in calls it.

using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;

namespace MyMods
{
    /// <summary>
    /// Boards filed by plug-ins. Each bound board is drawn on the main thread by Flush: at the
    /// first Flush after Bind, then again each time its refresh period has passed on the game
    /// clock. Each result goes to HallMonitor.
    /// </summary>
    public static class HallClient
    {
        private sealed class BoundBoard
        {
            public string Tab;
            public string Title;
            public float Period;
            public Func<string> Draw;
            // Game time the board is next drawn at; NaN means at the next Flush.
            public float NextDue = float.NaN;
        }

        private static readonly ManualLogSource s_log = new ManualLogSource("Hall");
        private static readonly List<BoundBoard> s_boards = new List<BoundBoard>();

        /// <summary>
        /// Files a board under a tab, titled, redrawn every <paramref name="seconds"/> of game time
        /// (zero or less: every Flush). Binding a tab again replaces its earlier board.
        /// </summary>
        public static void Bind(string tab, string title, int seconds, Func<string> draw)
        {
            if (string.IsNullOrEmpty(tab))
            {
                throw new ArgumentException("a board needs a tab", nameof(tab));
            }
            if (draw == null)
            {
                throw new ArgumentNullException(nameof(draw));
            }
            s_boards.RemoveAll(b => b.Tab == tab);
            s_boards.Add(new BoundBoard
            {
                Tab = tab,
                Title = title ?? tab,
                Period = Math.Max(0, seconds),
                Draw = draw,
            });
            HallMonitor.File(tab, title ?? tab);
        }

        /// <summary>Main thread, every frame: draws each board that is due and posts it.</summary>
        public static void Flush()
        {
            float now = UnityEngine.Time.time;
            // A copy, as a board's draw may bind another.
            foreach (BoundBoard board in s_boards.ToArray())
            {
                if (!float.IsNaN(board.NextDue) && now < board.NextDue)
                {
                    continue;
                }
                board.NextDue = now + board.Period;
                string text;
                try
                {
                    text = board.Draw();
                }
                catch (Exception e)
                {
                    // A failing board keeps its last text; the next try waits a full period.
                    s_log.LogError("Board '" + board.Tab + "' failed to draw: " + e);
                    continue;
                }
                HallMonitor.Post(board.Tab, board.Title, text ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// The hall's monitor: the latest board per tab. Written on the main thread by Flush and
    /// readable from any thread (the hall's web page reads it from a pool thread).
    /// </summary>
    public static class HallMonitor
    {
        private sealed class Shown
        {
            public string Title;
            public string Board;
            public float PostedAt;
        }

        private static readonly object s_lock = new object();
        // Tabs in the order they were filed, which is the order the monitor lists them.
        private static readonly List<string> s_order = new List<string>();
        private static readonly Dictionary<string, Shown> s_tabs = new Dictionary<string, Shown>();

        /// <summary>The latest board text of a tab; null when the tab is unknown or not drawn yet.</summary>
        public static string Board(string tab)
        {
            lock (s_lock)
            {
                Shown shown;
                return tab != null && s_tabs.TryGetValue(tab, out shown) ? shown.Board : null;
            }
        }

        /// <summary>The title a tab was filed with; null when unknown.</summary>
        public static string Title(string tab)
        {
            lock (s_lock)
            {
                Shown shown;
                return tab != null && s_tabs.TryGetValue(tab, out shown) ? shown.Title : null;
            }
        }

        internal static void File(string tab, string title)
        {
            lock (s_lock)
            {
                Shown shown;
                if (!s_tabs.TryGetValue(tab, out shown))
                {
                    shown = new Shown { PostedAt = float.NaN };
                    s_tabs[tab] = shown;
                    s_order.Add(tab);
                }
                shown.Title = title;
            }
        }

        internal static void Post(string tab, string title, string board)
        {
            lock (s_lock)
            {
                File(tab, title);
                Shown shown = s_tabs[tab];
                shown.Board = board;
                shown.PostedAt = UnityEngine.Time.time;
            }
        }
    }
}

namespace MyMods.Web
{
    /// <summary>
    /// The navigation bar every hall web page starts with. Called from web server pool threads,
    /// so it is built from fixed data only and touches nothing of the engine.
    /// </summary>
    public static class WebNav
    {
        // Key, label, address of each hall page, in bar order.
        private static readonly string[][] s_pages =
        {
            new[] { "hall", "Main Hall", "/" },
            new[] { "skytram", "Sky-Tram", "http://127.0.0.1:8792/" },
        };

        /// <summary>The &lt;nav class="top"&gt; fragment; the page whose key matches is marked class="here".</summary>
        public static string Html(string key)
        {
            StringBuilder html = new StringBuilder(256);
            html.Append("<nav class=\"top\"><span class=\"brand\">DFG Hub</span>");
            foreach (string[] page in s_pages)
            {
                html.Append("<a href=\"").Append(page[2]).Append('"');
                if (string.Equals(page[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    html.Append(" class=\"here\"");
                }
                html.Append('>').Append(page[1]).Append("</a>");
            }
            html.Append("</nav>");
            return html.ToString();
        }
    }
}
