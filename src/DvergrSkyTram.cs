/*
 * Hooks the local player's placement so the build guide always sees the held ghost, flags vent
 * ghosts that TramVent rejects, and brackets each PlacePiece call with ArmPlace before it and
 * CommitPlace after it. TramDockWeb runs a loopback HTTP listener on a background thread that
 * serves a tuning page plus JSON for dock pads, heavy rigs and power masts. POST handlers parse
 * their input on pool threads and only enqueue work in s_main; nothing changes in the game until
 * the host calls Drain. Dock pads live in TramPiece.Dock4Pads and Dock4Yaws. Format turns them
 * into config text, and TryParse reads them back for ApplySaved.
 */
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// Hands the held placement ghost to the build guide, and marks a vent ghost as invalid
/// where a vent is not allowed.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
public static class PlayerUpdatePlacementGhostPatch
{
    /// <summary>
    /// Cached reference to Player's private m_placementGhost field. It is built once for the class,
    /// not on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> s_placementGhostRef =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        // Only the local player drives the guide. Calls made for any other Player instance are
        // ignored.
        if (__instance == null || __instance != Player.m_localPlayer)
            return;

        GameObject ghost = s_placementGhostRef.Invoke(__instance);
        // The ghost goes to the guide even when it is null, and before the vent filter, so the
        // guide is told about every held piece and about holding none.
        TramBuildGuide.UpdateGhost(ghost);

        // An ordinal prefix match, so any ghost whose name starts with the vent prefab name counts
        // as a vent.
        if (ghost == null || !ghost.name.StartsWith("ELVOTIA_SkyTramVent", System.StringComparison.Ordinal))
            return;

        string reason;
        // When the vent is allowed here, the method returns and leaves the game's own highlight
        // untouched. The reason string is not used on this path.
        if (TramVent.Allows(ghost.transform.position, ZDOID.None, true, out reason))
            return;

        // This runs as a postfix, after the game's own validity pass in the same call, so it can
        // turn the highlight to invalid. A ghost without a Piece component is left as it is.
        Piece piece = ghost.GetComponent<Piece>();
        if (piece != null)
            piece.SetInvalidPlacementHeightlight(true);
    }
}

/// <summary>
/// Arms the build guide with the placed piece, the ghost and the position before the
/// piece is placed, and commits it once placement has run.
/// </summary>
[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class TramPlaceLinkPatch
{
    /// <summary>
    /// The same private ghost field, read in Prefix while PlacePiece has not yet run.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost
        = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    [HarmonyPrefix]
    public static void Prefix(Player __instance, Piece piece, Vector3 pos)
    {
        // For any other player, the guide is still armed, but with no name and no ghost, which
        // replaces whatever an earlier call left. The postfix below will not commit it.
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            TramBuildGuide.ArmPlace(null, null, pos);
            return;
        }

        GameObject ghost = s_ghost.Invoke(__instance);
        // The name is null when the piece or its GameObject is missing, and ArmPlace receives that
        // null.
        string name = piece != null && piece.gameObject != null ? piece.gameObject.name : null;
        TramBuildGuide.ArmPlace(name, ghost, pos);
    }

    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer)
            return;

        // A Harmony postfix runs whatever PlacePiece returned, so CommitPlace must work from what
        // ArmPlace stored in the prefix.
        TramBuildGuide.CommitPlace();
    }
}

/// <summary>
/// Local tuning server. Start opens the listener and its accept thread, Handle serves each request
/// on the thread pool, Drain applies queued changes on the caller's thread, and Stop shuts the
/// listener. ApplySaved loads the stored pads at any time, independent of the listener.
/// </summary>
internal static class TramDockWeb
{
    private static System.Net.HttpListener s_listener;
    private static System.Threading.Thread s_thread;
    /// <summary>
    /// Volatile because Start and Stop write this flag on one thread while Loop reads it on the
    /// accept thread.
    /// </summary>
    private static volatile bool s_running;

