/*
 * Decides whether a geothermal generator may stand at a spot: the closest vent within the
 * horizontal radius and a 4 m height band must exist and must not be the closest vent of another
 * generator. Vent and generator ZDOs are cached in two static lists that Ensure refills when a
 * second of game time has passed, or Refresh refills at once. Block turns the result into a short
 * status, and VentPlacePatch refuses placement with the longer message.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram
{
    // A geothermal generator has to stand on a swamp geyser, one generator per
    // geyser. Vents and generators are gathered from the world at most once a
    // second.
    internal static class TramVent
    {
        /// <summary>
        /// Largest height difference between a vent and the spot.
        /// </summary>
        private const float Vertical = 4f;
        private static readonly List<ZDO> s_vents = new List<ZDO>(32);
        private static readonly List<ZDO> s_geos = new List<ZDO>(8);
        /// <summary>
        /// Starts far in the past so the first check always collects.
        /// </summary>
        private static float s_at = -999f;
        /// <summary>
        /// Set once the missing-prefab warning has been logged.
        /// </summary>
        private static bool s_warned;

        internal static void Refresh()
        {
            s_at = Time.time;
            Collect();
        }

        // Null when the spot can host a generator, else a short reason:
        // "needs a geyser" or "vent taken".
        internal static string Block(ZDO plant)
        {
            // Both reasons that mean another generator holds the vent contain "already", which
            // maps them to "vent taken".
            if (plant == null) return "needs a geyser";
            string why;
            if (Allows(plant.GetPosition(), plant.m_uid, false, out why)) return null;
            return why != null && why.IndexOf("already") >= 0 ? "vent taken" : "needs a geyser";
        }

        /// <summary>
        /// self is left out of the claim check so a standing generator does not block its own vent;
        /// placement passes ZDOID.None.
        /// </summary>
        internal static bool Allows(UnityEngine.Vector3 pos, ZDOID self, bool placing, out string why)
        {
            why = null;
            Ensure();
            ZDOID vent;
            float dist;
            if (!Nearest(pos, out vent, out dist))
            {
                why = placing ? "Stand it on a swamp geyser." : "Needs a swamp geyser under it.";
                return false;
            }
            if (Taken(vent, self))
            {
                why = placing ? "That geyser already has a generator." : "This geyser already has a generator.";
                return false;
            }
            return true;
        }

        // ---- internals -------------------------------------------------------

        private static void Ensure()
        {
            if (Time.time - s_at < 1f) return;
            Refresh();
        }

        /// <summary>
        /// Each accepted vent shrinks the search radius to its distance, so the closest one is
        /// kept. With radius 6 and vents at 5 and 3, the result is 3; a later vent at the same
        /// distance replaces an earlier one.
        /// </summary>
        private static bool Nearest(UnityEngine.Vector3 pos, out ZDOID id, out float dist)
        {
            id = ZDOID.None;
            dist = 0f;
            float r = Radius();
            bool found = false;
            for (int i = 0; i < s_vents.Count; i++)
            {
                ZDO z = s_vents[i];
                if (z == null || TramPower.IsGhost(z)) continue;
                UnityEngine.Vector3 p = z.GetPosition();
                if (Mathf.Abs(p.y - pos.y) > Vertical) continue;
                float d = Flat(p, pos);
                if (d > r) continue;
                r = d;
                dist = d;
                id = z.m_uid;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// A vent counts as taken when it is the closest vent of another generator, not merely
        /// within its radius.
        /// </summary>
        private static bool Taken(ZDOID vent, ZDOID self)
        {
            if (vent.IsNone()) return false;
            for (int i = 0; i < s_geos.Count; i++)
            {
                ZDO g = s_geos[i];
                if (g == null || g.m_uid == self || TramPower.IsGhost(g)) continue;
                ZDOID theirs;
                float d;
                if (Nearest(g.GetPosition(), out theirs, out d) && theirs == vent) return true;
            }
            return false;
        }

        private static void Collect()
        {
            // Lists are cleared first, so without a ZDOMan both stay empty and every check reports
            // a missing geyser.
            s_vents.Clear();
            s_geos.Clear();
            ZDOMan zm = ZDOMan.instance;
            if (zm == null) return;

            // A comma-separated prefab list from config, "fire_hole" when unset or empty.
            string vents = DvergrSkyTramPlugin.GeyserPrefabs != null && !string.IsNullOrEmpty(DvergrSkyTramPlugin.GeyserPrefabs.Value) ? DvergrSkyTramPlugin.GeyserPrefabs.Value : "fire_hole";
            ZNetScene scene = ZNetScene.instance;
            bool anything = false;
            string[] list = vents.Split(',');
            for (int i = 0; i < list.Length; i++)
            {
                string prefab = list[i].Trim();
                if (prefab.Length == 0) continue;
                // Only decides the warning below; every listed prefab is still scanned.
                if (scene != null && scene.GetPrefab(prefab) != null) anything = true;
                Pull(zm, prefab, s_vents);
            }
            // Warn once per session when none of the geyser prefabs is known.
            if (!anything && !s_warned && scene != null)
            {
                s_warned = true;
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: none of the geyser prefabs (" + vents + ") are in the scene. A geothermal generator will not find a vent.");
            }
            Pull(zm, "ELVOTIA_SkyTramVent", s_geos);
        }

        private static void Pull(ZDOMan zm, string prefab, List<ZDO> into)
        {
            // Calls the iterative search until it reports completion, appending matches to the
            // list.
            int cursor = 0;
            // The scan runs until it is finished, as vents outside the sectors come only with the
            // last pass.
            while (!zm.GetAllZDOsWithPrefabIterative(prefab, into, ref cursor)) { }
        }

        private static float Radius()
        {
            // Config radius clamped to 2..20, 6 when unbound.
            return Mathf.Clamp(DvergrSkyTramPlugin.GeyserRadius != null ? DvergrSkyTramPlugin.GeyserRadius.Value : 6f, 2f, 20f);
        }

        /// <summary>
        /// Distance in the XZ plane only; height is checked apart against Vertical.
        /// </summary>
        private static float Flat(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }

    // Placing a generator away from a free geyser is refused up front, with
    // the reason shown to the player.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class VentPlacePatch
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        [HarmonyPrefix]
        public static bool Prefix(Player __instance, Piece piece, UnityEngine.Vector3 pos)
        {
            if (piece == null || piece.gameObject == null) return true;
            // The ordinal prefix test also matches a name with a suffix such as "(Clone)".
            if (!piece.gameObject.name.StartsWith("ELVOTIA_SkyTramVent", StringComparison.Ordinal)) return true;

            // The placement ghost's position is used when there is one, else the position passed
            // in.
            UnityEngine.Vector3 at = pos;
            if (__instance != null)
            {
                GameObject ghost = s_ghost(__instance);
                if (ghost != null) at = ghost.transform.position;
            }

            string why;
            if (TramVent.Allows(at, ZDOID.None, true, out why)) return true;
            if (__instance != null) __instance.Message(MessageHud.MessageType.Center, why, 0, null, false);
            // Returning false skips the game's own PlacePiece, so nothing is built.
            return false;
        }
    }
}
