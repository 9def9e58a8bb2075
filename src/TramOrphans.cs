using System.Collections.Generic;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// Removes tram pieces that have no controller behind them.
///
/// On the server, within a configurable range of the local player, every ZDO of a tram
/// prefab is checked. One that no loaded `ZNetView` claims though its area is loaded, or one
/// that has no creator recorded, is logged and destroyed. The sweep runs once at once and then on a
/// configurable interval.
/// </summary>
public static class TramOrphans
{
    private static bool s_ranOnce;
    private static float s_timer;

    internal static void Tick()
    {
        if (!Enabled())
        {
            return;
        }

        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer())
        {
            return;
        }

        Player self = TramNode.LocalPlayer();
        if (self == null || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
        {
            return;
        }

        // The first pass runs at once; later passes wait for the interval.
        s_timer -= Time.deltaTime;
        // The timer keeps counting down between passes and is reset to the full interval after
        // each sweep, so a sweep runs when it reaches zero.
        if (s_ranOnce && s_timer > 0f)
        {
            return;
        }

        s_timer = Interval();
        s_ranOnce = true;

        Sweep(self.transform.position);
    }

    private static float Interval()
    {
        // An unbound setting gives 60 seconds; a set value is kept between 10 and 600 seconds,
        // e.g. 5 becomes 10.
        return DvergrSkyTramPlugin.OrphanCleanupSeconds == null
            ? 60f
            : Mathf.Clamp(DvergrSkyTramPlugin.OrphanCleanupSeconds.Value, 10f, 600f);
    }

    private static bool Enabled()
    {
        return DvergrSkyTramPlugin.CleanupOrphanNodes != null
            && DvergrSkyTramPlugin.CleanupOrphanNodes.Value;
    }

    private static void Sweep(Vector3 near)
    {
        // The range is kept between 5 and 500 metres and defaults to 100 when the setting is
        // absent.
        float range = DvergrSkyTramPlugin.OrphanCleanupRange != null
            ? Mathf.Clamp(DvergrSkyTramPlugin.OrphanCleanupRange.Value, 5f, 500f)
            : 100f;

        Dictionary<ZDOID, ZNetView> controllers = new Dictionary<ZDOID, ZNetView>();
        ZNetView[] views = Object.FindObjectsOfType<ZNetView>();
        for (int i = 0; i < views.Length; i++)
        {
            ZDOID uid = ZdoIdOf(views[i]);
            // Views with no ZDO are skipped, and when two views share one id only the first found
            // is kept.
            if (uid.IsNone() || controllers.ContainsKey(uid))
            {
                continue;
            }
            controllers.Add(uid, views[i]);
        }

        ZDOMan zdos = ZDOMan.instance;
        if (zdos == null)
        {
            DvergrSkyTramPlugin.Debug("orphan sweep: no ZDOMan yet.");
            return;
        }

        int destroyed = 0;
        int found = 0;

        string[] names =
        {
            "DFG_SkyTramDepot",
            "DFG_SkyTramDock4",
            "DFG_SkyTramPower",
            "DFG_SkyTramPylon",
            "DFG_SkyTramRelay",
        };
        for (int n = 0; n < names.Length; n++)
        {
            List<ZDO> strays = new List<ZDO>();
            int cursor = 0;
            // Each call fills the batch and moves the cursor forward; the batch is emptied after
            // each call so handled ZDOs are not seen again. The call returns true once the scan is
            // finished, so the last batch is read too before the loop stops.
            bool done;
            do
            {
                done = zdos.GetAllZDOsWithPrefabIterative(names[n], strays, ref cursor);
                for (int i = 0; i < strays.Count; i++)
                {
                    ZDO stray = strays[i];
                    // Null the slot before acting, so the batch no longer holds a ZDO
                    // that may be destroyed below.
                    strays[i] = null;

                    if (stray == null || stray.m_uid.IsNone())
                    {
                        continue;
                    }

                    Vector3 pos = stray.GetPosition();
                    // Squared distances avoid a square root, e.g. a range of 100 compares against
                    // 10000.
                    if ((pos - near).sqrMagnitude > range * range)
                    {
                        continue;
                    }

                    ZNetView controller;
                    bool claimed = controllers.TryGetValue(stray.m_uid, out controller);

                    // A placed ZDO belongs to the player who built it. One with no creator
                    // is treated as a placement preview that became a world object.
                    bool preview = stray.GetLong(ZDOVars.s_creator) == 0;

                    // Where the zone is not loaded, or its objects are not spawned yet, a placed
                    // piece has no view of its own right, so there only a preview is judged.
                    if (!claimed && !preview && !ZNetScene.instance.IsAreaReady(pos))
                    {
                        continue;
                    }

                    // Only a piece that is both claimed and has a creator survives; failing either
                    // test makes it a candidate.
                    if (claimed && !preview)
                    {
                        continue;
                    }

                    found++;

                    // Name the reason, so the log tells the two cases apart.
                    string reason = !claimed
                        ? "nothing in the world claims it"
                        : "it has no creator, so it is a placement preview that became a world object";

                    if (DvergrSkyTramPlugin.Log != null)
                    {
                        DvergrSkyTramPlugin.Log.LogWarning(
                            "Sky-Tram: removing orphaned " + names[n] + " ZDO " + stray.m_uid
                            + " at " + pos + " — " + reason + ".");
                    }

                    // The loaded object is destroyed together with its ZDO, so no live view is
                    // left pointing at a removed ZDO.
                    if (claimed && controller != null)
                    {
                        Object.Destroy(controller.gameObject);
                    }

                    zdos.DestroyZDO(stray);
                    destroyed++;
                }

                strays.Clear();
            }
            while (!done);
        }

        if (DvergrSkyTramPlugin.Log != null)
        {
            // The summary is logged even when nothing was removed, so every pass leaves one line.
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: orphan sweep — " + destroyed + " removed, " + found
                + " candidate(s) within " + Mathf.RoundToInt(range) + " m.");
        }
    }

    /// <summary>
    /// The ZDO id behind a view, or `ZDOID.None` when the view is missing, invalid or has
    /// no ZDO.
    /// </summary>
    private static ZDOID ZdoIdOf(ZNetView view)
    {
        if (view == null || !view.IsValid())
        {
            return ZDOID.None;
        }

        ZDO zdo = view.GetZDO();
        return zdo == null ? ZDOID.None : zdo.m_uid;
    }
}