    internal static void Start()
    {
        // A second Start while the listener is running does nothing, so at most one listener is
        // open.
        if (s_running)
            return;

        // Uses the configured port, or 8792 when the config entry was never created.
        int port = DvergrSkyTramPlugin.WebPort != null ? DvergrSkyTramPlugin.WebPort.Value : 8792;
        try
        {
            s_listener = new System.Net.HttpListener();
            s_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s_listener.Start();
            // Set before the thread starts. Otherwise Loop's while condition could fail at once
            // and the thread would exit.
            s_running = true;
            // A background thread, so it does not keep the process alive when the game exits.
            s_thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "SkyTramDockWeb" };
            s_thread.Start();
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: tuning page at http://127.0.0.1:" + port + "/");
        }
        catch (System.Exception e)
        {
            // Reached when binding fails, for example when the port is already taken. The flag is
            // reset so a later Start may try again.
            s_running = false;
            // The listener that could not start is closed, so a retry does not leak its handles.
            try { if (s_listener != null) s_listener.Close(); } catch { }
            s_listener = null;
            DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: landing page failed to bind port " + port + ": " + e.Message);
        }
    }

    internal static void Stop()
    {
        // Cleared first. When Stop makes GetContext throw, Loop then skips its sleep and its while
        // condition ends the thread.
        s_running = false;
        try { if (s_listener != null) { s_listener.Stop(); s_listener.Close(); } } catch { }
        s_listener = null;
    }

    /// <summary>
    /// Runs queued actions in FIFO order until the queue is empty. The lock is held only for the
    /// dequeue, so a running action never blocks page threads. Work enqueued during the drain runs
    /// in the same call, and a failing action is logged before the next one runs.
    /// </summary>
    internal static void Drain()
    {
        // Requests from the page only queue their work; the queue is run here by the caller.
        while (true)
        {
            System.Action work;
            lock (s_main)
                work = s_main.Count > 0 ? s_main.Dequeue() : null;
            if (work == null)
                return;
            try { work(); }
            catch (System.Exception e) { DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: landing page update failed: " + e.Message); }
        }
    }

    internal static void ApplySaved()
    {
        // Parses the stored config text with the same TryParse used by the page. Missing, blank or
        // malformed text leaves the live pads unchanged.
        if (!TryParse(DvergrSkyTramPlugin.DockPads != null ? DvergrSkyTramPlugin.DockPads.Value : null, out var pads, out var yaws))
            return;
        CopyToLive(pads, yaws);
    }

    /// <summary>
    /// Shared between pool threads that enqueue and the Drain caller that dequeues. Every access
    /// takes a lock on the queue itself.
    /// </summary>
    private static readonly System.Collections.Generic.Queue<System.Action> s_main = new System.Collections.Generic.Queue<System.Action>();

    private static void Loop()
    {
        // Accept one connection then hand it to the pool, so a slow reader cannot stop the
        // next one from connecting.
        while (s_running && s_listener != null && s_listener.IsListening)
        {
            try
            {
                // Blocks until a request arrives. Stop makes this throw, and the catch below
                // handles it.
                System.Net.HttpListenerContext context = s_listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
            catch
            {
                // While the server is running, a failed accept waits 50 ms so repeated errors do
                // not spin the thread.
                if (s_running)
                    System.Threading.Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Routes on the exact path, and on the method where one is checked. Anything unmatched, such
    /// as a GET to /apply, gets a 404 with no body. GET routes read live game state directly on the
    /// pool thread, while every change goes through s_main.
    /// </summary>
    private static void Handle(System.Net.HttpListenerContext context)
    {
        try
        {
            // no-store makes the page's repeated polling fetch fresh data instead of cached
            // copies.
            context.Response.AddHeader("Cache-Control", "no-store");
            string path = context.Request.Url.AbsolutePath;
            if (path == "/" || path == "/index.html")
            {
                Serve(context, System.Text.Encoding.UTF8.GetBytes(Page()), "text/html; charset=utf-8");
                return;
            }
            if (path == "/state")
            {
                Serve(context, System.Text.Encoding.UTF8.GetBytes(State()), "application/json");
                return;
            }

            if (path == "/rigs")
            {
                Serve(context, System.Text.Encoding.UTF8.GetBytes(TramHeavy.Json()), "application/json");
                return;
            }

            if (path == "/apply" && context.Request.HttpMethod == "POST")
            {
                // Parsing happens here on the pool thread. A bad body gets a 400 and nothing is
                // queued.
                if (!TryParse(ReadBody(context), out var pads, out var yaws))
                {
                    context.Response.StatusCode = 400;
                    Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"bad\"}"), "application/json");
                    return;
                }
                // The lambda holds the parsed arrays. "ok" means the change is queued, and it
                // takes effect only when Drain next runs.
                lock (s_main) s_main.Enqueue(() => CopyToLive(pads, yaws));
                Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"ok\"}"), "application/json");
                return;
            }
            if (path == "/save" && context.Request.HttpMethod == "POST")
            {
                lock (s_main) s_main.Enqueue(Save);
                Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"saved\"}"), "application/json");
                return;
            }
            if (path == "/reset" && context.Request.HttpMethod == "POST")
            {
                lock (s_main) s_main.Enqueue(Reset);
                Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"reset\"}"), "application/json");
                return;
            }

            if (path == "/mast" && context.Request.HttpMethod == "GET")
            {
                Serve(context, System.Text.Encoding.UTF8.GetBytes(TramMast.Json()), "application/json");
                return;
            }
            if (path == "/mast" && context.Request.HttpMethod == "POST")
            {
                // Mast data uses the same pattern: parse now, reject with a 400 on failure, apply
                // later through the queue.
                if (!TramMast.TryParse(ReadBody(context), out float mastScale, out TramMast.Place[] places))
                {
                    context.Response.StatusCode = 400;
                    Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"bad\"}"), "application/json");
                    return;
                }
                lock (s_main) s_main.Enqueue(() => TramMast.Apply(mastScale, places));
                Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"ok\"}"), "application/json");
                return;
            }
            if (path == "/mast/reset" && context.Request.HttpMethod == "POST")
            {
                lock (s_main) s_main.Enqueue(TramMast.ResetPlaces);
                Serve(context, System.Text.Encoding.UTF8.GetBytes("{\"status\":\"reset\"}"), "application/json");
                return;
            }

            // Unknown routes close the response with a 404 status and no body.
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (System.Exception e)
        {
            // Sends a 500 with the exception message as the body. The inner catch swallows
            // failures such as writing to a response that is already closed, so nothing is thrown
            // out of the pool work item.
            try
            {
                context.Response.StatusCode = 500;
                byte[] error = System.Text.Encoding.UTF8.GetBytes(e.Message);
                context.Response.OutputStream.Write(error, 0, error.Length);
                context.Response.Close();
            }
            catch { }
        }
    }

    private static string ReadBody(System.Net.HttpListenerContext context)
    {
        // Reads the whole request body as UTF-8. Disposing the reader also closes the request
        // stream.
        using (var reader = new System.IO.StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8))
            return reader.ReadToEnd();
    }

    private static void Serve(System.Net.HttpListenerContext context, byte[] bytes, string contentType)
    {
        context.Response.ContentType = contentType;
        // The length is set before the first write, while the headers can still be changed.
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.OutputStream.Flush();
        context.Response.Close();
    }

    /// <summary>
    /// Copies at most Dock4Berths entries. A shorter pads array leaves the remaining berths
    /// unchanged, and a missing yaw becomes 0. For example, two pads with four berths update berths
    /// 0 and 1 only.
    /// </summary>
    private static void CopyToLive(Vector3[] pads, float[] yaws)
    {
        if (pads == null)
            return;
        for (int i = 0; i < TramPiece.Dock4Berths && i < pads.Length; i++)
        {
            TramPiece.Dock4Pads[i] = pads[i];
            TramPiece.Dock4Yaws[i] = yaws != null && i < yaws.Length ? yaws[i] : 0f;
        }
    }

    /// <summary>
    /// Writes the config only when some pad is more than 0.1 m from the origin, because a squared
    /// length over 0.01 means a length over 0.1. With every pad at the origin, the stored text is
    /// kept.
    /// </summary>
    private static void Save()
    {
        if (DvergrSkyTramPlugin.DockPads == null)
            return;
        bool any = false;
        for (int i = 0; i < TramPiece.Dock4Berths; i++)
            if (TramPiece.Dock4Pads[i].sqrMagnitude > 0.01f) { any = true; break; }
        if (!any)
            return;
        // Format also takes each yaw from the live Dock4Yaws array.
        DvergrSkyTramPlugin.DockPads.Value = Format(TramPiece.Dock4Pads);
    }

    private static void Reset()
    {
        // Restores the measured pads and blanks the config. ApplySaved then finds whitespace,
        // TryParse returns false, and the measured values stay.
        TramPiece.CopyMeasuredPads();
        if (DvergrSkyTramPlugin.DockPads != null)
            DvergrSkyTramPlugin.DockPads.Value = "";
    }

    /// <summary>
    /// One entry per pad, joined by ';'. A pad at (1, 0.5, -2) with yaw 15 becomes
    /// "1.00,0.50,-2.00,15", and a yaw of 22.5 prints as "22.5". InvariantCulture keeps '.' as the
    /// decimal mark, so it never clashes with the ',' separators. A null or empty array gives "".
    /// </summary>
    internal static string Format(Vector3[] pads)
    {
        var sb = new System.Text.StringBuilder();
        int n = pads != null ? pads.Length : 0;
        for (int i = 0; i < n; i++)
        {
            if (i > 0)
                sb.Append(';');
            sb.Append(pads[i].x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(pads[i].y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(pads[i].z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            // The yaw comes from the live Dock4Yaws by index, whichever pads array was passed.
            // Past its end, 0 is written.
            float yaw = i < TramPiece.Dock4Yaws.Length ? TramPiece.Dock4Yaws[i] : 0f;
            sb.Append(yaw.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Accepts the page's JSON or the config's ';' text. Both are cut into tokens of the form
    /// "x,y,z" with an optional ",yaw".
    /// </summary>
    private static bool TryParse(string text, out Vector3[] pads, out float[] yaws)
    {
        pads = null;
        yaws = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        text = text.Trim();
        string[] tokens;
        if (text.StartsWith("{"))
        {
            // The page posts its grid as JSON, so take the pads array.
            int start = text.IndexOf("[[", System.StringComparison.Ordinal);
            int end = text.LastIndexOf("]]", System.StringComparison.Ordinal);
            if (start < 0 || end <= start)
                return false;
            // For {"pads":[[1,2,3,15],[4,5,6,0]]} the inner text is "1,2,3,15],[4,5,6,0", which
            // splitting on "],[" turns into "1,2,3,15" and "4,5,6,0".
            text = text.Substring(start + 2, end - (start + 2));
            tokens = text.Split(new string[] { "],[" }, System.StringSplitOptions.None);
        }
        else
            tokens = text.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

        // Fewer tokens than berths rejects the whole text. Extra tokens are ignored because the
        // loop stops at Dock4Berths.
        if (tokens.Length < TramPiece.Dock4Berths)
            return false;
        // A failure later in the loop returns false with these arrays partly filled. The shown
        // callers use the results only when the method returns true.
        pads = new Vector3[TramPiece.Dock4Berths];
        yaws = new float[TramPiece.Dock4Berths];
        for (int i = 0; i < TramPiece.Dock4Berths; i++)
        {
            string[] parts = tokens[i].Split(',');
            if (parts.Length < 3)
                return false;
            // Trim('"') lets quoted numbers through. Float style allows a sign and an exponent,
            // and InvariantCulture requires '.' as the decimal mark.
            if (!float.TryParse(parts[0].Trim().Trim('"'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1].Trim().Trim('"'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[2].Trim().Trim('"'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float z))
                return false;
            float yaw = 0f;
            // The yaw is optional and defaults to 0, but a fourth part that is present and not a
            // number rejects the whole text.
            if (parts.Length >= 4 && !float.TryParse(parts[3].Trim().Trim('"'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out yaw))
                return false;
            pads[i] = new Vector3(x, y, z);
            yaws[i] = yaw;
        }
        return true;
    }

    /// <summary>
    /// Builds {"pads":[[x,y,z,yaw],...]} with the same number formats as Format. The page's load
    /// passes this to paint, and TryParse can read the shape back. It reads the live arrays from
    /// the pool thread.
    /// </summary>
    private static string State()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{\"pads\":[");
        for (int i = 0; i < TramPiece.Dock4Berths; i++)
        {
            Vector3 p = TramPiece.Dock4Pads[i];
            if (i > 0)
                sb.Append(',');
            sb.Append('[');
            sb.Append(p.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(p.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(p.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(TramPiece.Dock4Yaws[i].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(']');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Returns a fixed HTML page with WebNav's shared navigation bar. Pad fields step 0.5 m and
    /// yaws step 15 degrees, and any change posts every row to /apply. Save and Reset post to their
    /// routes, and Reset reloads after 200 ms. Rigs are polled every 4 s.
    /// </summary>
    private static string Page()
    {
        // The mast script clamps values before posting: X and Z to -8..8, Y to -4..12, yaw to
        // -180..180, and scale to 0.4..4, with 1.2 when the scale is empty. Polling every 2 s
        // skips a refresh while the pointer is held in the mast box, while a mast input has focus,
        // or within 1.5 s of a send. It repaints only when some value differs by more than 0.001.
        return "<!doctype html><html><head><meta charset='utf-8'><title>Sky-Tram</title>" +
            "<style>nav.top{position:sticky;top:0;z-index:20;width:100%;box-sizing:border-box;flex:0 0 auto;font-family:'Segoe UI',Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#ffd760;font-size:12px;text-transform:uppercase;letter-spacing:.8px;margin-right:10px;display:inline-flex;align-items:center;font-weight:600;text-shadow:0 1px 2px rgba(0,0,0,0.5)}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px;transition:background .15s}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n" +
            "body{margin:0;background:#12171e;color:#e6e1d6;font-family:Segoe UI,Arial,sans-serif}main{max-width:1080px;margin:0 auto;padding:18px}h1{font-size:20px;font-weight:600;margin:16px 0 6px}" +
            "p{color:#b7c0c8;line-height:1.4}table{border-collapse:collapse;width:100%;margin-top:12px}th,td{text-align:left;padding:6px 8px}th{color:#9aa6b2;font-weight:600;font-size:13px}" +
            ".cell{display:flex;align-items:center;gap:4px}.scale-row{display:flex;align-items:center;gap:8px;margin-top:8px}" +
            "input{width:84px;background:#1c232c;color:#f2efe6;border:1px solid #33404c;border-radius:4px;padding:6px 8px}" +
            "button{background:#3a3424;color:#f0d78c;border:1px solid #6a5a32;border-radius:4px;cursor:pointer}" +
            "button.nudge{width:28px;height:30px;padding:0;font-size:18px;line-height:1}" +
            "button.act{margin:14px 8px 0 0;padding:8px 14px}</style></head><body>" + MyMods.Web.WebNav.Html("skytram") + "<main><h1>Quay landing spots</h1>" +
            "<p>Each spot is in metres, in the quay's own space. X and Z move it across the deck. Y is the height the airship's keel sits at. " +
            "Yaw is degrees added to the quay's own facing. Position steps by half a metre and yaw by 15 degrees. Save keeps it for the next launch.</p>" +
            "<table><thead><tr><th>Berth</th><th>X</th><th>Y</th><th>Z</th><th>Yaw</th></tr></thead><tbody id='rows'></tbody></table>" +
            "<button id='save' class='act' type='button'>Save</button>" +
            "<button id='reset' class='act' type='button'>Measured spots</button>" +
            "<p id='note'></p>" +
            "<h1>Heavy rigs</h1><p>A heavy rig rides above the commuter cable. It leaves only when every biome on the line is open, and it turns back if the span ahead is still locked. Pieces standing on the deck ride with it. Up to 24, within 8 m of the hull.</p>" +
            "<table><thead><tr><th>Rig</th><th>Status</th></tr></thead><tbody id='rigs'></tbody></table>" +
            "<h1>Power antennas</h1><p>The mast on a hearth, furnace, spindle, dynamo, turbine or capacitor starts with its foot on the roof centre. X is the piece's right, Y is up, and Z is its forward, in metres. Yaw is degrees. In game, look at the machine and hold Alt: arrows slide it, Page Up and Page Down raise it. Each change is saved.</p>" +
            "<div id='mast-box'><div id='scale-row' class='scale-row'></div><table><thead><tr><th>Machine</th><th>X</th><th>Y</th><th>Z</th><th>Yaw</th></tr></thead><tbody id='masts'></tbody></table><button id='mast-reset' class='act' type='button'>Back on the roof</button></div></main><script>" +
            "const rows=document.getElementById('rows');const note=document.getElementById('note');" +
            "function nudge(input,dir,amount,after){const n=Number(input.value)||0;const v=Math.round((n+dir*amount)*10)/10;input.value=amount>=1?String(Math.round(v)):v.toFixed(1);(after||send)();}" +
            "function field(td,value,amount,after){const cell=document.createElement('div');cell.className='cell';const minus=document.createElement('button');minus.type='button';minus.className='nudge';minus.textContent='\\u2212';const input=document.createElement('input');input.type='number';input.step=String(amount);input.value=value;const plus=document.createElement('button');plus.type='button';plus.className='nudge';plus.textContent='+';minus.addEventListener('click',()=>nudge(input,-1,amount,after));plus.addEventListener('click',()=>nudge(input,1,amount,after));input.addEventListener('change',after||send);cell.appendChild(minus);cell.appendChild(input);cell.appendChild(plus);td.appendChild(cell);}" +
            "function paint(pads){rows.innerHTML='';pads.forEach((p,i)=>{const tr=document.createElement('tr');tr.innerHTML='<td>'+(i+1)+'</td>';[0.5,0.5,0.5,15].forEach((amount,a)=>{const td=document.createElement('td');field(td,p[a]||0,amount);tr.appendChild(td);});rows.appendChild(tr);});}" +
            "async function load(){const r=await fetch('/state');paint((await r.json()).pads);rigs();}" +
            "async function rigs(){const box=document.getElementById('rigs');if(!box)return;const data=await (await fetch('/rigs')).json();box.innerHTML='';(data.rigs||[]).forEach(row=>{const tr=document.createElement('tr');const a=document.createElement('td');a.textContent=row.name||row.tier||'';const b=document.createElement('td');b.textContent=row.status||'';tr.appendChild(a);tr.appendChild(b);box.appendChild(tr);});if(!(data.rigs||[]).length){const tr=document.createElement('tr');tr.innerHTML='<td colspan=\"2\">No heavy rigs built.</td>';box.appendChild(tr);}}" +
            "setInterval(rigs,4000);" +
            "async function send(){const pads=[...rows.querySelectorAll('tr')].map(tr=>[...tr.querySelectorAll('input')].map(el=>Number(el.value)));" +
            "await fetch('/apply',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({pads})});note.textContent='Moved. Save to keep it.';}" +
            "document.getElementById('save').onclick=async()=>{await fetch('/save',{method:'POST'});note.textContent='Saved.';};" +
            "document.getElementById('reset').onclick=async()=>{await fetch('/reset',{method:'POST'});note.textContent='Back to the measured apron.';setTimeout(load,200);};" +
            "const masts=document.getElementById('masts');let mastQuiet=0;let mastHeld=false;" +
            "document.getElementById('mast-box').addEventListener('pointerdown',()=>{mastHeld=true;});document.addEventListener('pointerup',()=>{mastHeld=false;});" +
            "function clamp(v,lo,hi){return Math.min(hi,Math.max(lo,v));}" +
            "function paintMasts(data){const row=document.getElementById('scale-row');row.innerHTML='';const label=document.createElement('span');label.textContent='Height';row.appendChild(label);field(row,data.scale,0.1,sendMasts);masts.innerHTML='';(data.masts||[]).forEach(m=>{const tr=document.createElement('tr');const name=document.createElement('td');name.textContent=m.name||'';tr.appendChild(name);[0.1,0.1,0.1,15].forEach((amount,a)=>{const td=document.createElement('td');field(td,(m.v||[])[a]||0,amount,sendMasts);tr.appendChild(td);});masts.appendChild(tr);});}" +
            "function sameMast(data){const scaleInput=document.querySelector('#scale-row input');if(!scaleInput)return false;if(Math.abs(Number(scaleInput.value)-(Number(data.scale)||0))>0.001)return false;const rows=[...masts.querySelectorAll('tr')];const list=data.masts||[];if(rows.length!==list.length)return false;for(let i=0;i<rows.length;i++){const inputs=[...rows[i].querySelectorAll('input')];const v=list[i].v||[];for(let a=0;a<4;a++){if(!inputs[a]||Math.abs(Number(inputs[a].value)-(Number(v[a])||0))>0.001)return false;}}return true;}" +
            "async function mastLoad(){if(mastHeld||Date.now()<mastQuiet)return;const active=document.activeElement;if(active&&active.tagName==='INPUT'&&document.getElementById('mast-box').contains(active))return;const data=await (await fetch('/mast')).json();if(sameMast(data))return;paintMasts(data);}" +
            "async function sendMasts(){const scaleInput=document.querySelector('#scale-row input');let scale=clamp(Number(scaleInput&&scaleInput.value)||1.2,0.4,4);if(scaleInput)scaleInput.value=(Math.round(scale*10)/10).toFixed(1);const rows=[...masts.querySelectorAll('tr')].map(tr=>{const inputs=[...tr.querySelectorAll('input')];const v=[clamp(Number(inputs[0].value)||0,-8,8),clamp(Number(inputs[1].value)||0,-4,12),clamp(Number(inputs[2].value)||0,-8,8),clamp(Number(inputs[3].value)||0,-180,180)];inputs.forEach((el,i)=>{el.value=i===3?String(Math.round(v[i])):(Math.round(v[i]*10)/10).toFixed(1);});return v;});mastQuiet=Date.now()+1500;await fetch('/mast',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({scale,masts:rows})});note.textContent='Antenna saved.';}" +
            "document.getElementById('mast-reset').onclick=async()=>{await fetch('/mast/reset',{method:'POST'});note.textContent='Antennas back on the roof centre.';mastQuiet=0;setTimeout(mastLoad,250);};" +
            "setInterval(mastLoad,2000);" +
            "load();mastLoad();</script></body></html>";
    }
}
