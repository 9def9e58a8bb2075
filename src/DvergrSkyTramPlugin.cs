/*
 * Registers the Sky-Tram plugin with BepInEx, binds every setting into public static ConfigEntry
 * fields that the other Tram types read, and drives those types from Unity's lifecycle callbacks.
 * Awake binds the configuration first and stops there when Enabled is off. Otherwise it applies
 * the Harmony patches, initialises the pieces, starts the dock web page and registers the Sky-Tram
 * board. Update and OnGUI then forward each frame to the subsystems' Tick and Draw methods in a
 * fixed order while Enabled holds, and OnDestroy shuts them down and removes the patches. The
 * class also maps model roles to configurable glTF node names through BindPart and PartName, and
 * finds files shipped beside the plugin.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>
    /// BepInDependency defaults to a hard dependency, so BepInEx loads this plugin only after both
    /// listed GUIDs have loaded, and skips it when either is absent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.dfghub.dfghub")]
    public class DvergrSkyTramPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id, so UnpatchAll(Id) in OnDestroy removes only the
        /// patches applied under this id. Changing it also changes which plugin other mods see in
        /// their dependency attributes.
        /// </summary>
        public const string PluginGUID = "com.elvotia.dvergarskytram";
        public const string PluginName = "Dvergr Sky-Tram";
        /// <summary>
        /// Appears in the plugin attribute and in the load message written at the end of Awake.
        /// </summary>
        public const string PluginVersion = "1.3.7";

        // Tab the Sky-Tram board files under on the Main Hall monitor.
        public const string BoardTab = "tram";

        /// <summary>
        /// Set at the start of Awake and null before then, so Debug and PluginFile must not run
        /// before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null when the plugin is disabled in config or when the Harmony constructor throws,
        /// which is why OnDestroy checks it before unpatching.
        /// </summary>
        HarmonyLib.Harmony m_harmony;
        /// <summary>
        /// Maps a role name such as "TramGripA" to its config entry. BindPart fills it and PartName
        /// reads it. It is static while Config belongs to the instance, so the entries come from
        /// whichever instance last ran BindConfig.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<string>> s_parts = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Awake reads this once, to decide whether anything is patched or initialised, and Update
        /// and OnGUI read it again every frame.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> FreeBuild;
        public static ConfigEntry<bool> CleanupOrphanNodes;
        public static ConfigEntry<float> OrphanCleanupRange;
        public static ConfigEntry<float> OrphanCleanupSeconds;
        /// <summary>
        /// Read once at startup according to its description. The default of -1 is the invulnerable
        /// case.
        /// </summary>
        public static ConfigEntry<float> Health;
        public static ConfigEntry<float> TramSpeed;
        public static ConfigEntry<float> FuelPerKm;
        public static ConfigEntry<float> TurnRate;
        public static ConfigEntry<float> BobAmplitude;
        public static ConfigEntry<float> ChargePerKm;
        public static ConfigEntry<float> NodeCapacity;
        public static ConfigEntry<float> LinePerSec;
        public static ConfigEntry<float> PowerBindRange;
        public static ConfigEntry<float> TurbineBindRange;
        public static ConfigEntry<float> HearthPerMin;
        public static ConfigEntry<float> FurnacePerMin;
        public static ConfigEntry<float> WindPerMin;
        public static ConfigEntry<float> DynamoPerMin;
        public static ConfigEntry<float> TurbinePerMin;
        public static ConfigEntry<float> TurbineMinDepth;
        public static ConfigEntry<float> TurbineFullDepth;
        public static ConfigEntry<float> CoalPerMin;
        public static ConfigEntry<float> CoalPerItem;
        public static ConfigEntry<float> TarPerMin;
        public static ConfigEntry<float> TarPerItem;
        public static ConfigEntry<float> GeothermalPerMin;
        public static ConfigEntry<float> GeyserRadius;
        public static ConfigEntry<string> GeyserPrefabs;
        public static ConfigEntry<float> CellCapacity;
        public static ConfigEntry<float> ShipCell;
        public static ConfigEntry<float> ShipChargePerSec;
        public static ConfigEntry<bool> PowerMonitor;
        public static ConfigEntry<float> PowerMonitorRange;
        /// <summary>
        /// Each model has a Scale, Yaw and OffsetY triple. Scale multiplies the exported size, so a
        /// model exported about 1 long at scale 4 ends up about 4 m.
        /// </summary>
        public static ConfigEntry<float> HearthScale;
        public static ConfigEntry<float> HearthYaw;
        public static ConfigEntry<float> HearthOffsetY;
        public static ConfigEntry<float> FurnaceScale;
        public static ConfigEntry<float> FurnaceYaw;
        public static ConfigEntry<float> FurnaceOffsetY;
        public static ConfigEntry<float> SpindleScale;
        public static ConfigEntry<float> SpindleYaw;
        public static ConfigEntry<float> SpindleOffsetY;
        public static ConfigEntry<float> DynamoScale;
        public static ConfigEntry<float> DynamoYaw;
        public static ConfigEntry<float> DynamoOffsetY;
        public static ConfigEntry<float> TurbineScale;
        public static ConfigEntry<float> TurbineYaw;
        public static ConfigEntry<float> TurbineOffsetY;
        public static ConfigEntry<float> CellScale;
        public static ConfigEntry<float> CellYaw;
        public static ConfigEntry<float> CellOffsetY;
        public static ConfigEntry<float> CoalScale;
        public static ConfigEntry<float> CoalYaw;
        public static ConfigEntry<float> CoalOffsetY;
        public static ConfigEntry<float> TarScale;
        public static ConfigEntry<float> TarYaw;
        public static ConfigEntry<float> TarOffsetY;
        public static ConfigEntry<float> VentScale;
        public static ConfigEntry<float> VentYaw;
        public static ConfigEntry<float> VentOffsetY;
        /// <summary>
        /// Cost strings are comma-separated PrefabName:amount pairs, with an optional third field
        /// for quality, as in Wood:10:2.
        /// </summary>
        public static ConfigEntry<string> HearthCost;
        public static ConfigEntry<string> FurnaceCost;
        public static ConfigEntry<string> SpindleCost;
        public static ConfigEntry<string> DynamoCost;
        public static ConfigEntry<string> TurbineCost;
        public static ConfigEntry<string> CoalCost;
        public static ConfigEntry<string> TarCost;
        public static ConfigEntry<string> VentCost;
        public static ConfigEntry<string> CellCost;
        /// <summary>
        /// Together with RequireLineOfSight and MaxLinksPerNode, this bounds which cables may be
        /// made between nodes.
        /// </summary>
        public static ConfigEntry<float> MaxCableSpanDistance;
        public static ConfigEntry<bool> RequireLineOfSight;
        public static ConfigEntry<int> MaxLinksPerNode;
        public static ConfigEntry<float> CableSag;
        public static ConfigEntry<float> CableDrawRange;
        public static ConfigEntry<float> CableWidth;
        public static ConfigEntry<bool> BuildGuideEnabled;
        public static ConfigEntry<KeyCode> BuildGuideToggleKey;
        public static ConfigEntry<bool> BuildGuideShowHud;
        public static ConfigEntry<bool> BuildGuideShowReticle;
        public static ConfigEntry<float> DepotScale;
        public static ConfigEntry<float> DepotYaw;
        public static ConfigEntry<float> DepotOffsetY;
        public static ConfigEntry<float> PylonScale;
        public static ConfigEntry<float> RelayScale;
        public static ConfigEntry<float> PylonYaw;
        public static ConfigEntry<float> PylonOffsetY;
        public static ConfigEntry<float> RelayYaw;
        public static ConfigEntry<float> RelayOffsetY;
        public static ConfigEntry<float> MastScale;
        public static ConfigEntry<float> TramScale;
        public static ConfigEntry<float> TramYaw;
        public static ConfigEntry<float> TramOffsetY;
        public static ConfigEntry<float> BalloonLift;
        public static ConfigEntry<float> BallistaScale;
        public static ConfigEntry<float> BigTramScale;
        public static ConfigEntry<float> BigTramYaw;
        public static ConfigEntry<float> BigTramOffsetY;
        public static ConfigEntry<float> FlyingBaseScale;
        public static ConfigEntry<float> FlyingBaseYaw;
        public static ConfigEntry<float> FlyingBaseOffsetY;
        public static ConfigEntry<float> Dock4Scale;
        public static ConfigEntry<float> Dock4Yaw;
        public static ConfigEntry<float> Dock4OffsetY;
        public static ConfigEntry<float> PowerScale;
        public static ConfigEntry<float> PowerYaw;
        public static ConfigEntry<float> PowerOffsetY;
        /// <summary>
        /// Holds four semicolon-separated x,y,z,yaw spots, or empty to use the measured apron.
        /// </summary>
        public static ConfigEntry<string> DockPads;
        public static ConfigEntry<int> WebPort;
        public static ConfigEntry<float> BigPace;
        public static ConfigEntry<string> DepotCost;
        public static ConfigEntry<string> Dock4Cost;
        public static ConfigEntry<string> PowerCost;
        public static ConfigEntry<string> PylonCost;
        public static ConfigEntry<string> RelayCost;
        public static ConfigEntry<string> TramCost;
        /// <summary>
        /// Each upgrade string is one tier per semicolon, and each tier is a list of cost pairs.
        /// </summary>
        public static ConfigEntry<string> StorageUpgrade;
        public static ConfigEntry<string> SpeedUpgrade;
        public static ConfigEntry<string> TurretUpgrade;
        public static ConfigEntry<string> DockStorageUpgrade;
        public static ConfigEntry<float> DefenseRange;
        public static ConfigEntry<float> DefenseScanSeconds;
        public static ConfigEntry<float> DefenseDamageMult;
        public static ConfigEntry<bool> DefendWhileMoving;

        void Awake()
        {
            // Assigned before BindConfig and everything else, because every later log call and
            // Debug call goes through this static.
            Log = Logger;
            // Bound before the Enabled check, so the config file keeps every entry even when the
            // plugin is switched off.
            BindConfig();

            // When disabled, nothing below runs: no patches, no piece registration, no web page
            // and no board. OnDestroy then finds m_harmony null.
            if (Enabled != null && !Enabled.Value)
            {
                Log.LogInfo("Dvergr Sky-Tram is disabled in config.");
                return;
            }

            // A patching failure is logged and startup carries on, so the pieces and the web page
            // still initialise without the patches.
            try
            {
                // Uses PluginGUID as the Harmony id, which the UnpatchAll call in OnDestroy relies
                // on.
                m_harmony = new HarmonyLib.Harmony(PluginGUID);
                m_harmony.PatchAll();
            }
            catch (System.Exception e) { Log.LogError("Sky-Tram: failed to apply Harmony patches: " + e); }

            // Runs after patching and after BindConfig, so piece setup can read the bound scales,
            // costs and FreeBuild.
            TramPiece.Initialize();
            TramDockWeb.Start();

            // Registers TramBoard.Draw under the "tram" tab with the title "Sky-Tram".
            // HallClient.Flush in Update is called every frame after this.
            MyMods.HallClient.Bind(BoardTab, "Sky-Tram", 60, TramBoard.Draw);

            Log.LogInfo($"Dvergr Sky-Tram v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Subsystems tick once per frame in the order listed. A system that reads state another
        /// system updated in the same frame relies on coming after it in this list.
        /// </summary>
        void Update()
        {
            // Runs before the Enabled check, so it is called every frame even when the plugin is
            // disabled.
            MyMods.HallClient.Flush();
            // Enabled is read live here, so turning it off at runtime stops every tick below on
            // the next frame. Patches applied in Awake stay in place.
            if (Enabled == null || !Enabled.Value) return;
            // Piece handling runs first and RepairShaders and RepairEdges come next, before the
            // orphan sweep, the network and flight ticks work on nodes.
            TramPiece.Update();
            SkyTramGlb.RepairShaders();
            TramNode.RepairEdges();
            TramOrphans.Tick();
            TramNetwork.Tick();
            TramFlight.Tick();
            TramHeavy.RefreshCache();
            TramPower.Tick();
            TramNodePanel.Tick();
            // Drains work queued by the dock web page on the main thread, between the power and
            // mast ticks.
            TramDockWeb.Drain();
            TramMast.Tick();
            TramBuildGuide.Tick();
            TramRoutes.Tick();
        }

        /// <summary>
        /// Unity's immediate-mode GUI draws in call order, so the build guide is drawn over the
        /// node panel, and the node panel over the power monitor.
        /// </summary>
        void OnGUI()
        {
            // The same live Enabled check as Update, so nothing is drawn while the plugin is
            // switched off.
            if (Enabled == null || !Enabled.Value) return;
            TramPowerMonitor.Draw();
            TramNodePanel.Draw();
            TramBuildGuide.DrawGUI();
        }

        /// <summary>
        /// Runs whether or not Awake got past the Enabled check, so each Shutdown and Close call
        /// here is reached even for systems that were never started.
        /// </summary>
        void OnDestroy()
        {
            // The web page is stopped first, before the panel, guide, RPC, network and piece
            // systems it may call into are shut down.
            TramDockWeb.Stop();
            TramNodePanel.Close();
            TramBuildGuide.Shutdown();
            TramRpc.Shutdown();
            TramNetwork.Shutdown();
            TramPiece.Shutdown();
            // Removes only the patches registered under this plugin's id and leaves other mods'
            // Harmony patches alone.
            if (m_harmony != null) m_harmony.UnpatchAll(m_harmony.Id);
        }

        /// <summary>
        /// Writes only when DebugLogging is bound and on. The null check keeps a call made before
        /// BindConfig from throwing.
        /// </summary>
        internal static void Debug(string message)
        {
            if (DebugLogging != null && DebugLogging.Value)
                Log.LogInfo($"[Sky-Tram] {message}");
        }

        /// <summary>
        /// Each Config.Bind looks up the entry by section and key in the config file and returns
        /// the saved value if there is one, otherwise the default. Renaming a key or section
        /// therefore drops a user's saved value back to the default. Where a Bind call sits in this
        /// method does not decide its section; ChargePerKm sits among the tram settings yet is
        /// filed under "8 - Power".
        /// </summary>
        void BindConfig()
        {
            Enabled = Config.Bind("1 - General", "Enabled", true, "Master switch.");
            DebugLogging = Config.Bind("1 - General", "DebugLogging", false,
                "Log rig measurements, resolved part indices and per-dispatch decisions.");
            // Only the description ties this to world load. Nothing in this class reads it.
            FreeBuild = Config.Bind("1 - General", "FreeBuild", false,
                "Testing switch. When on, every Sky-Tram Hammer piece places with no "
                + "material cost. Ships, fuel and upgrades still charge. Read when "
                + "the world loads, so change it and reload.");
            // The setting text says it is read once per session on the host, and only within
            // OrphanCleanupRange. That range limit, with the sweep's check that a piece's area is
            // loaded, is what keeps a piece in an unloaded chunk from being removed, so keep both
            // when changing the sweep.
            CleanupOrphanNodes = Config.Bind("1 - General", "CleanupOrphanNodes", true,
                "Host only, once per session. Remove depot and pylon ZDOs that nothing in the "
                + "world claims. ZNetView.Awake creates a ZDO, and one that is never claimed "
                + "is re-reported fifty times a second on every load. Only ZDOs within "
                + "OrphanCleanupRange of you are considered, so a piece standing in an "
                + "unloaded chunk is never mistaken for a stray.");
            // With the default of 100, a stray ZDO 150 m away is left alone until you walk within
            // 100 m of it.
            OrphanCleanupRange = Config.Bind("1 - General", "OrphanCleanupRange", 100f,
                "How near you a stray must be before it is removed, in metres. Raise it if you "
                + "build far from where you stand; lower it to be more cautious.");
            // At 60 seconds, strays made by the build-menu ghost can be logged for at most one
            // minute before the next sweep removes them.
            OrphanCleanupSeconds = Config.Bind("1 - General", "OrphanCleanupSeconds", 60f,
                "How often the sweep repeats, in seconds. The build-menu ghost re-instantiates the "
                + "selected piece and every ZNetView.Awake creates a ZDO, so strays can be "
                + "created continuously while you look at a preview; this bounds the log flood "
                + "to one interval instead of the whole session.");
            // Any value other than -1 is taken as hit points by whatever code reads Health.
            Health = Config.Bind("1 - General", "Health", -1f,
                "Hit points of depots, pylons, quays and airships. -1 leaves them invulnerable. A restart is required.");

            // Bind is given no AcceptableValueRange, so BepInEx itself does not hold the value to
            // the 2-20 range named in the description.
            TramSpeed = Config.Bind("2 - Trams", "TramSpeed", 8f,
                "Cruising speed in metres per second (2-20). Server-authoritative: the value is "
                + "read by the host and pushed to clients.");
            // At 0.25 a 12 km trip corresponds to 3 cores. How a fraction of a core is rounded is
            // left to the code that reads FuelPerKm.
            FuelPerKm = Config.Bind("2 - Trams", "FuelPerKm", 0.25f,
                "Surtling Cores burned per kilometre when the ship cell cannot cover the trip. "
                + "0.25 means one core every 4 km. 1 charge still flies the ship 1 km when the cell has it.");
            // With the default of 1, a full 30-charge ship cell covers 30 km before cores are
            // burned.
            ChargePerKm = Config.Bind("8 - Power", "ChargePerKm", 1f,
                "Charge a flight spends per kilometre when the ship cell covers it.");
            // A node with two capacitor banks holds 40 + 2 × 50 = 140 charge at the defaults.
            NodeCapacity = Config.Bind("8 - Power", "NodeCapacity", 40f,
                "Charge a depot, quay or pylon holds before any capacitor bank.");
            // Limits transfer per cable per second. A node with three cables can therefore
            // exchange up to three charge per second at the default.
            LinePerSec = Config.Bind("8 - Power", "LinePerSec", 1f,
                "Charge one cable may move from the fuller end to the emptier end, per second.");
            PowerBindRange = Config.Bind("8 - Power", "PowerBindRange", 12f,
                "Metres a generator or capacitor may stand from the node it feeds.");
            TurbineBindRange = Config.Bind("8 - Power", "TurbineBindRange", 30f,
                "Metres a water turbine may stand from the node it feeds. A quay is long.");
            HearthPerMin = Config.Bind("8 - Power", "HearthPerMin", 1f,
                "Charge per minute from a hearth boiler while it has fuel and the bus has room.");
            // At 4 per minute and four charge to a core, a furnace at default settings burns one
            // Surtling core a minute.
            FurnacePerMin = Config.Bind("8 - Power", "FurnacePerMin", 4f,
                "Charge per minute from a core furnace. One Surtling core is four charge.");
            WindPerMin = Config.Bind("8 - Power", "WindPerMin", 1f,
                "Charge per minute from a wind spindle. It takes no fuel.");
            DynamoPerMin = Config.Bind("8 - Power", "DynamoPerMin", 3f,
                "Charge per minute from an eitr dynamo. It takes no fuel.");
            // Read together with TurbineMinDepth and TurbineFullDepth. At the defaults the turbine
            // gives nothing under 1 m of water and its full 2 per minute at 3 m or more.
            TurbinePerMin = Config.Bind("8 - Power", "TurbinePerMin", 2f,
                "Charge per minute from a water turbine once the water is deep enough.");
            TurbineMinDepth = Config.Bind("8 - Power", "TurbineMinDepth", 1f,
                "Metres of water over the turbine base before it runs at all.");
            TurbineFullDepth = Config.Bind("8 - Power", "TurbineFullDepth", 3f,
                "Metres of water over the turbine base at which it reaches full output.");
            // At 10 charge a minute and 2 charge per coal, a coal generator burns 5 coal a minute.
            CoalPerMin = Config.Bind("8 - Power", "CoalPerMin", 10f,
                "Charge per minute from a coal generator. It burns coal only, and faster than the hearth.");
            CoalPerItem = Config.Bind("8 - Power", "CoalPerItem", 2f,
                "Charge one coal buys in a coal generator. The hearth still buys one charge from one coal.");
            // At 16 charge a minute and 8 charge per tar, a tar generator burns 2 tar a minute.
            TarPerMin = Config.Bind("8 - Power", "TarPerMin", 16f,
                "Charge per minute from a tar generator.");
            TarPerItem = Config.Bind("8 - Power", "TarPerItem", 8f,
                "Charge one tar buys in a tar generator.");
            GeothermalPerMin = Config.Bind("8 - Power", "GeothermalPerMin", 12f,
                "Charge per minute from a geothermal generator standing on a swamp geyser. It takes no fuel.");
            GeyserRadius = Config.Bind("8 - Power", "GeyserRadius", 6f,
                "Metres from a geyser the geothermal generator must stand. One generator to a vent.");
            // Prefab names are separated by commas, so a second vent type is added as
            // "fire_hole,OtherPrefab".
            GeyserPrefabs = Config.Bind("8 - Power", "GeyserPrefabs", "fire_hole",
                "Prefab names of the vents a geothermal generator can stand on, separated by commas.");
            CellCapacity = Config.Bind("8 - Power", "CellCapacity", 50f,
                "Charge one capacitor bank adds to its node.");
            // At 2 charge a second, an empty 30-charge cell fills in 15 seconds, if its node has
            // the charge to give.
            ShipCell = Config.Bind("8 - Power", "ShipCell", 30f,
                "Charge an airship cell holds. It fills from the dock it is berthed at.");
            ShipChargePerSec = Config.Bind("8 - Power", "ShipChargePerSec", 2f,
                "Charge per second a docked airship drinks from its node.");

            // PowerMonitorRange sets the distance at which this readout shows.
            PowerMonitor = Config.Bind("8 - Power", "PowerMonitor", true,
                "Shows a power readout above nearby depots, quays, pylons, relays and Base Power.");
            PowerMonitorRange = Config.Bind("8 - Power", "PowerMonitorRange", 32f,
                "Metres at which a node's power readout appears.");

            // Model settings run in pairs or triples per part. Yaw -90 turns the export a quarter
            // turn, and an OffsetY of 0 leaves the model base where it was exported.
            HearthScale = Config.Bind("4 - Models", "HearthScale", 2f,
                "Scale of part_hearth.glb. The export is about 1 on its longest side.");
            HearthYaw = Config.Bind("4 - Models", "HearthYaw", -90f, "Hearth boiler yaw in degrees.");
            HearthOffsetY = Config.Bind("4 - Models", "HearthOffsetY", 0f, "Hearth boiler vertical offset in metres.");

            FurnaceScale = Config.Bind("4 - Models", "FurnaceScale", 2.5f, "Scale of part_furnace.glb.");
            FurnaceYaw = Config.Bind("4 - Models", "FurnaceYaw", -90f, "Core furnace yaw in degrees.");
            FurnaceOffsetY = Config.Bind("4 - Models", "FurnaceOffsetY", 0f, "Core furnace vertical offset in metres.");

            // The export is about 1 tall, so scale 4 makes a spindle about 4 m tall.
            SpindleScale = Config.Bind("4 - Models", "SpindleScale", 4f,
                "Scale of part_spindle.glb. The export is about 1 tall.");
            SpindleYaw = Config.Bind("4 - Models", "SpindleYaw", -90f, "Wind spindle yaw in degrees.");
            SpindleOffsetY = Config.Bind("4 - Models", "SpindleOffsetY", 0f, "Wind spindle vertical offset in metres.");

            DynamoScale = Config.Bind("4 - Models", "DynamoScale", 2f, "Scale of part_dynamo.glb.");
            DynamoYaw = Config.Bind("4 - Models", "DynamoYaw", -90f, "Eitr dynamo yaw in degrees.");
            DynamoOffsetY = Config.Bind("4 - Models", "DynamoOffsetY", 0f, "Eitr dynamo vertical offset in metres.");

            TurbineScale = Config.Bind("4 - Models", "TurbineScale", 4f,
                "Scale of water_turbine.glb. The export is about 1 tall.");
            TurbineYaw = Config.Bind("4 - Models", "TurbineYaw", -90f, "Water turbine yaw in degrees.");
            TurbineOffsetY = Config.Bind("4 - Models", "TurbineOffsetY", 0f, "Water turbine vertical offset in metres.");

            CellScale = Config.Bind("4 - Models", "CellScale", 2.5f, "Scale of part_cell.glb.");
            CellYaw = Config.Bind("4 - Models", "CellYaw", -90f, "Capacitor bank yaw in degrees.");
            CellOffsetY = Config.Bind("4 - Models", "CellOffsetY", 0f, "Capacitor bank vertical offset in metres.");

            // The coal, tar and geothermal generators reuse another part's model, so only their
            // scale, yaw and offset set them apart.
            CoalScale = Config.Bind("4 - Models", "CoalScale", 3.2f,
                "Scale of the coal generator. It borrows part_furnace.glb until it has its own model.");
            CoalYaw = Config.Bind("4 - Models", "CoalYaw", -90f, "Coal generator yaw in degrees.");
            CoalOffsetY = Config.Bind("4 - Models", "CoalOffsetY", 0f, "Coal generator vertical offset in metres.");

            TarScale = Config.Bind("4 - Models", "TarScale", 2.6f,
                "Scale of the tar generator. It borrows part_dynamo.glb until it has its own model.");
            TarYaw = Config.Bind("4 - Models", "TarYaw", -90f, "Tar generator yaw in degrees.");
            TarOffsetY = Config.Bind("4 - Models", "TarOffsetY", 0f, "Tar generator vertical offset in metres.");

            VentScale = Config.Bind("4 - Models", "VentScale", 2.8f,
                "Scale of the geothermal generator. It borrows part_hearth.glb until it has its own model.");
            VentYaw = Config.Bind("4 - Models", "VentYaw", -90f, "Geothermal generator yaw in degrees.");
            VentOffsetY = Config.Bind("4 - Models", "VentOffsetY", 0f, "Geothermal generator vertical offset in metres.");

            // Cost strings are parsed elsewhere. A malformed pair is handled there, not here.
            HearthCost = Config.Bind("5 - Crafting", "HearthCost", "Wood:20,Coal:10,Iron:2",
                "Hammer cost for the hearth boiler.");
            FurnaceCost = Config.Bind("5 - Crafting", "FurnaceCost", "Iron:10,SurtlingCore:2,BlackMarble:4",
                "Hammer cost for the core furnace.");
            // The third field is quality, so Wood:10:2 asks for ten wood at quality 2.
            SpindleCost = Config.Bind("5 - Crafting", "SpindleCost", "Iron:8,Bronze:4,Wood:10:2",
                "Hammer cost for the wind spindle. Wood at quality 2 is core wood.");
            DynamoCost = Config.Bind("5 - Crafting", "DynamoCost", "BlackMarble:8,Copper:6,Iron:4",
                "Hammer cost for the eitr dynamo.");
            TurbineCost = Config.Bind("5 - Crafting", "TurbineCost", "Iron:12,Bronze:6,Chain:2",
                "Hammer cost for the water turbine.");
            CoalCost = Config.Bind("5 - Crafting", "CoalCost", "Iron:16,Copper:8,Stone:20",
                "Hammer cost for the coal generator.");
            TarCost = Config.Bind("5 - Crafting", "TarCost", "Iron:20,Bronze:8,Tar:8",
                "Hammer cost for the tar generator.");
            VentCost = Config.Bind("5 - Crafting", "VentCost", "Iron:24,BlackMarble:8,SurtlingCore:2",
                "Hammer cost for the geothermal generator.");
            CellCost = Config.Bind("5 - Crafting", "CellCost", "Iron:8,Copper:4",
                "Hammer cost for one capacitor bank.");

            // At 60 degrees a second, the airship needs 3 seconds to turn fully about.
            TurnRate = Config.Bind("2 - Trams", "TurnRate", 60f,
                "Rate the zeppelin yaws towards the next waypoint, in degrees per second.");
            BobAmplitude = Config.Bind("2 - Trams", "BobAmplitude", 0.35f,
                "How hard the rig bobs and banks while moving, scaled by speed.");
            // At the defaults the larger hull cruises at 0.85 × 8 = 6.8 m/s. With the second speed
            // tier (×1.5) that becomes 10.2 m/s.
            BigPace = Config.Bind("2 - Trams", "BigPace", 0.85f,
                "The larger airship's cruise speed as a fraction of TramSpeed, before upgrades. "
                + "0.85 is a little slower than the smaller hull.");

            // No AcceptableValueRange is given, so the 20-300 in the description is not applied by
            // BepInEx.
            MaxCableSpanDistance = Config.Bind("3 - Network", "MaxCableSpanDistance", 120f,
                "Largest gap a cable may span between two nodes, in metres (20-300).");
            RequireLineOfSight = Config.Bind("3 - Network", "RequireLineOfSight", true,
                "Refuse a cable whose straight line crosses terrain or a structure. "
                + "Foliage and creatures never block it.");
            // An int entry, unlike the float network settings around it.
            MaxLinksPerNode = Config.Bind("3 - Network", "MaxLinksPerNode", 16,
                "Cap on cables leaving one node. Keeps a ZDO from growing without bound "
                + "and stops the network degenerating into an all-to-all mesh.");
            // Sag scales with span, so a 100 m span sags about 6 m from its chord at 0.06, and a
            // 20 m span about 1.2 m.
            CableSag = Config.Bind("3 - Network", "CableSag", 0.06f,
                "Sag as a fraction of span length. Applied about the chord, so a depot-to-pylon "
                + "span can climb instead of hanging below both ends.");
            CableDrawRange = Config.Bind("3 - Network", "CableDrawRange", 220f,
                "Cables further than this from the camera are not drawn.");
            CableWidth = Config.Bind("3 - Network", "CableWidth", 0.09f,
                "Rendered cable thickness in metres.");

            BuildGuideEnabled = Config.Bind("3 - Network", "BuildGuideEnabled", true,
                "Shows real-time cable range lines and HUD status when placing Sky-Tram towers, pylons, and depots.");
            // KeyCode.None is the default, which means no hotkey until one is set.
            BuildGuideToggleKey = Config.Bind("3 - Network", "BuildGuideToggleKey", KeyCode.None,
                "Optional hotkey to toggle the build range guide on and off while placing pieces.");
            BuildGuideShowHud = Config.Bind("3 - Network", "BuildGuideShowHud", true,
                "Shows the top HUD telemetry banner when placing Sky-Tram towers.");
            BuildGuideShowReticle = Config.Bind("3 - Network", "BuildGuideShowReticle", false,
                "Shows the distance badge under the center crosshairs when placing Sky-Tram towers.");

            // Scale 8 on an export 0.979 long gives a depot about 7.8 m long.
            DepotScale = Config.Bind("4 - Models", "DepotScale", 8f,
                "Scale of platform_norope.glb, which is 0.979 long as exported.");
            DepotYaw = Config.Bind("4 - Models", "DepotYaw", -90f, "Depot yaw in degrees.");
            DepotOffsetY = Config.Bind("4 - Models", "DepotOffsetY", 0f, "Depot vertical offset in metres.");

            // Scale 10 on an export 0.999 tall gives a pylon about 10 m tall. The relay uses the
            // same model at scale 4.
            PylonScale = Config.Bind("4 - Models", "PylonScale", 10f,
                "Scale of tower.glb on the line pylon, which is 0.999 tall as exported.");
            PylonYaw = Config.Bind("4 - Models", "PylonYaw", -90f, "Pylon yaw in degrees.");
            PylonOffsetY = Config.Bind("4 - Models", "PylonOffsetY", 0f, "Pylon vertical offset in metres.");
            RelayScale = Config.Bind("4 - Models", "RelayScale", 4f,
                "Scale of tower.glb on the yard relay. 4 is about 4 m tall, for chaining "
                + "machines around a base.");
            RelayYaw = Config.Bind("4 - Models", "RelayYaw", -90f, "Relay yaw in degrees.");
            RelayOffsetY = Config.Bind("4 - Models", "RelayOffsetY", 0f, "Relay vertical offset in metres.");

            MastScale = Config.Bind("4 - Models", "MastScale", 1.2f,
                "Height of part_mast.glb in metres. The export is 1 tall, with the foot at the base and the ball at the top.");

            // Scale 7 on an export 0.975 long gives an airship about 6.8 m long.
            TramScale = Config.Bind("4 - Models", "TramScale", 7f,
                "Scale of airship_norope.glb, which is 0.975 long as exported.");
            TramYaw = Config.Bind("4 - Models", "TramYaw", 90f,
                "Tram yaw in degrees. 90 points the bow along travel.");
            TramOffsetY = Config.Bind("4 - Models", "TramOffsetY", 0f, "Tram vertical offset in metres.");

            BalloonLift = Config.Bind("4 - Models", "BalloonLift", 1.6f,
                "How far the balloon is raised above the deck, in metres, so a seated "
                + "rider has head room. 0 leaves the export as authored. The deck, the "
                + "bench and the cable wheels stay put.");

            // Scale 2 on 0.871 is about 1.74 m, roughly a quarter of the 6.8 m zeppelin.
            BallistaScale = Config.Bind("4 - Models", "BallistaScale", 2f,
                "Scale of part_ballista.glb, which is 0.871 long as exported. 2.0 makes it "
                + "roughly a quarter of the zeppelin's length.");

            // Scale 14 on an export about 0.63 long gives about 8.8 m, against 6.8 m for the
            // smaller hull.
            BigTramScale = Config.Bind("4 - Models", "BigTramScale", 14f,
                "Scale of bigship.glb. The export is about 0.63 long, so 14 is a little "
                + "longer than the smaller airship.");
            BigTramYaw = Config.Bind("4 - Models", "BigTramYaw", 90f,
                "Large airship yaw in degrees. 90 points the bow along travel, the same as the smaller hull.");
            BigTramOffsetY = Config.Bind("4 - Models", "BigTramOffsetY", 0f,
                "Large airship vertical offset in metres.");

            FlyingBaseScale = Config.Bind("4 - Models", "FlyingBaseScale", 16f,
                "Scale of frlying_base.glb. The export is about 0.77 m across and 0.38 m "
                + "tall, so 16 is about 12 m across, sized to sit on a Base Power arm.");
            FlyingBaseYaw = Config.Bind("4 - Models", "FlyingBaseYaw", 0f,
                "Flying base yaw in degrees. 0 points the model's +Z along travel.");
            FlyingBaseOffsetY = Config.Bind("4 - Models", "FlyingBaseOffsetY", 0f,
                "Flying base vertical offset in metres.");

            // Scale 24 on about 0.78 m gives about 18.7 m across.
            Dock4Scale = Config.Bind("4 - Models", "Dock4Scale", 24f,
                "Scale of industrialplatform.glb. The export is about 0.78 m across, so 24 "
                + "is about 19 m, the same footprint as the old quay.");
            Dock4Yaw = Config.Bind("4 - Models", "Dock4Yaw", -90f, "Quay yaw in degrees.");
            Dock4OffsetY = Config.Bind("4 - Models", "Dock4OffsetY", 0f, "Quay vertical offset in metres.");

            // Scale 34 gives about 27.9 m across from 0.82 and 33.3 m tall from 0.98.
            PowerScale = Config.Bind("4 - Models", "PowerScale", 34f,
                "Scale of base_power.glb. The export is about 0.82 m across and 0.98 m "
                + "tall, so 34 is about 28 m across and 33 m tall, with room for four "
                + "heavy bases on the arms.");
            PowerYaw = Config.Bind("4 - Models", "PowerYaw", 0f, "Base Power yaw in degrees.");
            PowerOffsetY = Config.Bind("4 - Models", "PowerOffsetY", 0f,
                "Base Power vertical offset in metres.");

            // One spot reads x,y,z,yaw in the quay's own space, such as 2,0.5,-4,0. Four of them
            // are joined by semicolons.
            DockPads = Config.Bind("4 - Models", "DockPads", "",
                "Four quay landing spots, each x,y,z,yaw separated by semicolons. "
                + "x,y,z are metres in the quay's own space. yaw is degrees added to "
                + "the quay's facing. Empty uses the measured apron.");
            // An int with no range attached.
            WebPort = Config.Bind("4 - Models", "WebPort", 8792,
                "Port for the landing-spot page. Open http://127.0.0.1:8792/ while the game is running.");

            // Each BindPart call adds a "4 - Models" entry keyed role + "Part", such as
            // DepotSpindlePart, and files it in s_parts under the bare role for PartName.
            BindPart("DepotSpindle", "tripo_part_1", "The depot's cable coil, at model x -0.162, y 0.243.");

            BindPart("DepotSpindleWheelA", "tripo_part_12", "Wheel on the +Z end of the depot spindle.");
            BindPart("DepotSpindleWheelB", "tripo_part_25", "Wheel on the -Z end of the depot spindle.");

            // DepotLantern and PylonLantern share a default node name but have separate keys, so
            // each can be changed without touching the other.
            BindPart("DepotLantern", "tripo_part_6", "The depot's hanging lantern on the -X end.");
            BindPart("DepotPad", "tripo_part_2", "The flat slab the airship's wheels land on. "
                + "Measured 0.338 x 0.049 x 0.112, top at y 0.209.");

            BindPart("PylonWheelA", "tripo_part_14", "Pylon cable wheel on the -X arm, y 0.910.");
            BindPart("PylonWheelB", "tripo_part_18", "Pylon cable wheel on the +X arm, y 0.910.");
            BindPart("PylonLantern", "tripo_part_6", "The pylon's hanging lantern on the +Z side, y 0.748.");

            // The grip wheels, rod, sole and bench all name nodes on the airship model.
            BindPart("TramGripA", "tripo_part_8", "The zeppelin's forward grip wheel, which rides the cable.");
            BindPart("TramGripB", "tripo_part_35", "The zeppelin's aft grip wheel, which rides the cable.");
            BindPart("TramGripRod", "tripo_part_47", "The rod between the grip wheels, 0.297 long on the centreline.");
            BindPart("TramSole", "tripo_part_32", "The boat's sole, the flat plate above the grip wheels.");
            BindPart("TramBench", "tripo_part_132", "The flat bench the riders sit on. About a metre across, two seats side by side.");

            BindPart("BallistaBolt", "tripo_part_36", "The bolt in the ballista's groove; marks the muzzle end.");

            // Its own role keeps it independent of TramGripA, even though both default to the same
            // node name on different models.
            BindPart("PowerElevator", "tripo_part_8",
                "The elevator slab in base_power.glb. It is hidden, and the moving "
                + "platform takes its place. This is not the airship grip, which is also "
                + "named tripo_part_8 on a different model.");

            // Unlike the generator costs above, these say where the piece is paid for or which
            // station it needs.
            DepotCost = Config.Bind("5 - Crafting", "DepotCost", "BlackMarble:20,Copper:10,SurtlingCore:4,BronzeNails:2",
                "Hammer cost for the tram depot, as PrefabName:amount pairs. Requires a Black Forge.");
            Dock4Cost = Config.Bind("5 - Crafting", "Dock4Cost", "BlackMarble:40,Copper:20,SurtlingCore:8,BronzeNails:4",
                "Hammer cost for the four-berth quay, as PrefabName:amount pairs.");
            PowerCost = Config.Bind("5 - Crafting", "PowerCost", "BlackMarble:50,Iron:24,Copper:16,SurtlingCore:8",
                "Hammer cost for Base Power, the four-berth tower, as PrefabName:amount pairs.");
            // Uses the same quality field as SpindleCost for core wood.
            PylonCost = Config.Bind("5 - Crafting", "PylonCost", "Wood:10:2,Iron:4,Chain:2",
                "Hammer cost for the tram pylon, as PrefabName:amount[:quality] pairs. "
                + "Needs no crafting station. wood at quality 2 is core wood; Valheim has no CoreWood item.");
            RelayCost = Config.Bind("5 - Crafting", "RelayCost", "Wood:8,Iron:2",
                "Hammer cost for the short yard relay, as PrefabName:amount pairs. "
                + "Needs no crafting station.");
            // Only the description ties this cost to the depot terminal and the server.
            TramCost = Config.Bind("5 - Crafting", "TramCost", "Finewood:30,Iron:20,TrollHide:10,SurtlingCore:5",
                "What the depot terminal charges to build a zeppelin, as PrefabName:amount pairs. "
                + "Paid server-side, never from the Hammer.");
            // Three tiers above the base hold: the base 4x2, then 6x3, 8x4 and 8x6.
            StorageUpgrade = Config.Bind("5 - Crafting", "StorageUpgrade",
                "FineWood:20,Iron:8;FineWood:30,Iron:16,Bronze:8;FineWood:40,Iron:20,Silver:8",
                "Hold upgrades, one tier per semicolon. Each tier is PrefabName:amount pairs. "
                + "Tiers grow the hold from 4x2 to 6x3, 8x4 and 8x6.");
            // At the default 8 m/s, the three tiers give 10, 12 and 16 m/s.
            SpeedUpgrade = Config.Bind("5 - Crafting", "SpeedUpgrade",
                "SurtlingCore:4,Iron:8;SurtlingCore:8,Iron:16;SurtlingCore:12,BlackMetal:8",
                "Speed upgrades, one tier per semicolon. Tiers multiply cruise speed by 1.25, 1.5 and 2.");
            // Three tiers. By the description the smaller hull takes only the first.
            TurretUpgrade = Config.Bind("5 - Crafting", "TurretUpgrade",
                "Iron:20,FineWood:16,SurtlingCore:4;Iron:30,BlackMetal:10,SurtlingCore:8;Iron:40,BlackMetal:16,SurtlingCore:12",
                "Deck gun upgrades, one tier per semicolon. The smaller hull stops at one gun. "
                + "The larger hull mounts up to three. They do not fire yet.");
            // Same tier layout as StorageUpgrade, but it grows the depot chest rather than the
            // ship's hold.
            DockStorageUpgrade = Config.Bind("5 - Crafting", "DockStorageUpgrade",
                "FineWood:16,Iron:8;FineWood:24,Iron:12,Bronze:6;FineWood:32,Iron:16,Silver:6",
                "Dock store upgrades, one tier per semicolon. Tiers grow the depot chest from "
                + "4x2 to 6x3, 8x4 and 8x6. An arriving airship unloads its hold into that chest. "
                + "Surtling cores stay aboard.");

            // The deck guns scan for targets within 30 m every 0.75 s at the defaults.
            DefenseRange = Config.Bind("6 - Defenses", "DefenseRange", 30f,
                "Range the deck ballistas acquire targets in, in metres.");
            DefenseScanSeconds = Config.Bind("6 - Defenses", "DefenseScanSeconds", 0.75f,
                "Seconds between target scans.");
            DefenseDamageMult = Config.Bind("6 - Defenses", "DefenseDamageMult", 1f,
                "Damage multiplier applied to bolt damage from the deck guns.");
            DefendWhileMoving = Config.Bind("6 - Defenses", "DefendWhileMoving", true,
                "Let the ballistas fire while the zeppelin is under way. They never target passengers or the zeppelin itself.");
            // Bound last, so TramMast's own entries land in the same config file after everything
            // above.
            TramMast.Bind(Config);
        }

        /// <summary>
        /// Assigning through the indexer replaces any entry already stored for the role, so a role
        /// bound twice keeps the later entry.
        /// </summary>
        void BindPart(string role, string defaultPart, string description)
        {
            // The suffix is appended to every part description, and the default is the node name
            // written in the BindPart call.
            s_parts[role] = Config.Bind("4 - Models", role + "Part", defaultPart,
                description + " (glTF node name; inactive models are still measured correctly.)");
        }

        /// <summary>
        /// Returns null for an unknown role, a missing entry or an empty value, so a user who
        /// clears TramGripAPart gets null back, not the default name. Callers must handle null.
        /// </summary>
        internal static string PartName(string role)
        {
            ConfigEntry<string> entry;
            if (s_parts.TryGetValue(role, out entry) && entry != null && !string.IsNullOrEmpty(entry.Value))
                return entry.Value;
            return null;
        }

        /// <summary>Resolve a file shipped beside this plugin.</summary>
        internal static string PluginFile(string fileName)
        {
            // The search order is the plugin assembly's own folder, then a DvergrSkyTram subfolder
            // of the plugin path, then ELVOTIA-DvergrSkyTram. The first file that exists wins.
            try
            {
                // Location is a plain path. Wrapping it in a Uri and taking LocalPath returns a
                // local path, and an empty Location makes the Uri constructor throw, which the
                // catch below turns into a warning and null.
                string dir = System.IO.Path.GetDirectoryName(new System.Uri(AssemblyLocation()).LocalPath);
                // GetDirectoryName can return null. The empty-string fallback then makes the path
                // a bare file name, which File.Exists checks against the current directory.
                string direct = System.IO.Path.Combine(dir ?? string.Empty, fileName);
                if (System.IO.File.Exists(direct)) return direct;

                // A null plugin path falls back to an empty string, so both candidates become
                // relative paths and do not throw.
                string[] candidates = new string[2] {
                    System.IO.Path.Combine(BepInEx.Paths.PluginPath ?? string.Empty, "DvergrSkyTram", fileName),
                    System.IO.Path.Combine(BepInEx.Paths.PluginPath ?? string.Empty, "ELVOTIA-DvergrSkyTram", fileName),
                };
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (System.IO.File.Exists(candidates[i])) return candidates[i];
                }

                // A missing file is reported only when DebugLogging is on, and the caller gets
                // null.
                Debug("could not locate " + fileName + "; looked in " + dir + " and " + BepInEx.Paths.PluginPath);
                return null;
            }
            catch (System.Exception e)
            {
                // Any exception from path or Uri handling is logged as a warning and turned into
                // null, so callers only ever see a path or null.
                Log.LogWarning("Sky-Tram: resolving " + fileName + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the on-disk location of the assembly that holds this class, which PluginFile
        /// takes as its first place to look.
        /// </summary>
        static string AssemblyLocation()
        {
            return typeof(DvergrSkyTramPlugin).Assembly.Location;
        }
    }
}
