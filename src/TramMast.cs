/*
 * Keeps one antenna offset (x, y, z, yaw) per machine kind plus a shared antenna scale, backed by
 * BepInEx config entries, and lets the player nudge the offsets live. Bind creates four entries
 * per kind and then calls Load, which reads them into Live. Apply (values from the server),
 * ResetPlaces and the Alt+key adjuster driven by Tick each rewrite Live, bump Revision and write
 * everything back through Save. Other code reads offsets through Of. Json and TryParse turn the
 * scale and the nine offsets into text and back.
 */
using System;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DvergrSkyTram
{
    internal static class TramMast
    {
        /// <summary>
        /// Sizes every per-kind array here; Names, s_keys and the config arrays are all indexed by
        /// the same kind number, so each must keep Count entries in the same order.
        /// </summary>
        internal const int Count = 9;

        /// <summary>
        /// Display labels, used in the config descriptions, the on-screen nudge message and the
        /// JSON "name" field.
        /// </summary>
        internal static readonly string[] Names =
        {
            "Hearth Boiler", "Core Furnace", "Wind Spindle", "Eitr Dynamo", "Water Turbine",
            "Capacitor Bank", "Coal Generator", "Tar Generator", "Geothermal Generator",
        };

        /// <summary>
        /// Config key stems; entry i must match Names[i], since Bind builds keys such as
        /// "MastSpindleY" from them.
        /// </summary>
        private static readonly string[] s_keys =
        {
            "Hearth", "Furnace", "Spindle", "Dynamo", "Turbine",
            "Cell", "Coal", "Tar", "Vent",
        };

        /// <summary>
        /// One entry per kind per axis. These stay null until Bind runs, and both Value and Save
        /// guard against that.
        /// </summary>
        private static readonly ConfigEntry<float>[] s_x = new ConfigEntry<float>[Count];
        private static readonly ConfigEntry<float>[] s_y = new ConfigEntry<float>[Count];
        private static readonly ConfigEntry<float>[] s_z = new ConfigEntry<float>[Count];
        private static readonly ConfigEntry<float>[] s_yaw = new ConfigEntry<float>[Count];

        /// <summary>
        /// Current clamped offsets per kind, read through Of and written by Load, Apply,
        /// ResetPlaces and Nudge.
        /// </summary>
        internal static readonly Place[] Live = new Place[Count];
        internal static float Scale = 1.2f;
        /// <summary>
        /// Incremented on every change to Live or Scale.
        /// </summary>
        internal static int Revision;

        private static ConfigFile s_file;
        /// <summary>
        /// Together with s_next, drives key repeat: the key last acted on, and the unscaled time
        /// before which holding that key does nothing more.
        /// </summary>
        private static KeyCode s_held = KeyCode.None;
        private static float s_next;
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; any hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        internal struct Place
        {
            public float X, Y, Z, Yaw;
        }

        /// <summary>
        /// Only the Spindle kind gets a non-zero default, (0.2, -1.4, 0.2); every other kind
        /// defaults to zero, and so does the yaw axis.
        /// </summary>
        private static float DefaultOffset(string name, char axis)
            => name == "Spindle"
                ? (axis == 'x' ? 0.2f : axis == 'y' ? -1.4f : axis == 'z' ? 0.2f : 0f)
                : 0f;

        /// <summary>
        /// Must run before Save can write anything, because it stores the file in s_file; a null
        /// config leaves every entry null.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            if (config == null) return;
            s_file = config;
            for (int i = 0; i < Count; i++)
            {
                string name = s_keys[i];
                string label = Names[i];
                s_x[i] = config.Bind("4 - Models", "Mast" + name + "X", DefaultOffset(name, 'x'),
                    "Metres to slide the " + label + " antenna along the piece's right, from the roof centre.");
                s_y[i] = config.Bind("4 - Models", "Mast" + name + "Y", DefaultOffset(name, 'y'),
                    "Metres to raise the " + label + " antenna off the roof.");
                s_z[i] = config.Bind("4 - Models", "Mast" + name + "Z", DefaultOffset(name, 'z'),
                    "Metres to slide the " + label + " antenna along the piece's forward, from the roof centre.");
                s_yaw[i] = config.Bind("4 - Models", "Mast" + name + "Yaw", 0f,
                    "Extra yaw of the " + label + " antenna, in degrees.");
            }
            Load();
        }

        /// <summary>
        /// An out-of-range kind such as -1 or 9 yields an all-zero Place instead of throwing.
        /// </summary>
        internal static Place Of(int kind)
            => kind < 0 || kind >= Count ? new Place() : Live[kind];

        internal static void Load()
        {
            // Falls back to 1.2 when the plugin's MastScale entry is absent; a configured 10
            // becomes 4.
            Scale = DvergrSkyTramPlugin.MastScale != null
                ? Mathf.Clamp(DvergrSkyTramPlugin.MastScale.Value, 0.4f, 4f) : 1.2f;
            // Value turns a missing or unreadable entry into 0, and Clamp pulls hand-edited values
            // into range, so Live only ever holds bounded numbers.
            for (int i = 0; i < Count; i++)
                Live[i] = Clamp(new Place { X = Value(s_x[i]), Y = Value(s_y[i]), Z = Value(s_z[i]), Yaw = Value(s_yaw[i]) });
            Revision++;
        }

        // The server's plan, applied locally and saved.
        internal static void Apply(float scale, Place[] places)
        {
            // A null or short array is ignored as a whole, leaving Scale and Live untouched;
            // entries past Count are ignored.
            if (places == null || places.Length < Count) return;
            Scale = Mathf.Clamp(scale, 0.4f, 4f);
            for (int i = 0; i < Count; i++) Live[i] = Clamp(places[i]);
            Revision++;
            // Save also writes Scale into MastScale, so the clamped server scale replaces the
            // local setting.
            Save();
        }

        // Every antenna back to no offset.
        internal static void ResetPlaces()
        {
            // A default Place is all zeros, including for Spindle, even though its config default
            // is non-zero.
            for (int i = 0; i < Count; i++) Live[i] = new Place();
            Revision++;
            Save();
        }

        // ---- the adjuster ----

        // Called every frame; acts only while Alt is held.
        internal static void Tick()
        {
            if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                // Clearing s_held means the next press after Alt is released counts as fresh.
                s_held = KeyCode.None;
                return;
            }
            if (Blocked()) return;

            KeyCode key = ReadKey();
            // ReadKey picks one key by fixed priority, so holding two arrows acts only on the
            // first in that order.
            if (key == KeyCode.None) { s_held = KeyCode.None; return; }

            // A new key acts at once and then waits 0.28 s; holding the same key repeats every
            // 0.12 s. For example, Right pressed at t=1.00 acts and sets the next time to 1.28;
            // still held at 1.30, it acts again and sets 1.42.
            bool fresh = key != s_held;
            if (!fresh && Time.unscaledTime < s_next) return;
            s_held = key;
            s_next = Time.unscaledTime + (fresh ? 0.28f : 0.12f);

            // The repeat timer has already advanced, so a press while aiming at nothing still uses
            // up its turn.
            TramPlant target = Aimed();
            if (target == null) return;
            // The offset is stored per kind, not per piece, so this moves the antenna for every
            // piece of the aimed piece's kind.
            Nudge(target.Kind, key);
        }

        private static void Nudge(int kind, KeyCode key)
        {
            if (kind < 0 || kind >= Count) return;
            Place place = Live[kind];
            // Each step is 0.1 m: Left/Right on X, Up/Down on Z, PageUp/PageDown on Y. No key here
            // changes yaw, and any other key returns before Revision or Save.
            if (key == KeyCode.RightArrow) place.X += 0.1f;
            else if (key == KeyCode.LeftArrow) place.X -= 0.1f;
            else if (key == KeyCode.UpArrow) place.Z += 0.1f;
            else if (key == KeyCode.DownArrow) place.Z -= 0.1f;
            else if (key == KeyCode.PageUp) place.Y += 0.1f;
            else if (key == KeyCode.PageDown) place.Y -= 0.1f;
            else return;
            // At a limit, such as X = 8, a further Right press leaves the value at 8 but still
            // bumps Revision and saves.
            Live[kind] = Clamp(place);
            Revision++;
            // Every single step writes the whole config file.
            Save();

            Player player = Player.m_localPlayer;
            if (player == null) return;
            Place now = Live[kind];
            player.Message(MessageHud.MessageType.Center,
                Names[kind] + " antenna   " + now.X.ToString("0.0") + "   " + now.Y.ToString("0.0") + "   " + now.Z.ToString("0.0"));
        }

        // What the camera is pointing at - the piece itself first, otherwise the
        // nearest one within a generous cone.
        private static TramPlant Aimed()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;

            // A direct ray hit wins only when that piece is placed; otherwise the cone search
            // runs.
            TramPlant direct = HitPlant(cam);
            if (direct != null && direct.IsPlaced()) return direct;

            Vector3 aim = cam.transform.forward;
            Vector3 origin = cam.transform.position;
            TramPlant best = null;
            // Starts at 64, which is 8 m squared, so only aim points within 8 m qualify. Each
            // accepted piece lowers the limit to its own squared distance, which leaves the
            // nearest one.
            float bestScore = 64f;
            for (int i = 0; i < TramPlant.All.Count; i++)
            {
                TramPlant plant = TramPlant.All[i];
                if (plant == null || !plant.IsPlaced()) continue;
                // Aims at a point 1.5 m above the piece's origin.
                Vector3 to = (plant.transform.position + Vector3.up * 1.5f) - origin;
                float sqrDistance = to.sqrMagnitude;
                // Skips points within 0.2 m (0.04 squared), which also avoids normalizing a
                // near-zero vector.
                if (sqrDistance > bestScore || sqrDistance < 0.04f) continue;
                // A dot product of at least 0.82 keeps pieces within about 35 degrees of the view
                // direction.
                if (Vector3.Dot(aim, to.normalized) < 0.82f) continue;
                bestScore = sqrDistance;
                best = plant;
            }
            return best;
        }

        private static TramPlant HitPlant(Camera cam)
        {
            // Casts 18 m along the view. RaycastNonAlloc does not sort its hits, hence the search
            // for the nearest one below.
            int count = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, s_hits, 18f);
            TramPlant found = null;
            float near = 999f;
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i].collider;
                // Hits on any player are skipped.
                if (c == null || c.GetComponentInParent<Player>() != null) continue;
                TramPlant plant = c.GetComponentInParent<TramPlant>();
                // Only hits belonging to a TramPlant are counted, so terrain or walls in front do
                // not hide a piece further along the ray.
                if (plant == null || s_hits[i].distance >= near) continue;
                near = s_hits[i].distance;
                found = plant;
            }
            return found;
        }

        // Stay out of the way whenever something else owns the arrow keys.
        private static bool Blocked()
        {
            if (TramNodePanel.IsOpen || Menu.IsVisible() || InventoryGui.IsVisible()
                || Console.IsVisible() || TextInput.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Minimap.IsOpen()) return true;
            Player player = Player.m_localPlayer;
            // Having no local player, being dead or being in build-placement mode also blocks.
            return player == null || player.IsDead() || player.InPlaceMode();
        }

        private static KeyCode ReadKey()
        {
            if (Input.GetKey(KeyCode.RightArrow)) return KeyCode.RightArrow;
            if (Input.GetKey(KeyCode.LeftArrow)) return KeyCode.LeftArrow;
            if (Input.GetKey(KeyCode.UpArrow)) return KeyCode.UpArrow;
            if (Input.GetKey(KeyCode.DownArrow)) return KeyCode.DownArrow;
            if (Input.GetKey(KeyCode.PageUp)) return KeyCode.PageUp;
            if (Input.GetKey(KeyCode.PageDown)) return KeyCode.PageDown;
            return KeyCode.None;
        }

        /// <summary>
        /// Bounds: X and Z within ±8 m, Y from -4 to 12 m, yaw within ±180 degrees.
        /// </summary>
        private static Place Clamp(Place place)
        {
            place.X = Mathf.Clamp(place.X, -8f, 8f);
            place.Y = Mathf.Clamp(place.Y, -4f, 12f);
            place.Z = Mathf.Clamp(place.Z, -8f, 8f);
            place.Yaw = Mathf.Clamp(place.Yaw, -180f, 180f);
            return place;
        }

        private static float Value(ConfigEntry<float> entry)
        {
            if (entry == null) return 0f;
            // Any exception while reading the entry becomes 0.
            try { return entry.Value; } catch { return 0f; }
        }

        // Written through the plugin's config file, with autosave held off
        // while every changed value is poked, of which there can be many.
        private static void Save()
        {
            ConfigFile config = s_file;
            if (config == null) return;
            // The previous autosave flag is restored in the finally block even if a write throws.
            bool auto = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                if (DvergrSkyTramPlugin.MastScale != null) DvergrSkyTramPlugin.MastScale.Value = Scale;
                for (int i = 0; i < Count; i++)
                {
                    if (s_x[i] != null) s_x[i].Value = Live[i].X;
                    if (s_y[i] != null) s_y[i].Value = Live[i].Y;
                    if (s_z[i] != null) s_z[i].Value = Live[i].Z;
                    if (s_yaw[i] != null) s_yaw[i].Value = Live[i].Yaw;
                }
                // One disk write after all 37 values (the scale plus 9 × 4) are set.
                config.Save();
            }
            finally { config.SaveOnConfigSet = auto; }
        }

        // ---- wire format: scale, then nine x,y,z,yaw ----

        internal static string Json()
        {
            // Produces text such as {"scale":1.20,"masts":[{"name":"Hearth
            // Boiler","v":[0.00,0.00,0.00,0]},…]}. Offsets use two decimals and yaw up to one; the
            // invariant culture keeps '.' as the decimal point.
            StringBuilder text = new StringBuilder(320);
            text.Append("{\"scale\":").Append(Scale.ToString("0.00", CultureInfo.InvariantCulture));
            text.Append(",\"masts\":[");
            for (int i = 0; i < Count; i++)
            {
                if (i > 0) text.Append(',');
                Place place = Live[i];
                text.Append("{\"name\":\"").Append(Names[i]).Append("\",\"v\":[");
                text.Append(place.X.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
                text.Append(place.Y.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
                text.Append(place.Z.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
                text.Append(place.Yaw.ToString("0.#", CultureInfo.InvariantCulture));
                text.Append("]}");
            }
            text.Append("]}");
            return text.ToString();
        }

        internal static bool TryParse(string text, out float scale, out Place[] places)
        {
            // On failure, scale still holds either the current Scale or a value already parsed,
            // and places is null unless all nine rows parse.
            scale = Scale;
            places = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Takes the text after the first colon that follows "scale", up to the next comma or
            // '}'. A missing or unparsable value keeps the current Scale and does not fail the
            // parse.
            int keyAt = text.IndexOf("\"scale\"", StringComparison.Ordinal);
            if (keyAt >= 0)
            {
                int colon = text.IndexOf(':', keyAt);
                if (colon > 0)
                {
                    int end = colon + 1;
                    while (end < text.Length && text[end] != ',' && text[end] != '}') end++;
                    if (float.TryParse(text.Substring(colon + 1, end - colon - 1).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                        scale = value;
                }
            }

            // Rows are read between the first "[[" and the last "]]" and split on "],[", so the
            // input must be an array of arrays such as [[x,y,z,yaw],[...]].
            int openAt = text.IndexOf("[[", StringComparison.Ordinal);
            int closeAt = text.LastIndexOf("]]", StringComparison.Ordinal);
            if (openAt < 0 || closeAt <= openAt) return false;
            string[] rows = text.Substring(openAt + 2, closeAt - openAt - 2).Split(new[] { "],[" }, StringSplitOptions.None);
            // Fewer than nine rows fails the parse; extra rows are ignored.
            if (rows.Length < Count) return false;

            places = new Place[Count];
            for (int i = 0; i < Count; i++)
            {
                string[] parts = rows[i].Split(',');
                // Each row needs at least four numbers, and extra fields are ignored. One bad
                // number fails the whole parse. Values are not clamped here; Apply clamps them.
                if (parts.Length < 4) return false;
                if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
                if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                if (!float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
                if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw)) return false;
                places[i] = new Place { X = x, Y = y, Z = z, Yaw = yaw };
            }
            return true;
        }
    }
}
