/*
 * Builds the Sky-Tram's buildable pieces and airship prefabs, puts them on the Hammer and into the
 * world registry, and measures the models so that docking code can place ships on berths.
 * Initialize and Update drive four retrying stages in order: TryRegisterPrefab builds each prefab,
 * TryRegisterContent adds the station pieces to the Hammer, EnsureInZNetScene publishes prefabs
 * and respawns saved airships, and RevealMenu teaches the pieces to the local character. Each
 * stage keeps one static flag per piece, so a piece that fails is retried on a later tick and a
 * finished one is skipped. Building a piece clones the wooden chest or starts from an empty
 * prefab, hides the chest's look, loads a GLB model and reads named parts into the public static
 * anchors, pads, contact points and elevator values. TryBerthRoot and ParkedRotation later combine
 * those values, and they answer only once the matching measurement flag has been set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>
    /// The Sky-Tram pieces.
    ///
    /// The depot, the quay and the base power platform are clones of the
    /// wooden chest whose vanilla look is hidden and replaced by a model, and
    /// they keep a container as their store. The pylon and the relay are
    /// towers built the same way without a store. The airships are built on
    /// empty prefabs around their own models.
    /// </summary>
    public static class TramPiece
    {
        // Internal prefab names. Never shown to players.
        public const string DepotPrefab = "DFG_SkyTramDepot";
        // Four berths over one walkway.
        public const string Dock4Prefab = "DFG_SkyTramDock4";
        // A two-level base platform with an elevator and four berths.
        public const string PowerPrefab = "DFG_SkyTramPower";
        public const string PylonPrefab = "DFG_SkyTramPylon";
        // Not a station.
        public const string RelayPrefab = "DFG_SkyTramRelay";
        /// <summary>
        /// The small zeppelin's prefab. PrefabName also returns it for a null ZDO and for an
        /// unknown prefab whose hull TramShip judges small.
        /// </summary>
        public const string TramPrefab = "ELVOTIA_SkyTram";
        // The big airship, the default build.
        public const string BigPrefab = "ELVOTIA_SkyTramBig";
        /// <summary>
        /// The flying base's prefab. HullKind maps its hash to 2, and ContactLocal then uses
        /// BaseContactLocal when that has been measured.
        /// </summary>
        public const string BasePrefab = "ELVOTIA_SkyTramBase";
        // The quay holds four berths.
        public const int Dock4Berths = 4;

        // Cloned for the depot, the quay, the base power and the towers.
        private const string BaseSourcePrefab = "piece_chest_wood";
        /// <summary>
        /// One name serves as the Hammer category in PieceConfig and in RegisterPieceInPieceTable,
        /// and AddPieceCategory turns it into the enum value written onto each piece.
        /// </summary>
        internal const string Category = "ELVOTIA";

        /// <summary>
        /// Display names and descriptions are passed to PieceConfig only when a piece is registered
        /// on the Hammer, so changing one here changes only what players read in the build menu.
        /// </summary>
        private const string DepotDisplay = "Dvergr Tram Depot";
        private const string Dock4Display = "Dvergr Sky-Tram Quay";
        private const string PylonDisplay = "Dvergr Tram Pylon";

        private const string DepotDescription =
            "A cable spindle. Winds the line the zeppelin rides, and doubles as the cradle it docks into.";
        private const string Dock4Description =
            "A quay with four berths. Parks four airships and runs the same cables as a depot.";
        private const string PowerDisplay = "Dvergr Base Power";
        private const string PowerDescription =
            "A tower with four berths for heavy bases, and an elevator in the shaft up to those docks. Runs the same cables as a depot.";
        private const string PylonDescription =
            "A cable pylon. Runs the line over its wheels so a zeppelin can cross the gap.";

        // Registration state, kept apart per piece so each is retried on its own.
        private static bool s_depotPrefab;
        private static bool s_pylonPrefab;
        private static bool s_relayPrefab;
        private static bool s_tramPrefab;
        private static bool s_bigPrefab;
        private static bool s_basePrefab;
        private static bool s_dock4Prefab;
        private static bool s_powerPrefab;
        /// <summary>
        /// Each *Piece flag marks a finished Hammer registration. RevealHub reads it as the sign
        /// that the piece is ready to be taught to a character.
        /// </summary>
        private static bool s_depotPiece;
        private static bool s_dock4Piece;
        private static bool s_powerPiece;
        private static bool s_pylonPiece;
        private static bool s_relayPiece;
        /// <summary>
        /// Each *Known flag records that the current local character has been taught that piece.
        /// RevealMenu clears them all when Player.m_localPlayer becomes a different object.
        /// </summary>
        private static bool s_depotKnown;
        private static bool s_dock4Known;
        private static bool s_powerKnown;
        private static bool s_pylonKnown;
        private static bool s_relayKnown;
        /// <summary>
        /// Set only when every hub piece and the plant line have been revealed to the current
        /// character. From then on RevealMenu returns at once until another character appears.
        /// </summary>
        private static bool s_menuKnown;
        /// <summary>
        /// The character the *Known flags refer to. A mismatch with Player.m_localPlayer starts a
        /// fresh reveal.
        /// </summary>
        private static Player s_menuPlayer;
        private static bool s_warnedNoBase;
        /// <summary>
        /// One counter for every prefab build attempt, across all pieces together. A first full
        /// pass with nothing built yet makes up to nine attempts: eight pieces plus the plant line.
        /// </summary>
        private static int s_buildAttempts;
        private static float s_timer;
        /// <summary>
        /// Reflection handles for non-public game methods, looked up on first use and cached, so
        /// each lookup runs once per session unless it comes back null.
        /// </summary>
        private static MethodInfo s_refreshCategories;
        private static MethodInfo s_addKnownPiece;
        private static MethodInfo s_updateAvailable;

        private const string RelayDisplay = "Dvergr Relay";
        private const string RelayDescription =
            "A short tower for a yard. Chains cables and machine wires around a base. Airships do not stop here.";

        /// <summary>
        /// Where the cable's end sits on the depot, in the depot's space, at
        /// the spindle. Set when the depot model loads.
        /// </summary>
        public static Vector3 DepotAnchorLocal;

        /// <summary>
        /// Where the cable runs over the pylon, midway between its two wheels.
        /// </summary>
        public static Vector3 PylonAnchorLocal;

        /// <summary>
        /// Where the cable runs over the relay, measured the same way as the pylon's.
        /// </summary>
        public static Vector3 RelayAnchorLocal;

        /// <summary>
        /// Top of the depot's landing pad, in the depot's own space.
        /// </summary>
        public static Vector3 DepotLandingLocal;
        /// <summary>
        /// The quay's cable point: the top centre of its whole model bounds, set by
        /// MeasureFourPads.
        /// </summary>
        public static Vector3 Dock4AnchorLocal;
        /// <summary>
        /// The base power's cable point: the top centre of its model bounds, set at the start of
        /// MeasurePower.
        /// </summary>
        public static Vector3 PowerAnchorLocal;

        // The base power's elevator slab and its two doors, in the platform's space.
        public static float PowerLiftX;
        public static float PowerLiftZ;
        /// <summary>
        /// Height of the slab's top face when the slab is measured. Otherwise it is the guessed
        /// landing height plus 0.32.
        /// </summary>
        public static float PowerLiftLow;
        /// <summary>
        /// The elevator's upper stop: the average berth pad height, raised to Low plus 70% of the
        /// model height when that average is less than 3 m above Low.
        /// </summary>
        public static float PowerLiftHigh;
        /// <summary>
        /// Slab footprint and thickness. They are at least 0.8 m across and 0.18 to 1.5 m thick
        /// when measured, and all three are 0 on the guessed shaft.
        /// </summary>
        public static float PowerLiftSizeX;
        public static float PowerLiftSizeZ;
        public static float PowerLiftThick;
        /// <summary>
        /// The slab's yaw in the root's space, in degrees. It is 0 on the guessed shaft.
        /// </summary>
        public static float PowerLiftYaw;
        /// <summary>
        /// Door A stands 0.55 m beyond the slab's -Z edge and door B 0.55 m beyond its -X edge. On
        /// the guessed shaft both come from fixed model points.
        /// </summary>
        public static float PowerDoorAX;
        public static float PowerDoorAZ;
        public static float PowerDoorBX;
        public static float PowerDoorBZ;
        /// <summary>
        /// Set together with s_powerMeasured at the end of MeasurePower. Before that moment every
        /// PowerLift* value is still its default.
        /// </summary>
        public static bool PowerReady;

        /// <summary>
        /// Where the zeppelin's wheels touch down, in its own space, measured
        /// from its grip parts.
        /// </summary>
        public static Vector3 ShipContactLocal;

        // The same for the large airship: the bottom centre of its model.
        public static Vector3 BigContactLocal;
        // The same for the flying base, with its roof box.
        public static Vector3 BaseContactLocal;
        /// <summary>
        /// The roof box sits 2.6 m above the detected floor. AddBaseSeats subtracts 2.55 from its
        /// height, which puts the seats 0.05 m above that floor.
        /// </summary>
        public static Vector3 BaseRoofLocal;
        public static Vector3 BaseRoofSize;

        /// <summary>
        /// True only while both the depot pad and the zeppelin's wheel contact are measured.
        /// RefreshLanding recomputes it after every change to either flag.
        /// </summary>
        public static bool HasLanding;
        /// <summary>
        /// These flags gate PadLocal and ContactLocal. A berth calculation fails, or falls back to
        /// another station or hull, until the matching Measure* method has run.
        /// </summary>
        private static bool s_padMeasured;
        private static bool s_contactMeasured;
        private static bool s_dock4Measured;
        private static bool s_powerMeasured;
        private static bool s_bigContact;
        private static bool s_baseContact;

        /// <summary>
        /// Each *InScene flag marks a prefab that resolves through ZNetScene. EnsureInZNetScene
        /// retries until all of them, and the plant line, are set.
        /// </summary>
        private static bool s_depotInScene;
        private static bool s_pylonInScene;
        private static bool s_relayInScene;
        private static bool s_tramInScene;
        private static bool s_bigInScene;
        private static bool s_baseInScene;
        private static bool s_dock4InScene;
        private static bool s_powerInScene;

        /// <summary>True for the pylon or the relay. Neither is a station.</summary>
        public static bool IsHopHash(int prefab)
        {
            // Compares a ZDO prefab hash against the stable hashes of the two tower names, which
            // are recomputed on every call.
            return prefab == StringExtensionMethods.GetStableHashCode(PylonPrefab)
                || prefab == StringExtensionMethods.GetStableHashCode(RelayPrefab);
        }

        internal static void Initialize()
        {
            // Building has to wait for vanilla prefabs because every station is cloned from the
            // wooden chest. The direct call below covers the case where they are already available
            // when this runs.
            PrefabManager.OnVanillaPrefabsAvailable += TryRegisterPrefab;
            // This call may find no chest yet. TryRegisterPrefab then logs its deferral warning
            // once and returns, and the event or Update retries later.
            TryRegisterPrefab();
        }

        internal static void Update()
        {
            // The stages run in dependency order: a prefab must exist before it can join the
            // Hammer, and it must be published before saved ships can respawn from it. Once its
            // flags are all set, a stage returns at once.
            TryRegisterPrefab();
            TryRegisterContent();
            EnsureInZNetScene();
            // Runs last, because RevealHub only teaches pieces that TryRegisterContent has already
            // registered.
            RevealMenu();
        }

        private static void RevealMenu()
        {
            // A character entering after a logout is taught the pieces afresh.
            if (Player.m_localPlayer != null && Player.m_localPlayer != s_menuPlayer)
            {
                // After a logout and a new login the local player is a new object, so every piece
                // is taught again to the new character.
                s_menuPlayer = Player.m_localPlayer;
                s_menuKnown = s_depotKnown = s_dock4Known = s_powerKnown = s_pylonKnown = s_relayKnown = false;
            }
            // The reveal waits for a local player. Once every piece is known to this character, it
            // stops running.
            if (s_menuKnown || Player.m_localPlayer == null || PrefabManager.Instance == null)
            {
                return;
            }
            // The `ok &= call` form evaluates every call even after an earlier one returns false.
            // Each piece therefore gets its attempt on every tick, and ok is true only if all of
            // them succeed.
            bool ok = RevealHub(ref s_depotKnown, s_depotPiece, DepotPrefab);
            ok &= RevealHub(ref s_dock4Known, s_dock4Piece, Dock4Prefab);
            ok &= RevealHub(ref s_powerKnown, s_powerPiece, PowerPrefab);
            ok &= RevealHub(ref s_pylonKnown, s_pylonPiece, PylonPrefab);
            ok &= RevealHub(ref s_relayKnown, s_relayPiece, RelayPrefab);
            // TramPlant.Reveal reports on the plant line, whose pieces share this category. The
            // log below counts them among the fourteen pieces.
            ok &= TramPlant.Reveal();
            if (!ok)
            {
                return;
            }

            // Latching here stops all reveal work until a different character logs in.
            s_menuKnown = true;
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: 14 pieces are on the Hammer (depot, quay, base "
                    + "power, pylon, relay, hearth, furnace, spindle, dynamo, "
                    + "turbine, capacitor, coal, tar, geothermal).");
        }

        private static bool RevealHub(ref bool known, bool ready, string prefab)
        {
            // Already taught to this character, so it counts as a success without touching the
            // player again.
            if (known)
            {
                return true;
            }
            // Not yet on the Hammer. Teaching it now would add a piece with no category or
            // requirements, so the reveal waits.
            if (!ready)
            {
                return false;
            }
            GameObject obj = PrefabManager.Instance.GetPrefab(prefab);
            if (obj == null)
            {
                return false;
            }
            // EnsureKnown teaches every player in Player.GetAllPlayers, not only the local one.
            EnsureKnown(obj);
            known = true;
            return true;
        }

        internal static void Shutdown()
        {
            // Unhooks the same handler Initialize added, so a reload does not leave a second
            // subscription firing TryRegisterPrefab.
            PrefabManager.OnVanillaPrefabsAvailable -= TryRegisterPrefab;
        }

        #region registration

        private static void TryRegisterPrefab()
        {
            // The fast path once everything is built. Each flag below is otherwise checked on its
            // own, so one failing piece does not hold up the others.
            if (s_depotPrefab && s_pylonPrefab && s_relayPrefab && s_tramPrefab && s_bigPrefab && s_basePrefab && s_dock4Prefab && s_powerPrefab && TramPlant.Built)
            {
                return;
            }

            // Looked up through Jotunn first and then ZNetScene. Every station and TramPlant.Build
            // clone from this one chest prefab.
            GameObject baseSource = FindVanilla(BaseSourcePrefab);
            if (baseSource == null)
            {
                // The warning latch is never reset, so a long wait for the chest logs only once.
                if (!s_warnedNoBase)
                {
                    s_warnedNoBase = true;
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: piece_chest_wood is not available yet, so the tram pieces are deferred until it is.");
                }
                return;
            }

            // Each piece is tried only while its flag is false. On success TryRegisterContent runs
            // at once, so the Hammer entry appears as soon as the scene and ObjectDB are also
            // ready.
            if (!s_depotPrefab)
            {
                // Counted before each attempt, including a retry after a failed build, so repeated
                // failures also reach the logged threshold.
                GuardSingleBuild("depot");
                s_depotPrefab = BuildDepot(baseSource);
                if (s_depotPrefab)
                {
                    TryRegisterContent();
                }
            }
            if (!s_pylonPrefab)
            {
                GuardSingleBuild("pylon");
                // The pylon and the relay share BuildTower and the tower model. Only their config
                // keys and the static anchor written through ref differ.
                s_pylonPrefab = BuildTower(
                    baseSource,
                    PylonPrefab,
                    "pylon",
                    "PylonScale",
                    "PylonYaw",
                    "PylonOffsetY",
                    ref PylonAnchorLocal);
                if (s_pylonPrefab)
                {
                    TryRegisterContent();
                }
            }
            if (!s_relayPrefab)
            {
                GuardSingleBuild("relay");
                s_relayPrefab = BuildTower(
                    baseSource,
                    RelayPrefab,
                    "relay",
                    "RelayScale",
                    "RelayYaw",
                    "RelayOffsetY",
                    ref RelayAnchorLocal);
                if (s_relayPrefab)
                {
                    TryRegisterContent();
                }
            }
            // The three airships are not Hammer pieces, so no TryRegisterContent follows.
            // EnsureInZNetScene publishes them and respawns their saved instances.
            if (!s_tramPrefab)
            {
                GuardSingleBuild("zeppelin");
                s_tramPrefab = BuildTram();
            }
            if (!s_bigPrefab)
            {
                GuardSingleBuild("large airship");
                s_bigPrefab = BuildBigTram();
            }
            if (!s_basePrefab)
            {
                GuardSingleBuild("flying base");
                s_basePrefab = BuildFlyingBase();
            }
            if (!s_dock4Prefab)
            {
                GuardSingleBuild("quay");
                s_dock4Prefab = BuildDock4(baseSource);
                if (s_dock4Prefab)
                {
                    TryRegisterContent();
                }
            }
            if (!s_powerPrefab)
            {
                GuardSingleBuild("base power");
                s_powerPrefab = BuildPower(baseSource);
                if (s_powerPrefab)
                {
                    TryRegisterContent();
                }
            }
            // The plant line is built from the same chest, last in the pass, and reports its own
            // Built flag.
            if (!TramPlant.Built)
            {
                GuardSingleBuild("power");
                if (TramPlant.Build(baseSource))
                {
                    TryRegisterContent();
                }
            }
        }

        // ZNetView.Awake adds a ZDO to the world, so building one of these more
        // than once leaks world objects.
        private static void GuardSingleBuild(string what)
        {
            // The first ten attempts across all pieces pass silently. From the eleventh on, each
            // attempt logs an error naming the piece, and the build itself still goes ahead.
            s_buildAttempts++;
            if (s_buildAttempts <= 10)
            {
                return;
            }
            DvergrSkyTramPlugin.Log.LogError(
                "Sky-Tram: the " + what + " prefab is being built again (attempt "
                + s_buildAttempts + "). ZNetView.Awake creates a world ZDO, so a "
                + "repeat build leaks world objects; this will run the machine "
                + "out of memory.");
        }

        #endregion

        #region the pieces

        /// <summary>
        /// The Dvergr cable spindle. The container holds the depot's store,
        /// and the chest's own look is hidden under the platform model.
        /// </summary>
        private static bool BuildDepot(GameObject source)
        {
            // CloneFrom deactivates the chest while cloning. A null result means the clone failed
            // and was logged, and TryRegisterPrefab retries on a later tick.
            GameObject obj = CloneFrom(source, DepotPrefab);
            if (obj == null)
            {
                return false;
            }

            // The chest clone normally carries its own Container, which is reused here. One is
            // added only when it is missing.
            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            // A 4 by 2 store gives eight slots. With auto-destroy off, emptying the store does not
            // remove the piece, and the guard-stone check stays on.
            container.m_name = "Tram Depot Store";
            container.m_width = 4;
            container.m_height = 2;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = true;
            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wear);
            // Runs before the model is parented. HideVanillaVisuals walks all children, so calling
            // it afterwards would also blank the model's renderers and switch off its colliders.
            HideVanillaVisuals(obj);

            // A null model leaves the piece as the hidden chest with only its root collider. Every
            // measurement below is then skipped and its flag keeps its old value.
            GameObject model = LoadModel(
                "platform_norope.glb",
                "DepotScale",
                "DepotYaw",
                "DepotOffsetY");
            if (model != null)
            {
                // `worldPositionStays = false` keeps the model's own local transform under the
                // root. ApplyModelTransform then overwrites scale, yaw and height from config.
                model.transform.SetParent(obj.transform, false);
                // Besides placing the model, this refits the root BoxCollider around it.
                // TrimDepotDeck then cuts that box down, so the order matters.
                ApplyModelTransform(
                    obj,
                    model.transform,
                    "DepotScale",
                    "DepotYaw",
                    "DepotOffsetY");
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: depot model measures " + TramRig.Describe(bounds));
                ReportParts(
                    "platform_norope.glb",
                    model,
                    new[] { "DepotSpindle", "DepotSpindleWheelA", "DepotSpindleWheelB", "DepotLantern", "DepotPad" });

                // The spindle's centre in the root's space. When the part is missing, it falls
                // back to the top centre of the whole model.
                DepotAnchorLocal = MeasureAnchor(obj, model.transform, "DepotSpindle");
                // Sets DepotLandingLocal and s_padMeasured, which TrimDepotDeck needs next and
                // which PadLocal later needs for every depot berth.
                MeasurePadTop(obj, model.transform);
                // Cuts the box down to the pad top. It does nothing when the pad was not found.
                TrimDepotDeck(obj);
                // Adds a mesh collider per sizeable part and keeps the trimmed root box switched
                // on as the walkway.
                SolidParts(obj, model);
                LogPrefabState("depot", obj, model);
            }
            // Replaces the cloned container with a fresh one that carries the name, size and guard
            // setting set above, and adds the TramNode.
            FinishNode(obj, true);
            ActivateForPlacement(obj);
            return true;
        }

        private static bool BuildDock4(GameObject source)
        {
            // The quay follows the same sequence as the depot. It differs only in its store name,
            // its model and its four berths, which are measured instead of one pad.
            GameObject obj = CloneFrom(source, Dock4Prefab);
            if (obj == null)
            {
                return false;
            }

            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            container.m_name = "Quay Store";
            container.m_width = 4;
            container.m_height = 2;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = true;
            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wear);
            HideVanillaVisuals(obj);

            GameObject model = LoadModel(
                "industrialplatform.glb",
                "Dock4Scale",
                "Dock4Yaw",
                "Dock4OffsetY");
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(
                    obj,
                    model.transform,
                    "Dock4Scale",
                    "Dock4Yaw",
                    "Dock4OffsetY");
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: quay model measures " + TramRig.Describe(bounds));
                // Must run before TrimFourDock, which needs s_dock4Measured and averages the
                // Dock4Pads heights written here.
                MeasureFourPads(obj, model.transform);
                TrimFourDock(obj);
                SolidParts(obj, model);
                LogPrefabState("quay", obj, model);
            }
            FinishNode(obj, true);
            ActivateForPlacement(obj);
            return true;
        }

        /// <summary>
        /// The raised base platform, for heavy bases. Four berths like the
        /// quay, and an elevator up the shaft to them.
        /// </summary>
        private static bool BuildPower(GameObject source)
        {
            GameObject obj = CloneFrom(source, PowerPrefab);
            if (obj == null)
            {
                return false;
            }

            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            container.m_name = "Base Power Store";
            container.m_width = 4;
            container.m_height = 2;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = true;
            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wear);
            HideVanillaVisuals(obj);

            GameObject model = LoadModel(
                "base_power.glb",
                "PowerScale",
                "PowerYaw",
                "PowerOffsetY");
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(
                    obj,
                    model.transform,
                    "PowerScale",
                    "PowerYaw",
                    "PowerOffsetY");
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: base power measures " + TramRig.Describe(bounds));
                // Runs before SolidParts because it reads the elevator slab's renderers, which
                // HideNamed switches off just below.
                MeasurePower(obj, model.transform);
                // The elevator slab gets no collider of its own and is hidden,
                // so the elevator can move through that spot.
                string slabName = DvergrSkyTramPlugin.PartName("PowerElevator");
                // Parts under the slab's name get no mesh collider, so nothing solid stays where
                // the moving elevator passes.
                SolidParts(obj, model, slabName);
                HideNamed(model.transform, slabName);
                // SolidParts has just re-enabled the root box. Disabling it has to come
                // afterwards, and the per-part mesh colliders then carry all collision.
                // FitPlaceReach still reads the disabled box's size.
                BoxCollider chestBox = obj.GetComponent<BoxCollider>();
                if (chestBox != null)
                {
                    chestBox.enabled = false;
                }
                LogPrefabState("base power", obj, model);
            }

            // TramLift is added only to the base power. It presumably drives the elevator from the
            // PowerLift* values measured above.
            if (obj.GetComponent<TramLift>() == null)
            {
                obj.AddComponent<TramLift>();
            }
            FinishNode(obj, true);
            ActivateForPlacement(obj);
            return true;
        }

        private static bool BuildTower(
            GameObject source,
            string prefab,
            string label,
            string scaleKey,
            string yawKey,
            string offsetKey,
            ref Vector3 anchor)
        {
            // Towers keep no store. FinishNode(obj, false) below destroys the chest's Container
            // and adds none back.
            GameObject obj = CloneFrom(source, prefab);
            if (obj == null)
            {
                return false;
            }

            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wear);
            HideVanillaVisuals(obj);

            GameObject model = LoadModel("tower.glb", scaleKey, yawKey, offsetKey);
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(obj, model.transform, scaleKey, yawKey, offsetKey);
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: " + label + " model measures " + TramRig.Describe(bounds));
                ReportParts(
                    "tower.glb",
                    model,
                    new[] { "PylonWheelA", "PylonWheelB", "PylonLantern" });

                // The midpoint of the two wheels.
                anchor = MeasureAnchor(obj, model.transform, "PylonWheelA", "PylonWheelB");
                LogPrefabState(label, obj, model);
            }

            // Passing false makes FinishNode drop the container, so a tower opens no inventory.
            FinishNode(obj, false);
            ActivateForPlacement(obj);
            return true;
        }

        /// <summary>
        /// The zeppelin, as its own prefab built around airship_norope.glb.
        /// </summary>
        private static bool BuildTram()
        {
            // The airships start from an empty prefab rather than the chest, so every component
            // below is added explicitly.
            GameObject obj = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(TramPrefab, false);
            if (obj == null)
            {
                return false;
            }

            GameObject model = LoadModel(
                "airship_norope.glb",
                "TramScale",
                "TramYaw",
                "TramOffsetY");
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(
                    obj,
                    model.transform,
                    "TramScale",
                    "TramYaw",
                    "TramOffsetY");
                // LiftBalloon and FitDeck reshape the model before it is measured, so the logged
                // bounds and the deck collider reflect the lifted balloon and the shrunken
                // ballista.
                LiftBalloon(model.transform);
                FitDeck(model.transform);
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: zeppelin model measures " + TramRig.Describe(bounds));
                ReportParts(
                    "airship_norope.glb",
                    model,
                    new[] { "TramGripA", "TramGripB", "TramSole", "TramBench" });
                // ClearOfHull reads the root BoxCollider while seats are made. At this point that
                // is the box ApplyModelTransform fitted around the whole model, before the deck
                // trim below resizes it.
                AddSeats(obj, model.transform);
                // Sets ShipContactLocal and s_contactMeasured from the grip parts. Without them,
                // ContactLocal fails for the zeppelin and no berth root can be computed.
                MeasureWheelBottom(obj, model.transform);
                LogPrefabState("zeppelin", obj, model);
            }
            if (obj.GetComponent<ZNetView>() == null)
            {
                obj.AddComponent<ZNetView>();
            }
            ZNetView view = obj.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent, so the airship's ZDO is saved with the world. SpawnSavedShips relies
                // on this to find ships again after a reload.
                view.m_persistent = true;
            }
            if (obj.GetComponent<ZSyncTransform>() == null)
            {
                obj.AddComponent<ZSyncTransform>();
            }
            Rigidbody body = obj.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = obj.AddComponent<Rigidbody>();
            }
            // Kinematic and gravity-free: the body only follows whatever sets its transform.
            // Interpolation smooths motion between physics steps.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            if (model != null)
            {
                // The deck collider covers the parts below 2.4 m.
                Bounds deck = TramRig.MeasureLocalBoundsBelow(obj, model.transform, 2.4f);
                BoxCollider deckBox = obj.GetComponent<BoxCollider>();
                if (deckBox == null)
                {
                    deckBox = obj.AddComponent<BoxCollider>();
                }
                Bounds benchBounds;
                Vector3 benchCentre;
                bool hasBench = TryMeasure(obj, model.transform, "TramBench", out benchBounds, out benchCentre);
                // A near-empty bounds, with a squared size of 0.01 or less, leaves the whole-model
                // box from ApplyModelTransform in place.
                if (deck.size.sqrMagnitude > 0.01f)
                {
                    // The top comes off the bench when it is found.
                    float deckTop = hasBench ? benchBounds.max.y : deck.max.y;
                    // The centre sits 0.21 below the top and the box is 0.42 thick, so its upper
                    // face lies exactly at deckTop. With deckTop 1.50 the box spans 1.08 to 1.50.
                    deckBox.center = new Vector3(deck.center.x, deckTop - 0.21f, deck.center.z);
                    // Pulls each horizontal side in by 0.275 m, and never below 0.9 m. A 3.00 m
                    // wide deck gives a 2.45 m box.
                    deckBox.size = new Vector3(
                        Mathf.Max(0.9f, deck.size.x - 0.55f),
                        0.42f,
                        Mathf.Max(0.9f, deck.size.z - 0.55f));
                    DvergrSkyTramPlugin.Log.LogInfo(
                        "Sky-Tram: deck collider " + deckBox.size.x.ToString("0.00")
                        + " x " + deckBox.size.y.ToString("0.00") + " x "
                        + deckBox.size.z.ToString("0.00") + " m, top "
                        + deckTop.ToString("0.00") + ".");
                }
                // False limits the hiding to small bottom caps, boxes at the small grips and parts
                // with broken shaders. The two large-hull tests are skipped.
                HideMagentaBlocks(model.transform, false);
            }

            WearNTear wearNtear = obj.GetComponent<WearNTear>();
            if (wearNtear == null)
            {
                wearNtear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wearNtear);

            if (obj.GetComponent<TramShip>() == null)
            {
                obj.AddComponent<TramShip>();
            }

            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            // A 4 by 2 hold. The guard-stone check is off here, unlike on the stations.
            container.m_name = "Airship Hold";
            container.m_width = 4;
            container.m_height = 2;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = false;

            ActivateForPlacement(obj);

            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: zeppelin prefab built. Shift+E on a depot, then B, "
                + "pays the inventory cost and spawns it beside the depot.");
            return true;
        }

        /// <summary>
        /// The default airship: the same structure built around bigship.glb,
        /// with two seats and its wheel contact measured from the model.
        /// </summary>
        private static bool BuildBigTram()
        {
            // The large airship repeats the zeppelin's set-up. It has no balloon lift or ballista
            // fit, and its seats and contact come from the whole model.
            GameObject obj = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(BigPrefab, false);
            if (obj == null)
            {
                return false;
            }

            GameObject model = LoadModel(
                "bigship.glb",
                "BigTramScale",
                "BigTramYaw",
                "BigTramOffsetY");
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(
                    obj, model.transform, "BigTramScale", "BigTramYaw", "BigTramOffsetY");
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: large airship measures " + TramRig.Describe(bounds));
                // As with the zeppelin, the seats' detach offsets are taken against the box
                // ApplyModelTransform fitted, before the deck box below is trimmed.
                AddBigSeats(obj, model.transform);
                // Sets BigContactLocal, which ContactLocal uses for hull kind 1 and for kind 2
                // when the flying base has no contact of its own.
                MeasureBigContact(obj, model.transform);
                // True turns on the two large-hull tests, base slots and repair slats, as well as
                // the shared ones.
                HideMagentaBlocks(model.transform, true);
                LogPrefabState("large airship", obj, model);
            }

            if (obj.GetComponent<ZNetView>() == null)
            {
                obj.AddComponent<ZNetView>();
            }
            ZNetView view = obj.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            if (obj.GetComponent<ZSyncTransform>() == null)
            {
                obj.AddComponent<ZSyncTransform>();
            }
            Rigidbody body = obj.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = obj.AddComponent<Rigidbody>();
            }
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            if (model != null)
            {
                // A 3.5 m cut-off, and the deck top is the bounds' top, because this model has no
                // bench part to take it from.
                Bounds deck = TramRig.MeasureLocalBoundsBelow(obj, model.transform, 3.5f);
                BoxCollider deckBox = obj.GetComponent<BoxCollider>();
                if (deckBox == null)
                {
                    deckBox = obj.AddComponent<BoxCollider>();
                }
                if (deck.size.sqrMagnitude > 0.01f)
                {
                    float top = deck.max.y;
                    deckBox.center = new Vector3(deck.center.x, top - 0.21f, deck.center.z);
                    deckBox.size = new Vector3(
                        Mathf.Max(0.9f, deck.size.x - 0.55f),
                        0.42f,
                        Mathf.Max(0.9f, deck.size.z - 0.55f));
                }
            }

            WearNTear wearNtear = obj.GetComponent<WearNTear>();
            if (wearNtear == null)
            {
                wearNtear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wearNtear);

            if (obj.GetComponent<TramShip>() == null)
            {
                obj.AddComponent<TramShip>();
            }
            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            container.m_name = "Airship Hold";
            container.m_width = 4;
            container.m_height = 2;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = false;

            ActivateForPlacement(obj);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: large airship prefab built. It is the default build: "
                + "slower, two seats, three turret mounts.");
            return true;
        }

        /// <summary>
        /// The base area vehicle, as its own buildable airship with its own
        /// seats and a larger hold, built on an empty prefab.
        /// </summary>
        private static bool BuildFlyingBase()
        {
            // The flying base also starts from an empty prefab. Its deck, contact and roof are
            // measured from renderer shapes rather than from named parts.
            GameObject obj = Jotunn.Managers.PrefabManager.Instance
                .CreateEmptyPrefab(BasePrefab, false);
            if (obj == null)
            {
                return false;
            }

            GameObject model = LoadModel(
                "frlying_base.glb",
                "FlyingBaseScale",
                "FlyingBaseYaw",
                "FlyingBaseOffsetY");
            if (model != null)
            {
                model.transform.SetParent(obj.transform, false);
                ApplyModelTransform(
                    obj,
                    model.transform,
                    "FlyingBaseScale",
                    "FlyingBaseYaw",
                    "FlyingBaseOffsetY");
                Bounds bounds = TramRig.MeasureLocalBounds(obj, model.transform);
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: flying base measures " + TramRig.Describe(bounds));
                // Must come before AddBaseSeats, which places both seats from BaseRoofLocal and
                // BaseContactLocal as set here.
                MeasureFlyingDeck(obj, model.transform);
                AddBaseSeats(obj, model.transform);
                LogPrefabState("flying base", obj, model);
            }

            if (obj.GetComponent<ZNetView>() == null)
            {
                obj.AddComponent<ZNetView>();
            }
            ZNetView view = obj.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            if (obj.GetComponent<ZSyncTransform>() == null)
            {
                obj.AddComponent<ZSyncTransform>();
            }
            Rigidbody body = obj.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = obj.AddComponent<Rigidbody>();
            }
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            WearNTear wearNtear = obj.GetComponent<WearNTear>();
            if (wearNtear == null)
            {
                wearNtear = obj.AddComponent<WearNTear>();
            }
            ConfigureWear(wearNtear);

            if (obj.GetComponent<TramShip>() == null)
            {
                obj.AddComponent<TramShip>();
            }
            Container container = obj.GetComponent<Container>();
            if (container == null)
            {
                container = obj.AddComponent<Container>();
            }
            // A 6 by 3 hold, eighteen slots, against eight on the other airships.
            container.m_name = "Base Hold";
            container.m_width = 6;
            container.m_height = 3;
            container.m_autoDestroyEmpty = false;
            container.m_checkGuardStone = false;

            ActivateForPlacement(obj);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: flying base prefab built. Heavy rigs use it.");
            return true;
        }

        /// <summary>
        /// Works out the flying base's contact point and walkable top: the
        /// highest large flat renderer sets the deck, and its collider spans
        /// most of the whole model.
        /// </summary>
        private static void MeasureFlyingDeck(GameObject root, Transform model)
        {
            // A near-zero model leaves the contact, roof and s_baseContact untouched, so
            // ContactLocal falls back to the large airship's contact.
            Bounds whole = TramRig.MeasureLocalBounds(root, model);
            if (whole.size.sqrMagnitude < 0.01f)
            {
                return;
            }

            // Bottom centre of the whole model, where the base rests on a pad.
            BaseContactLocal = new Vector3(whole.center.x, whole.min.y, whole.center.z);
            s_baseContact = true;

            // The default floor is 55% of the way up the model, used when no renderer passes the
            // flatness test below.
            float floorY = whole.min.y + whole.size.y * 0.55f;
            float floorArea = 0f;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                // Renderer bounds are world-space boxes. A part counts as floor when it is at
                // least 1 m broad and no taller than 35% of its broad side. A 4 x 0.5 x 3 m part
                // passes with area 12, and the largest such area sets the floor height.
                Vector3 size = r.bounds.size;
                float broad = Mathf.Max(size.x, size.z);
                if (broad < 1f || size.y > broad * 0.35f)
                {
                    continue;
                }
                float area = size.x * size.z;
                if (area <= floorArea)
                {
                    continue;
                }
                floorArea = area;
                floorY = root.transform.InverseTransformPoint(r.bounds.max).y;
            }

            BoxCollider deck = root.GetComponent<BoxCollider>();
            if (deck == null)
            {
                deck = root.AddComponent<BoxCollider>();
            }
            deck.enabled = true;
            // A 0.4 m slab whose top face lies on the floor, covering 92% of the model's width and
            // depth, and never less than 2 m on a side.
            deck.center = new Vector3(whole.center.x, floorY - 0.2f, whole.center.z);
            deck.size = new Vector3(
                Mathf.Max(2f, whole.size.x * 0.92f),
                0.4f,
                Mathf.Max(2f, whole.size.z * 0.92f));

            // The roof box floats 2.6 m above the floor and covers 88% of the footprint, at least
            // 4 m a side and 0.3 m thick.
            BaseRoofLocal = new Vector3(
                whole.center.x,
                floorY + 2.6f,
                whole.center.z);
            BaseRoofSize = new Vector3(
                Mathf.Max(4f, whole.size.x * 0.88f),
                0.3f,
                Mathf.Max(4f, whole.size.z * 0.88f));

            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: flying base contact " + BaseContactLocal + ", deck at "
                + floorY.ToString("0.00") + " m.");
        }

        /// <summary>
        /// Two seats side by side on the flying base's deck.
        /// </summary>
        private static void AddBaseSeats(GameObject ship, Transform model)
        {
            if (model == null || ship == null)
            {
                return;
            }
            // BaseRoofLocal.y minus 2.55 comes back to 0.05 m above the measured floor, so both
            // seats rest just on the deck.
            float deckY = BaseRoofLocal.y - 2.55f;
            // The two seats stand 0.7 m either side of the contact point along root X. Points are
            // converted from root space into model space because MakeSeat parents the seats under
            // the model.
            Vector3 sideA = model.InverseTransformPoint(ship.transform.TransformPoint(
                new Vector3(BaseContactLocal.x - 0.7f, deckY, BaseContactLocal.z)));
            Vector3 sideB = model.InverseTransformPoint(ship.transform.TransformPoint(
                new Vector3(BaseContactLocal.x + 0.7f, deckY, BaseContactLocal.z)));

            Transform seatA = MakeSeat(ship, model, "SkyTramSeatPort", sideA, false);
            Transform seatB = MakeSeat(ship, model, "SkyTramSeatStarboard", sideB, false);
            // Overrides the left-facing rotation MakeSeat set, so these seats line up with the
            // model's own axes.
            seatA.localRotation = Quaternion.identity;
            seatB.localRotation = Quaternion.identity;
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: two seats on the flying base.");
        }

        // Raises the balloon by BalloonLift metres: the lines to it are
        // stretched, the parts above the deck are moved, and the deck and the
        // wheels stay where they are.
        private static void LiftBalloon(Transform model)
        {
            // Falls back to 1.6 m when the config entry is missing. A value of 0.01 or less turns
            // the lift off.
            float amount = DvergrSkyTramPlugin.BalloonLift != null
                ? DvergrSkyTramPlugin.BalloonLift.Value
                : 1.6f;
            if (amount <= 0.01f || model == null)
            {
                return;
            }
            // The lift is divided by the model's Y scale so it can be applied in model space. A
            // 1.6 m lift on a model scaled 8 moves parts 0.2 model units.
            float scaleY = Mathf.Max(0.01f, model.localScale.y);
            float preImageLift = amount / scaleY;
            int shells = 0;
            int lines = 0;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform part = filter != null ? filter.transform : null;
                if (part == null || part == model)
                {
                    continue;
                }
                // Thin lines reaching up into the balloon are stretched in place rather than
                // moved, so their lower ends stay on the deck.
                if (StretchShroud(model, part, filter.sharedMesh, preImageLift))
                {
                    lines++;
                    continue;
                }
                Vector3 localPos = model.InverseTransformPoint(part.position);
                // Every other part whose origin sits at or above 0.33 model units counts as
                // balloon and is shifted up whole. Lower parts, the deck and wheels, stay put.
                if (localPos.y >= 0.33f)
                {
                    localPos.y += preImageLift;
                    part.position = model.TransformPoint(localPos);
                    shells++;
                }
            }
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: balloon lifted " + amount.ToString("0.00") + " m ("
                + shells + " parts), " + lines
                + " line(s) extended to it. Deck and wheels stayed.");
        }

        /// <summary>
        /// Scales the ballista down around its bolt. The deck itself is left
        /// as modelled.
        /// </summary>
        private static void FitDeck(Transform model)
        {
            if (model == null)
            {
                return;
            }
            string gripA = DvergrSkyTramPlugin.PartName("TramGripA");
            string gripB = DvergrSkyTramPlugin.PartName("TramGripB");
            string boltRole = DvergrSkyTramPlugin.PartName("BallistaBolt");
            Transform bolt;
            // The far-off default pivot is never used: the grouping below runs only when the bolt
            // is found.
            Vector3 pivot = new Vector3(999f, 0f, 0f);
            bool foundBolt = TramRig.TryFindPart(model.gameObject, boltRole, out bolt);
            if (foundBolt)
            {
                pivot = model.InverseTransformPoint(bolt.position);
            }

            int ballistaParts = 0;
            if (foundBolt)
            {
                MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
                List<Transform> ballista = new List<Transform>();
                for (int i = 0; i < filters.Length; i++)
                {
                    Transform part = filters[i] != null ? filters[i].transform : null;
                    // The grips are excluded so the wheels never shrink along with a nearby
                    // ballista.
                    if (part == null || part == model || part.name == gripA || part.name == gripB)
                    {
                        continue;
                    }
                    float dist = Vector3.Distance(model.InverseTransformPoint(part.position), pivot);
                    // Parts whose origin lies more than 0.14 model units from the bolt are not
                    // part of the ballista.
                    if (dist > 0.14f)
                    {
                        continue;
                    }
                    ballista.Add(part);
                }
                // Scales the group by 0.38 toward the bolt, both in size and in distance from it.
                ballistaParts = ApplyGroup(model, ballista, pivot, 0.38f, true);
            }

            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: ballista scaled to " + 0.38f.ToString("0.00")
                + " (" + ballistaParts + " parts). Deck left as modelled.");
        }

        /// <summary>
        /// Moves and scales a group of parts about a pivot in model space and returns how many it
        /// changed. A part whose ancestor is also in the list is skipped, because the ancestor's
        /// change already carries it along.
        /// </summary>
        private static int ApplyGroup(
            Transform model,
            List<Transform> parts,
            Vector3 pivot,
            float factor,
            bool uniform)
        {
            int moved = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                Transform part = parts[i];
                // A part with no parent is the model root itself, and the root is never moved.
                if (part == null || part.parent == null)
                {
                    continue;
                }
                bool isChild = false;
                for (int j = 0; j < parts.Count; j++)
                {
                    if (parts[j] != null && part.IsChildOf(parts[j]) && part != parts[j])
                    {
                        isChild = true;
                        break;
                    }
                }
                if (isChild)
                {
                    continue;
                }
                Vector3 localPos = model.InverseTransformPoint(part.position);
                if (uniform)
                {
                    // Uniform mode pulls a part toward the pivot. At a factor of 0.38, a part 0.10
                    // units from the bolt ends 0.038 from it, and its local scale is multiplied by
                    // the same factor.
                    localPos = pivot + (localPos - pivot) * factor;
                    Vector3 scale = part.localScale;
                    part.localScale = scale * factor;
                }
                else
                {
                    // Non-uniform mode scales X and Z about the model's origin and leaves height
                    // and Y scale alone.
                    localPos.x *= factor;
                    localPos.z *= factor;
                    Vector3 scale = part.localScale;
                    part.localScale = new Vector3(scale.x * factor, scale.y, scale.z * factor);
                }
                // The new model-space point is written back as a world position, so the part's
                // parent chain does not distort it.
                part.position = model.TransformPoint(localPos);
                moved++;
            }
            return moved;
        }

        /// <summary>
        /// Hides the small blocks in the hull models that draw as flat
        /// magenta, and any part whose shader failed to compile.
        /// </summary>
        internal static void HideMagentaBlocks(Transform model, bool big)
        {
            if (model == null)
            {
                return;
            }
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            int hidden = 0;
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                // Sizes come from the mesh's own bounds, without the transform's scale, while the
                // height is the part's origin in model space. The bottom is estimated as the
                // origin minus half the mesh height.
                Vector3 size = mesh.bounds.size;
                float maxSide = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                float minSide = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                float localY = model.InverseTransformPoint(filter.transform.position).y;
                float localBottom = localY - size.y * 0.5f;
                // Small caps at the bottom of the hull.
                bool smallCap = maxSide >= 0.04f && maxSide <= 0.3f && minSide >= maxSide * 0.55f && localBottom <= 0.06f;
                // On the large hull, small blocks low on the deck.
                bool baseSlot = big && localY < 0.32f && maxSide >= 0.02f
                    && maxSide <= 0.28f && minSide >= maxSide * 0.38f;
                // On the large hull, thin slats on top of the wheel arches.
                bool repairSlat = big && minSide < 0.026f && maxSide >= 0.1f
                    && maxSide <= 0.32f && size.y >= maxSide * 0.75f && localY < 0.45f;
                Renderer renderer = filter.GetComponent<Renderer>();
                // Only enabled renderers are considered. The || chain stops at the first test that
                // matches, so LinkBox and the shader check run only for parts the size tests let
                // through.
                if (renderer != null && renderer.enabled && (smallCap || baseSlot || repairSlat || LinkBox(model, filter, size) || HasBrokenShader(renderer)))
                {
                    renderer.enabled = false;
                    hidden++;
                    if (names.Length > 0)
                    {
                        names.Append(", ");
                    }
                    names.Append(filter.name);
                }
            }
            if (hidden > 0)
            {
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: hid " + hidden + " magenta block(s) under the hull ("
                    + names + ").");
            }
        }

        /// <summary>
        /// Small boxes sitting right at one of the small grip parts.
        /// </summary>
        private static bool LinkBox(Transform model, MeshFilter filter, Vector3 size)
        {
            // Anything larger than 0.22 on any mesh axis is never a link box.
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > 0.22f)
            {
                return false;
            }
            Vector3 localPos = model.InverseTransformPoint(filter.transform.position);
            // Counts as a link box when its origin lies within 0.08 model units of a small grip.
            return NearSmallGrip(model, localPos, 0.08f);
        }

        /// <summary>
        /// True when a point lies within radius of a grip part no larger than 12 cm.
        /// </summary>
        private static bool NearSmallGrip(Transform model, Vector3 point, float radius)
        {
            // Comparing squared distances avoids a square root. A 0.08 radius compares against
            // 0.0064.
            float lim2 = radius * radius;
            string[] roles = { "TramGripA", "TramGripB" };
            for (int i = 0; i < roles.Length; i++)
            {
                string name = DvergrSkyTramPlugin.PartName(roles[i]);
                Transform gripPart;
                if (string.IsNullOrEmpty(name) || !TramRig.TryFindPart(model.gameObject, name, out gripPart))
                {
                    continue;
                }
                MeshFilter gripFilter = gripPart.GetComponent<MeshFilter>();
                Mesh gripMesh = gripFilter != null ? gripFilter.sharedMesh : null;
                if (gripMesh == null)
                {
                    continue;
                }
                Vector3 gripSize = gripMesh.bounds.size;
                // Grips larger than 0.12 on any mesh axis are skipped, so only small grips attract
                // link boxes.
                if (Mathf.Max(gripSize.x, Mathf.Max(gripSize.y, gripSize.z)) > 0.12f)
                {
                    continue;
                }
                Vector3 gripPos = model.InverseTransformPoint(gripPart.position);
                if ((point - gripPos).sqrMagnitude <= lim2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a renderer draws with a shader that failed to compile, which
        /// Unity names 'InternalError', or with a hidden one.
        /// </summary>
        private static bool HasBrokenShader(Renderer renderer)
        {
            // Returns true on the first material whose shader name contains InternalError, in any
            // letter case, or starts with Hidden/. Null materials and shaders are passed over.
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
            {
                return false;
            }
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || material.shader == null)
                {
                    continue;
                }
                string shaderName = material.shader.name;
                if (shaderName.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0 || shaderName.StartsWith("Hidden/"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stretches a thin line that runs from below the deck up into the
        /// balloon, so it still reaches the lifted balloon. The bottom of the
        /// line stays where it is and only its top rises. Returns false, and
        /// changes nothing, for any other part.
        /// </summary>
        private static bool StretchShroud(Transform model, Transform part, Mesh mesh, float lift)
        {
            if (mesh == null)
            {
                return false;
            }
            Vector3[] verts = mesh.vertices;
            // Meshes with fewer than eight vertices are never treated as lines.
            if (verts == null || verts.Length < 8)
            {
                return false;
            }
            // About 48 vertices are sampled. 960 vertices give a stride of 20, and small meshes
            // use a stride of 1.
            int stride = Mathf.Max(1, verts.Length / 48);
            float cx = 0f;
            float cy = 0f;
            float cz = 0f;
            int n = 0;
            float lowY = float.MaxValue;
            float highY = float.MinValue;
            for (int i = 0; i < verts.Length; i += stride)
            {
                // Every sample is converted into model space, so the tests below use the same
                // units and heights as LiftBalloon's 0.33 threshold.
                Vector3 p = model.InverseTransformPoint(part.TransformPoint(verts[i]));
                cx += p.x;
                cy += p.y;
                cz += p.z;
                n++;
                if (p.y < lowY)
                {
                    lowY = p.y;
                }
                if (p.y > highY)
                {
                    highY = p.y;
                }
            }
            if (n < 3)
            {
                return false;
            }
            float inv = 1f / n;
            cx *= inv;
            cy *= inv;
            cz *= inv;

            // The farthest point from the centre gives the line's axis.
            float bestDist = 0f;
            // The axis points from the centroid to the farthest sample. For a long thin line that
            // runs along the line itself.
            Vector3 axis = Vector3.up;
            for (int i = 0; i < verts.Length; i += stride)
            {
                Vector3 p = model.InverseTransformPoint(part.TransformPoint(verts[i])) - new Vector3(cx, cy, cz);
                float d = p.sqrMagnitude;
                if (d > bestDist)
                {
                    bestDist = d;
                    axis = p;
                }
            }
            // A degenerate mesh with every sample on the centroid has no axis and is left alone.
            if (axis.sqrMagnitude < 0.001f)
            {
                return false;
            }
            axis.Normalize();

            // The widest distance from that axis.
            float radius = 0f;
            for (int i = 0; i < verts.Length; i += stride)
            {
                Vector3 p = model.InverseTransformPoint(part.TransformPoint(verts[i]))
                    - new Vector3(cx, cy, cz);
                // The part of each offset perpendicular to the axis. The largest one is the line's
                // radius, kept squared until the loop ends.
                Vector3 offset = p - axis * Vector3.Dot(p, axis);
                if (offset.sqrMagnitude > radius)
                {
                    radius = offset.sqrMagnitude;
                }
            }
            radius = Mathf.Sqrt(radius);

            float span = highY - lowY;
            // A line is at most 0.06 thick, at least 0.09 tall, and reaches from 0.3 or below to
            // 0.32 or above, so it crosses from deck height into the lifted zone.
            bool isLine = radius <= 0.06f && span >= 0.09f && lowY <= 0.3f && highY >= 0.32f;
            if (!isLine)
            {
                return false;
            }

            // Heights are scaled about the bottom. With span 0.4 and lift 0.2 the factor is 1.5,
            // so the top rises from lowY + 0.4 to lowY + 0.6, exactly the lift, while the bottom
            // stays.
            float stretch = (span + lift) / span;
            Vector3[] stretched = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 p = model.InverseTransformPoint(part.TransformPoint(verts[i]));
                p.y = lowY + (p.y - lowY) * stretch;
                // Points go back from model space into the part's own mesh space before they are
                // stored.
                stretched[i] = part.InverseTransformPoint(model.TransformPoint(p));
            }
            // The new vertices are written into the filter's shared mesh, so every renderer using
            // that mesh asset shows the stretch. Bounds are recalculated so culling matches.
            mesh.vertices = stretched;
            mesh.RecalculateBounds();
            return true;
        }

        #endregion

        #region the crew

        /// <summary>
        /// Puts one seat on the zeppelin's bench part, 0.012 above the bench's origin in its own
        /// space, and dresses it as a throne. A missing bench is reported and leaves the ship
        /// without a seat.
        /// </summary>
        private static void AddSeats(GameObject ship, Transform model)
        {
            string benchRole = DvergrSkyTramPlugin.PartName("TramBench");
            Transform bench;
            if (model == null
                || !TramRig.TryFindPart(model.gameObject, benchRole, out bench))
            {
                TramRig.ReportMissingPart(
                    "airship_norope.glb", "TramBench (seat)", benchRole ?? "?");
                return;
            }

            Transform seat = MakeSeat(
                ship,
                bench,
                "SkyTramSeat",
                new Vector3(0f, 0.012f, 0f),
                true);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: one seat on " + benchRole + " at " + seat.position + ".");
        }

        /// <summary>
        /// Places two seats on the large airship's deck, along the deck's Z axis on either side of
        /// its centre. It falls back to the whole model when nothing lies below 3.5 m.
        /// </summary>
        private static void AddBigSeats(GameObject ship, Transform model)
        {
            if (model == null)
            {
                return;
            }
            Bounds deck = TramRig.MeasureLocalBoundsBelow(ship, model, 3.5f);
            if (deck.size.sqrMagnitude < 0.01f)
            {
                deck = TramRig.MeasureLocalBounds(ship, model);
            }
            // The spread is 35% of the deck's half-depth, clamped to 0.35 to 0.9 m. A half-depth
            // of 2 m gives 0.7 m, and a half-depth of 4 m is capped at 0.9 m.
            float halfSpan = Mathf.Clamp(deck.extents.z * 0.35f, 0.35f, 0.9f);
            // 0.05 m above the deck top, so the seats sit on the deck rather than inside it.
            float y = deck.max.y + 0.05f;
            Vector3 localA = new Vector3(deck.center.x, y, deck.center.z - halfSpan);
            Vector3 localB = new Vector3(deck.center.x, y, deck.center.z + halfSpan);
            Vector3 modelA = model.InverseTransformPoint(ship.transform.TransformPoint(localA));
            Vector3 modelB = model.InverseTransformPoint(ship.transform.TransformPoint(localB));

            Transform seatA = MakeSeat(ship, model, "SkyTramSeatPort", modelA, false);
            Transform seatB = MakeSeat(ship, model, "SkyTramSeatStarboard", modelB, false);
            float apart = Vector3.Distance(seatA.position, seatB.position);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: two seats on the large airship, "
                + apart.ToString("0.00") + " m apart.");
        }

        /// <summary>
        /// Creates a seat object under the given parent, at a local position in that parent's
        /// space, and faces it toward the parent's -X. Its TramSeat gets a dismount offset, and the
        /// zeppelin's seat also gets a throne.
        /// </summary>
        private static Transform MakeSeat(
            GameObject ship,
            Transform bench,
            string name,
            Vector3 local,
            bool throne)
        {
            GameObject seat = new GameObject(name);
            seat.transform.SetParent(bench, false);
            seat.transform.localPosition = local;
            seat.transform.localRotation = Quaternion.LookRotation(
                Vector3.left,
                Vector3.up);
            TramSeat script = seat.AddComponent<TramSeat>();
            // Computed only now, after position and rotation are set, because ClearOfHull reads
            // the seat's world position and its right vector.
            script.DetachOffset = ClearOfHull(ship.transform, seat.transform);
            if (throne)
            {
                DressThrone(seat.transform);
            }
            return seat.transform;
        }

        /// <summary>
        /// The seat object alone is a bare anchor in the air, so a vanilla
        /// piece_throne01 is cloned onto it, stripped down to its meshes,
        /// scaled to 0.62 m wide and placed so its sit point is on the seat.
        /// </summary>
        private static void DressThrone(Transform seat)
        {
            // Any vanilla prefab found by ZNetScene would do as the source. Without the scene, or
            // without piece_throne01, the seat stays a bare anchor and only a warning is logged.
            ZNetScene scene = ZNetScene.instance;
            GameObject source = scene != null ? scene.GetPrefab("piece_throne01") : null;
            if (source == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning(
                    "Sky-Tram: piece_throne01 is not loaded, so the seats stay bare.");
                return;
            }

            // Cloned while the source is inactive, so none of its components wake up.
            bool wasActive = source.activeSelf;
            // The finally block restores the source's own active state even when Instantiate
            // throws, so the vanilla prefab is never left switched off.
            source.SetActive(false);
            GameObject chair;
            try
            {
                chair = UnityEngine.Object.Instantiate(source);
            }
            finally
            {
                source.SetActive(wasActive);
            }
            if (chair == null)
            {
                return;
            }
            chair.name = "SkyTramThrone";
            Chair chairComponent = chair.GetComponent<Chair>();
            // The sit point is read before StripToMeshes destroys the Chair component. The
            // Transform it points at survives because transforms are never stripped.
            Transform attach = chairComponent != null ? chairComponent.m_attachPoint : null;

            // The chair gets hidden variants switched off first, then everything else switched on
            // and its renderers enabled. ShowChairMesh skips the same name prefixes HideWorn
            // turned off.
            StripToMeshes(chair);
            HideWorn(chair);
            ShowChairMesh(chair);

            chair.transform.SetParent(seat, false);
            chair.transform.localRotation = Quaternion.identity;
            chair.transform.localPosition = Vector3.zero;
            chair.transform.localScale = Vector3.one;
            // Measured at unit scale. A chair 1.24 m wide is scaled by 0.5 to reach 0.62 m. Widths
            // of 0.05 m or less leave the scale at 1.
            float originalWidth = Widest(chair);
            const float TargetWidth = 0.62f;
            if (originalWidth > 0.05f)
            {
                chair.transform.localScale = Vector3.one * (TargetWidth / originalWidth);
            }
            if (attach != null)
            {
                // The sit point's position in seat space, taken after scaling. Moving the chair by
                // its negative puts the sit point exactly on the seat's origin.
                Vector3 attachInSeat = seat.InverseTransformPoint(attach.position);
                chair.transform.localPosition = -attachInSeat;
            }
            // The clone was made from an inactive source, so it stays off until it is switched on
            // here.
            chair.SetActive(true);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + seat.name + " has a throne " + (originalWidth > 0.05f ? TargetWidth : originalWidth).ToString("0.00")
                + " m wide, " + chair.GetComponentsInChildren<Renderer>(true).Length + " renderer(s).");
        }

        private static void ShowChairMesh(GameObject root)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null)
                {
                    continue;
                }
                // The case-insensitive prefix test matches HideWorn's, so variants switched off
                // there are not switched back on.
                string name = t.name.ToLowerInvariant();
                if (name.StartsWith("worn") || name.StartsWith("broken")
                    || name.StartsWith("destruction"))
                {
                    continue;
                }
                t.gameObject.SetActive(true);
            }
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Only renderers on self-active objects are enabled, which leaves the worn
                // variants dark even though their renderers are still in the array.
                if (renderers[i] != null && renderers[i].gameObject.activeSelf)
                {
                    renderers[i].enabled = true;
                }
            }
        }

        /// <summary>
        /// Largest horizontal extent of the chair's visible meshes, which is
        /// all the scale fix needs to know.
        /// </summary>
        private static float Widest(GameObject chair)
        {
            bool any = false;
            // Encapsulates the world bounds of every enabled renderer and returns the larger of X
            // and Z. With no enabled renderer it returns 0, which DressThrone treats as too small
            // to rescale.
            Bounds sum = new Bounds(chair.transform.position, Vector3.zero);
            foreach (Renderer r in chair.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    sum = r.bounds;
                    any = true;
                }
                else
                {
                    sum.Encapsulate(r.bounds);
                }
            }
            return any ? Mathf.Max(sum.size.x, sum.size.z) : 0f;
        }

        // Switches off the worn, broken and destruction variants.
        private static void HideWorn(GameObject root)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i].name.ToLowerInvariant();
                if (name.StartsWith("worn") || name.StartsWith("broken") || name.StartsWith("destruction"))
                {
                    all[i].gameObject.SetActive(false);
                }
            }
        }

        // Removes every component but transforms, mesh filters and mesh
        // renderers, so the throne brings no WearNTear, Container or collider
        // of its own onto the ship.
        private static void StripToMeshes(GameObject root)
        {
            // The component list is taken once. The loop makes two passes because Unity refuses to
            // destroy a component that another still requires. The second pass catches those once
            // their dependents are gone, and already destroyed components then compare equal to
            // null.
            Component[] all = root.GetComponentsInChildren<Component>(true);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i];
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer
                        || c is SkinnedMeshRenderer)
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        // Where a player getting off a seat is put so as not to land inside
        // the hull: 0.9 m past the ship's box on the seat's side, in the
        // seat's own space.
        private static Vector3 ClearOfHull(Transform ship, Transform seat)
        {
            // A one-metre box at the origin stands in when the ship has no BoxCollider.
            Bounds box = new Bounds(Vector3.zero, Vector3.one);
            BoxCollider deck = ship.GetComponent<BoxCollider>();
            if (deck != null)
            {
                box = new Bounds(deck.center, deck.size);
            }

            Vector3 atShip = ship.InverseTransformPoint(seat.position);
            // The seat's right vector, flattened into the ship's horizontal plane. Straight up or
            // down falls back to the ship's +X.
            Vector3 outward = ship.InverseTransformDirection(seat.right);
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = Vector3.right;
            }
            outward.Normalize();

            Vector3 clear = atShip;
            clear.y += 0.4f;
            // The dismount point moves only along the dominant axis. With a box centred at 0 with
            // X extent 1.5 and outward +X, it lands at X 2.4, 0.4 m above the seat.
            if (Mathf.Abs(outward.x) >= Mathf.Abs(outward.z))
            {
                clear.x = box.center.x + Mathf.Sign(outward.x) * (box.extents.x + 0.9f);
            }
            else
            {
                clear.z = box.center.z + Mathf.Sign(outward.z) * (box.extents.z + 0.9f);
            }
            // Returned in the seat's own space, so the point travels with the seat when the ship
            // moves.
            return seat.InverseTransformPoint(ship.TransformPoint(clear));
        }

        #endregion

        #region the build menu

        /// <summary>
        /// Adds the depot, pylon, relay, quay and base power to the Hammer once
        /// the scene and the object database are up, then makes them known to
        /// the players in the world.
        /// </summary>
        private static void TryRegisterContent()
        {
            // Returns at once when every hub piece and the plant line are registered. Otherwise
            // already registered pieces are skipped by their own flags.
            if (s_depotPiece && s_pylonPiece && s_relayPiece && s_dock4Piece && s_powerPiece && TramPlant.Registered)
            {
                return;
            }

            ZNetScene scene = ZNetScene.instance;
            // Requirements are resolved through ObjectDB, and the pieces must be in a populated
            // scene, so nothing is registered until both exist.
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0
                || ObjectDB.instance == null)
            {
                return;
            }

            GameObject depot = PrefabManager.Instance.GetPrefab(DepotPrefab);
            GameObject pylon = PrefabManager.Instance.GetPrefab(PylonPrefab);
            GameObject relay = PrefabManager.Instance.GetPrefab(RelayPrefab);
            GameObject dock4 = PrefabManager.Instance.GetPrefab(Dock4Prefab);
            GameObject power = PrefabManager.Instance.GetPrefab(PowerPrefab);
            // The depot and the pylon are required. The relay, quay and base power are registered
            // only if their prefabs already exist.
            if (depot == null || pylon == null)
            {
                return;
            }

            PieceManager pieces = PieceManager.Instance;
            // Returns the category's enum value, which RegisterHammerPiece writes onto each Piece.
            Piece.PieceCategory category = pieces.AddPieceCategory(Category);

            if (!s_depotPiece && RegisterHammerPiece(
                depot, DepotDisplay, DepotDescription,
                DvergrSkyTramPlugin.DepotCost, category, "icon_depot.png"))
            {
                s_depotPiece = true;
            }
            if (!s_pylonPiece && RegisterHammerPiece(
                pylon, PylonDisplay, PylonDescription,
                DvergrSkyTramPlugin.PylonCost, category, "icon_pylon.png"))
            {
                s_pylonPiece = true;
            }
            if (relay != null && !s_relayPiece && RegisterHammerPiece(
                relay, RelayDisplay, RelayDescription,
                DvergrSkyTramPlugin.RelayCost, category, "icon_relay.png"))
            {
                s_relayPiece = true;
            }
            if (dock4 != null && !s_dock4Piece && RegisterHammerPiece(
                dock4, Dock4Display, Dock4Description,
                DvergrSkyTramPlugin.Dock4Cost, category, "icon_quay.png"))
            {
                s_dock4Piece = true;
            }
            if (power != null && !s_powerPiece && RegisterHammerPiece(
                power, PowerDisplay, PowerDescription,
                DvergrSkyTramPlugin.PowerCost, category, "icon_power.png"))
            {
                s_powerPiece = true;
            }
            // The plant line's pieces join the same category.
            TramPlant.Register();
            // Runs on every call while anything is still unregistered, so categories are refreshed
            // and players taught again, and the summary line logged again, each time a later piece
            // registers.
            if (s_depotPiece && s_pylonPiece)
            {
                RefreshCategories();
                EnsureKnown(depot);
                EnsureKnown(pylon);
                if (s_relayPiece && relay != null)
                {
                    EnsureKnown(relay);
                }
                if (s_dock4Piece && dock4 != null)
                {
                    EnsureKnown(dock4);
                }
                if (s_powerPiece && power != null)
                {
                    EnsureKnown(power);
                }
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: the depot, quay, base power, pylon and relay are in the Hammer under the "
                    + Category + " category (id " + (int)category + ").");
            }
        }

        /// <summary>
        /// One Hammer entry, with its requirement list built from its own
        /// config entry and its icon loaded from the plugin folder.
        /// </summary>
        internal static bool RegisterHammerPiece(
            GameObject prefab,
            string displayName,
            string description,
            ConfigEntry<string> cost,
            Piece.PieceCategory category,
            string iconFile = null)
        {
            // Jotunn's PieceConfig sets the menu name, description, table and category, and the
            // Piece fields are then set directly on the prefab's own component.
            PieceConfig config = new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = "Hammer",
                Category = Category,
                Enabled = true
            };
            // Passing false as the second argument keeps Jotunn from resolving mock references,
            // since these prefabs are real clones.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", Category);

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                piece = prefab.AddComponent<Piece>();
            }
            piece.m_category = category;
            piece.m_craftingStation = null;
            // Requires a ground connection when the piece is placed by a client. The piece can be
            // removed, with its crafting station cleared.
            piece.m_usage = Piece.UsageTagFlags.MustHaveConnectionToGroundForClient;
            piece.m_canBeRemoved = true;
            // The cost is resolved now from its config string. A cost changed later takes effect
            // only when the piece is registered again.
            piece.m_resources = BuildRequirements(cost);
            Sprite icon = LoadIcon(iconFile);
            if (icon != null)
            {
                piece.m_icon = icon;
            }

            FitPlaceReach(prefab, piece);
            // Always reports success. An exception from Jotunn would leave the caller's flag
            // unset, and the next pass would retry.
            return true;
        }

        /// <summary>
        /// Sets a piece's build reach from how big it actually is: the
        /// farthest corner of its box plus 3 m, beyond the vanilla 5 m.
        /// </summary>
        private static void FitPlaceReach(GameObject prefab, Piece piece)
        {
            // A piece without a root BoxCollider keeps its default reach.
            BoxCollider box = prefab.GetComponent<BoxCollider>();
            if (box == null || piece == null)
            {
                return;
            }
            Vector3 center = box.center;
            float hx = box.size.x * 0.5f;
            float hz = box.size.z * 0.5f;
            float farthest = 0f;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    float cx = center.x + sx * hx;
                    float cz = center.z + sz * hz;
                    // Horizontal distance from the piece's origin to each box corner. A box
                    // centred at 0 and 8 by 6 m has corners 5 m out.
                    float d = Mathf.Sqrt(cx * cx + cz * cz);
                    if (d > farthest)
                    {
                        farthest = d;
                    }
                }
            }
            float reach = farthest + 3f;
            // Reach beyond the vanilla 5 m, rounded up. The 5 m corner gives 8 m of reach and 3 m
            // extra, and a box within 2 m of the origin adds nothing.
            int extra = Mathf.CeilToInt(Mathf.Max(0f, reach - 5f));
            piece.m_extraPlacementDistance = extra;
            if (extra > 0)
            {
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: " + prefab.name + " build reach is "
                    + (5f + extra).ToString("0") + " m.");
            }
        }

        private static Piece.Requirement[] BuildRequirements(ConfigEntry<string> cost)
        {
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // FreeBuild, when on, overrides every cost string and returns an empty requirement
            // list.
            if (DvergrSkyTramPlugin.FreeBuild != null && DvergrSkyTramPlugin.FreeBuild.Value)
            {
                string key = cost != null ? cost.Definition.Key : "piece";
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: FreeBuild is on, so " + key + " has no material cost.");
                return reqs.ToArray();
            }
            if (cost == null || string.IsNullOrEmpty(cost.Value))
            {
                return reqs.ToArray();
            }
            int unresolved = 0;
            // The format is comma-separated "PrefabName:amount" with an optional ":quality".
            // "Wood:10,Iron:5:2" yields ten wood and five quality-2 iron. Blank entries are
            // skipped.
            string[] entries = cost.Value.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i].Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                string[] pair = entry.Split(':');
                if (pair.Length < 2)
                {
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: cost entry '" + entry + "' is not PrefabName:amount and was skipped.");
                    continue;
                }
                string itemName = pair[0].Trim();
                int amount;
                int quality = 1;
                // Amounts are parsed with the invariant culture. Zero, negative and unparsable
                // amounts skip the entry with a warning.
                if (!int.TryParse(
                        pair[1].Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out amount) || amount <= 0)
                {
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: cost entry '" + entry + "' has no usable amount and was skipped.");
                    continue;
                }
                // A quality that is missing or cannot be parsed is treated as 1.
                if (pair.Length > 2
                    && !int.TryParse(
                        pair[2].Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out quality))
                {
                    quality = 1;
                }
                ItemDrop drop = ResolveItem(itemName, quality);
                if (drop == null)
                {
                    unresolved++;
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: cost item '" + itemName + "' (quality "
                        + quality + ") was not found.");
                    continue;
                }
                // m_recover set to true means these materials are given back when the piece is
                // removed.
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = amount,
                    m_recover = true
                });
            }
            // Skipped items leave the piece with fewer requirements, which this warning reports.
            if (unresolved > 0)
            {
                DvergrSkyTramPlugin.Log.LogWarning(
                    "Sky-Tram: " + unresolved + " cost item(s) could not be resolved, "
                    + "so this piece is CHEAPER than intended.");
            }
            return reqs.ToArray();
        }

        private static ItemDrop ResolveItem(string prefabName, int quality)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(prefabName);
            // "wood" in any letter case that the database does not know is retried as "Wood".
            if (item == null && string.Equals(prefabName, "wood", StringComparison.OrdinalIgnoreCase))
            {
                item = ObjectDB.instance.GetItemPrefab("Wood");
            }
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return null;
            }
            // Quality 1 or below, or a prefab that already has the wanted quality, returns the
            // item itself.
            if (quality <= 1 || drop.m_itemData.m_quality == quality)
            {
                return drop;
            }
            // A higher grade is taken from a vanilla piece's requirement list,
            // since the item's own prefab is always quality 1.
            ItemDrop vanilla = FindVanillaRequirement(drop.m_itemData.m_shared.m_name, quality);
            if (vanilla != null && vanilla.m_itemData != null && vanilla.m_itemData.m_shared != null)
            {
                return vanilla;
            }
            DvergrSkyTramPlugin.Log.LogWarning(
                "Sky-Tram: '" + SharedNameOf(drop) + "' has no vanilla requirement at quality "
                + quality + ", so that cost is ordinary quality 1.");
            return drop;
        }

        /// <summary>
        /// A requirement item on any piece table whose item has the given
        /// shared name and quality.
        /// </summary>
        private static ItemDrop FindVanillaRequirement(string sharedName, int quality)
        {
            if (PieceManager.Instance == null || string.IsNullOrEmpty(sharedName))
            {
                return null;
            }
            // Scans every piece table, in order, and returns the first requirement whose item
            // matches both the shared name, compared exactly, and the quality.
            var tables = PieceManager.Instance.GetPieceTables();
            if (tables == null)
            {
                return null;
            }
            for (int t = 0; t < tables.Count; t++)
            {
                var list = tables[t] != null ? tables[t].m_pieces : null;
                if (list == null)
                {
                    continue;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    Piece piece = list[i] != null ? list[i].GetComponent<Piece>() : null;
                    if (piece == null || piece.m_resources == null)
                    {
                        continue;
                    }
                    Piece.Requirement[] resources = piece.m_resources;
                    for (int r = 0; r < resources.Length; r++)
                    {
                        ItemDrop drop = resources[r].m_resItem;
                        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                        {
                            continue;
                        }
                        if (drop.m_itemData.m_quality == quality
                            && string.Equals(
                                drop.m_itemData.m_shared.m_name, sharedName,
                                StringComparison.Ordinal))
                        {
                            return drop;
                        }
                    }
                }
            }
            return null;
        }

        private static string SharedNameOf(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return "?";
            }
            return drop.m_itemData.m_shared.m_name;
        }

        #endregion

        #region models

        /// <summary>
        /// Loads a GLB from the plugin folder. Returns null on any failure,
        /// and the piece then keeps no model.
        /// </summary>
        internal static GameObject LoadModel(
            string fileName,
            string scaleKey,
            string yawKey,
            string offsetKey)
        {
            // An empty path from PluginFile means the file is not in the plugin folder. The caller
            // then keeps no model.
            string path = DvergrSkyTramPlugin.PluginFile(fileName);
            if (string.IsNullOrEmpty(path))
            {
                DvergrSkyTramPlugin.Log.LogError(
                    "Sky-Tram: " + fileName
                    + " is missing. The piece will use vanilla visuals.");
                return null;
            }
            try
            {
                // Any exception from the GLB loader is caught and logged, and null is returned, so
                // one bad model does not stop the other pieces from building.
                return SkyTramGlb.LoadGlb(path, null);
            }
            catch (System.Exception e)
            {
                DvergrSkyTramPlugin.Log.LogError(
                    "Sky-Tram: loading " + fileName + " failed: " + e);
                return null;
            }
        }

        // Scales, turns and lifts the model from its config entries, and fits
        // the root's box collider around it.
        internal static void ApplyModelTransform(
            GameObject root,
            Transform model,
            string scaleKey,
            string yawKey,
            string offsetKey)
        {
            // Scale is clamped to 0.5 to 40, so a config value of 0.2 still loads at 0.5. Yaw
            // turns about Y, and the offset lifts the model along the root's Y.
            float modelScale = Mathf.Clamp(ConfigValue(scaleKey, 1f), 0.5f, 40f);
            float yaw = ConfigValue(yawKey, 0f);
            float offset = ConfigValue(offsetKey, 0f);

            model.localScale = Vector3.one * modelScale;
            model.localRotation = Quaternion.Euler(0f, yaw, 0f);
            model.localPosition = new Vector3(0f, offset, 0f);

            Bounds local = TramRig.MeasureLocalBounds(root, model);
            // An empty model leaves any existing root collider untouched.
            if (local.size.sqrMagnitude <= 0f)
            {
                return;
            }
            BoxCollider box = root.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = root.AddComponent<BoxCollider>();
            }
            box.enabled = true;
            box.center = local.center;
            // Each side is at least 0.5 m, so even a flat model gets a box that can be hit and
            // built against.
            box.size = new Vector3(
                Mathf.Max(0.5f, local.size.x),
                Mathf.Max(0.5f, local.size.y),
                Mathf.Max(0.5f, local.size.z));
        }

        /// <summary>
        /// Reads a float config entry off the plugin by field name, falling
        /// back when the field is missing or unreadable.
        /// </summary>
        private static float ConfigValue(string key, float fallback)
        {
            // The key must name a public static ConfigEntry<float> field on the plugin class. Any
            // other field type or name yields the fallback.
            FieldInfo field = typeof(DvergrSkyTramPlugin).GetField(
                key,
                BindingFlags.Public | BindingFlags.Static);
            ConfigEntry<float> entry = field != null
                ? field.GetValue(null) as ConfigEntry<float>
                : null;
            if (entry == null)
            {
                return fallback;
            }
            try
            {
                // Reading Value can throw, for example while config is reloading. Any failure
                // returns the fallback.
                return entry.Value;
            }
            catch
            {
                return fallback;
            }
        }

        private static void LogPrefabState(
            string label,
            GameObject prefab,
            GameObject model)
        {
            if (DvergrSkyTramPlugin.Log == null)
            {
                return;
            }
            // Log-only diagnostics with no effect on the prefab. They are skipped entirely when
            // the plugin log is not available.
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + label + " prefab state: "
                + TramRig.DescribePrefab(prefab));
            if (model == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning(
                    "Sky-Tram: " + label + " has NO model, so it will show vanilla visuals only.");
                return;
            }
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + label + " model '" + model.name + "' scale "
                + model.transform.localScale.ToString("F3")
                + " activeSelf=" + model.activeSelf
                + " activeInHierarchy=" + model.activeInHierarchy
                + " shaders=" + CountShaders(model));
        }

        private static string CountShaders(GameObject model)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Only each renderer's first shared material is counted. The result reads like
                // "ShaderName x count, ...".
                Material m = all[i] != null ? all[i].sharedMaterial : null;
                string name = m != null && m.shader != null ? m.shader.name : "(none)";
                int n;
                counts.TryGetValue(name, out n);
                counts[name] = n + 1;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in counts)
            {
                parts.Add(kv.Key + "x" + kv.Value);
            }
            return string.Join(", ", parts.ToArray());
        }

        #endregion

        #region measurement

        /// <summary>
        /// The cable anchor in the root's space: the centre of one named part,
        /// or the midpoint of two. Without the first part it falls back to the
        /// top of the whole model.
        /// </summary>
        private static Vector3 MeasureAnchor(
            GameObject root,
            Transform model,
            string roleA,
            string roleB = null)
        {
            Bounds boundsA;
            Vector3 centreA;
            // A missing first part falls back to the model's top at the root's X and Z origin.
            if (!TryMeasure(root, model, roleA, out boundsA, out centreA))
            {
                TramRig.ReportMissingPart("sky-tram", roleA + " (cable anchor)",
                    DvergrSkyTramPlugin.PartName(roleA) ?? "?");
                Bounds whole = TramRig.MeasureLocalBounds(root, model);
                return new Vector3(0f, whole.max.y, 0f);
            }
            if (string.IsNullOrEmpty(roleB))
            {
                return centreA;
            }
            Bounds boundsB;
            Vector3 centreB;
            if (!TryMeasure(root, model, roleB, out boundsB, out centreB))
            {
                TramRig.ReportMissingPart("sky-tram", roleB + " (cable anchor)",
                    DvergrSkyTramPlugin.PartName(roleB) ?? "?");
                // Without the second part the anchor is the first part's centre alone.
                return centreA;
            }
            // Both parts found: their midpoint, which for the tower is halfway between the two
            // wheels.
            return (centreA + centreB) * 0.5f;
        }

        /// <summary>
        /// Berth 0 for the zeppelin's hull on a loaded depot instance.
        /// </summary>
        internal static bool TryDockedRoot(
            Transform depot, Quaternion shipRotation, out Vector3 root)
        {
            return TryBerthRoot(depot, shipRotation, 0, false, out root);
        }

        /// <summary>
        /// This overload always uses the depot's prefab hash, so it gives the depot's single pad
        /// even when the position and rotation belong to another station.
        /// </summary>
        internal static bool TryDockedRoot(
            Vector3 depotPosition,
            Quaternion depotRotation,
            out Vector3 root)
        {
            return TryBerthRoot(
                depotPosition, depotRotation, 0, false, StringExtensionMethods.GetStableHashCode(DepotPrefab), out root);
        }

        /// <summary>
        /// 0 for the zeppelin, 1 for the large airship, 2 for the flying base.
        /// </summary>
        internal static int HullKind(ZDO ship)
        {
            // A null ZDO counts as the zeppelin. Hulls other than the flying base are split by
            // TramShip.IsSmallHull.
            if (ship == null)
            {
                return 0;
            }
            if (ship.GetPrefab() == StringExtensionMethods.GetStableHashCode(BasePrefab))
            {
                return 2;
            }
            return TramShip.IsSmallHull(ship) ? 0 : 1;
        }

        /// <summary>
        /// Bool form: true maps to hull kind 1, the large airship.
        /// </summary>
        internal static bool TryBerthRoot(
            Transform depot,
            Quaternion shipRotation,
            int berth,
            bool big,
            out Vector3 root)
        {
            return TryBerthRoot(depot, shipRotation, berth, big ? 1 : 0, out root);
        }

        /// <summary>
        /// Where an airship's root goes so its wheels rest on the given berth's pad.
        /// </summary>
        internal static bool TryBerthRoot(
            Transform depot, Quaternion shipRotation, int berth, int hullKind, out Vector3 root)
        {
            // Zero on failure, so a caller ignoring the result gets the origin.
            root = Vector3.zero;
            if (depot == null)
            {
                return false;
            }
            Vector3 pad, contact;
            // Station type comes from the instance name prefix, so a clone named from the prefab
            // still matches. Both pad and contact must already be measured.
            if (!PadLocal(depot.name, berth, out pad) || !ContactLocal(hullKind, out contact))
            {
                return false;
            }
            Quaternion parked = ParkedRotation(shipRotation, depot.name, berth);
            // The ship's root goes where the rotated contact point lands on the pad. With the pad
            // at world (10, 5, 0), contact (0, -1, 0) and no rotation, the root is (10, 6, 0).
            root = depot.TransformPoint(pad) - parked * contact;
            return true;
        }

        internal static bool TryBerthRoot(
            Vector3 depotPosition,
            Quaternion depotRotation,
            int berth,
            bool big,
            int prefab,
            out Vector3 root)
        {
            return TryBerthRoot(depotPosition, depotRotation, berth, big ? 1 : 0, prefab, out root);
        }

        /// <summary>
        /// The same from a depot's position, rotation and prefab hash, for a
        /// depot that has no loaded instance.
        /// </summary>
        internal static bool TryBerthRoot(
            Vector3 depotPosition,
            Quaternion depotRotation,
            int berth,
            int hullKind,
            int prefab,
            out Vector3 root)
        {
            root = Vector3.zero;
            // An unknown hash is treated as a depot.
            string depotName = prefab == StringExtensionMethods.GetStableHashCode(Dock4Prefab) ? Dock4Prefab : prefab == StringExtensionMethods.GetStableHashCode(PowerPrefab) ? PowerPrefab : DepotPrefab;
            Vector3 pad, contact;
            if (!PadLocal(depotName, berth, out pad) || !ContactLocal(hullKind, out contact))
            {
                return false;
            }
            Quaternion parked = ParkedRotation(depotRotation, depotName, berth);
            // The pad is rotated and offset by hand, since no depot transform exists in this case.
            root = depotPosition + depotRotation * pad - parked * contact;
            return true;
        }

        internal static Quaternion ParkedRotation(Transform depot, int berth)
        {
            if (depot == null)
            {
                return Quaternion.identity;
            }
            return ParkedRotation(depot.rotation, depot.name, berth);
        }

        /// <summary>
        /// A parked ship's rotation: the depot's, turned by the berth's yaw on
        /// the quay and the base power.
        /// </summary>
        internal static Quaternion ParkedRotation(
            Quaternion depotRotation, string depotName, int berth)
        {
            if (depotName != null && depotName.StartsWith(Dock4Prefab))
            {
                // Berths outside 0 to 3 are clamped: berth 7 uses berth 3, and -1 uses berth 0.
                // Quay yaws below 0.01 degrees leave the depot's rotation unchanged.
                int index = Mathf.Clamp(berth, 0, Dock4Berths - 1);
                float yaw = Dock4Yaws[index];
                if (Mathf.Abs(yaw) > 0.01f)
                {
                    return depotRotation * Quaternion.Euler(0f, yaw, 0f);
                }
            }
            if (depotName != null && depotName.StartsWith(PowerPrefab))
            {
                int berthIndex = Mathf.Clamp(berth, 0, Dock4Berths - 1);
                // The base power always applies the yaw measured for that quadrant, so a ship
                // faces outward from the shaft.
                return depotRotation * Quaternion.Euler(0f, PowerYaws[berthIndex], 0f);
            }
            return depotRotation;
        }

        private static bool PadLocal(string depotName, int berth, out Vector3 pad)
        {
            // Stations are matched in order: base power, quay, then depot. A power or quay name
            // whose measurement is missing falls through to the depot's pad when that one is
            // measured.
            if (depotName != null && depotName.StartsWith(PowerPrefab) && s_powerMeasured)
            {
                pad = PowerPads[Mathf.Clamp(berth, 0, Dock4Berths - 1)];
                return true;
            }
            if (depotName != null && depotName.StartsWith(Dock4Prefab) && s_dock4Measured)
            {
                int index = Mathf.Clamp(berth, 0, Dock4Berths - 1);
                pad = Dock4Pads[index];
                return true;
            }
            if (!s_padMeasured)
            {
                pad = Vector3.zero;
                return false;
            }
            pad = DepotLandingLocal;
            return true;
        }

        private static bool ContactLocal(int kind, out Vector3 contact)
        {
            // The flying base uses its own contact when measured. Any non-zero kind then tries the
            // large airship's contact, and everything ends with the zeppelin's, which is required.
            if (kind == 2 && s_baseContact)
            {
                contact = BaseContactLocal;
                return true;
            }
            if (kind != 0 && s_bigContact)
            {
                contact = BigContactLocal;
                return true;
            }
            if (!s_contactMeasured)
            {
                contact = Vector3.zero;
                return false;
            }
            contact = ShipContactLocal;
            return true;
        }

        private static void MeasurePadTop(GameObject root, Transform model)
        {
            Bounds bounds;
            Vector3 centre;
            // A missing pad clears the flag and HasLanding, so depots stop reporting a landing.
            if (!TryMeasure(root, model, "DepotPad", out bounds, out centre))
            {
                s_padMeasured = false;
                RefreshLanding();
                TramRig.ReportMissingPart(
                    "platform_norope.glb", "DepotPad (landing)",
                    DvergrSkyTramPlugin.PartName("DepotPad") ?? "?");
                return;
            }
            // The pad's top face at its centre, in the depot's root space.
            DepotLandingLocal = new Vector3(centre.x, bounds.max.y, centre.z);
            s_padMeasured = true;
            RefreshLanding();
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: depot pad top is local " + DepotLandingLocal + ".");
        }

        /// <summary>
        /// Gives every mesh part at least 0.25 m across a mesh collider of its
        /// own on the piece layer, skipping parts under skipName, and keeps the
        /// root's box collider switched on.
        /// </summary>
        private static void SolidParts(GameObject root, GameObject model, string skipName = null)
        {
            // The model is shown before the null checks. ShowModel handles a null model itself.
            ShowModel(model);
            if (root == null || model == null)
            {
                return;
            }
            // The piece layer is used when it exists, and otherwise the root's own layer.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0)
            {
                layer = root.layer;
            }
            int made = 0;
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || UnderName(filter.transform, skipName))
                {
                    continue;
                }
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || mesh.vertexCount < 3)
                {
                    continue;
                }
                Vector3 size = mesh.bounds.size;
                Vector3 scale = filter.transform.lossyScale;
                float sx = Mathf.Max(0.001f, Mathf.Abs(scale.x));
                float sy = Mathf.Max(0.001f, Mathf.Abs(scale.y));
                float sz = Mathf.Max(0.001f, Mathf.Abs(scale.z));
                // Sizes are scaled by the part's world scale. A part under 0.25 m on every axis,
                // such as a small bolt, gets no collider.
                if (size.x * sx < 0.25f && size.y * sy < 0.25f && size.z * sz < 0.25f)
                {
                    continue;
                }
                // A child named after the part with _hit already holds a collider, so running this
                // twice over the same object adds none.
                if (filter.transform.Find(filter.name + "_hit") != null)
                {
                    continue; // already solid from an earlier run over this object
                }
                GameObject hit = new GameObject(filter.name + "_hit");
                hit.layer = layer;
                hit.transform.SetParent(filter.transform, false);
                // The collider gets its own copy of the mesh, so later edits to the visible mesh
                // do not change collision.
                Mesh shared = UnityEngine.Object.Instantiate(mesh);
                shared.name = mesh.name + "_hit";
                MeshCollider meshCollider = hit.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = shared;
                // Non-convex, so the collider follows the real shape of decks and frames.
                // Non-convex colliders suit static pieces, not moving dynamic bodies.
                meshCollider.convex = false;
                meshCollider.isTrigger = false;
                made++;
            }
            BoxCollider big = root.GetComponent<BoxCollider>();
            if (big != null)
            {
                // Switches the root box back on in case something disabled it. BuildPower disables
                // it again afterwards on purpose.
                big.enabled = true;
            }
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + root.name + " has " + made + " solid part collider(s).");
        }

        /// <summary>
        /// Makes a model visible: every renderer with a real mesh is switched
        /// on, casts shadows and is put on the default layer.
        /// </summary>
        internal static void ShowModel(GameObject model)
        {
            if (model == null)
            {
                return;
            }
            UnityEngine.Rendering.ShadowCastingMode shadow =
                UnityEngine.Rendering.ShadowCastingMode.On;
            int showing = 0;
            int vertices = 0;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer part = renderers[i];
                if (part == null)
                {
                    continue;
                }
                MeshFilter filter = part.GetComponent<MeshFilter>();
                // Renderers without a mesh of at least three vertices are left as they are.
                if (filter == null || filter.sharedMesh == null
                    || filter.sharedMesh.vertexCount < 3)
                {
                    continue;
                }
                part.enabled = true;
                part.shadowCastingMode = shadow;
                // Layer 0 is Unity's default layer. Renderers moved here no longer inherit the
                // chest's layer.
                part.gameObject.layer = 0;
                vertices += filter.sharedMesh.vertexCount;
                showing++;
            }
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + model.name + " draws " + showing
                + " mesh(es), " + vertices
                + " vertices, on the default layer.");
        }

        /// <summary>
        /// Cuts the depot's box collider down to the pad top and 0.4 m in from
        /// each side, so the walkway is where the pad is.
        /// </summary>
        private static void TrimDepotDeck(GameObject root)
        {
            if (!s_padMeasured || root == null)
            {
                return;
            }
            BoxCollider deck = root.GetComponent<BoxCollider>();
            if (deck == null)
            {
                return;
            }
            // With the box bottom at 0 and the pad top at 1.2, the box becomes 1.2 m tall centred
            // at 0.6. Its sides shrink by 0.8 m, to no less than 1.5 m, so a 5 m box becomes 4.2
            // m.
            float deckTop = DepotLandingLocal.y;
            float bottom = deck.center.y - deck.size.y * 0.5f;
            float thickness = deckTop - bottom;
            // A pad less than 0.4 m above the box bottom leaves the box unchanged.
            if (thickness < 0.4f)
            {
                return;
            }
            deck.center = new Vector3(deck.center.x, bottom + thickness * 0.5f, deck.center.z);
            deck.size = new Vector3(
                Mathf.Max(1.5f, deck.size.x - 0.8f),
                thickness,
                Mathf.Max(1.5f, deck.size.z - 0.8f));
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: depot walkway collider top is "
                + deckTop.ToString("0.00") + " m, inset "
                + 0.8f.ToString("0.00") + " m.");
        }

        /// <summary>
        /// Cuts the quay's box collider down to the average pad height.
        /// </summary>
        private static void TrimFourDock(GameObject root)
        {
            if (!s_dock4Measured || root == null)
            {
                return;
            }
            BoxCollider deck = root.GetComponent<BoxCollider>();
            if (deck == null)
            {
                return;
            }
            float deckTop = 0f;
            // The quay's walkway top is the mean of the four pad heights, which all share one
            // deckTop as MeasureFourPads writes them.
            for (int i = 0; i < Dock4Berths; i++)
            {
                deckTop += Dock4Pads[i].y;
            }
            deckTop /= Dock4Berths;
            float bottom = deck.center.y - deck.size.y * 0.5f;
            if (deckTop < bottom + 0.4f)
            {
                return;
            }
            float thickness = deckTop - bottom;
            deck.center = new Vector3(deck.center.x, bottom + thickness * 0.5f, deck.center.z);
            // Sides shrink by 0.6 m each and never go below 4 m.
            deck.size = new Vector3(
                Mathf.Max(4f, deck.size.x - 0.6f),
                thickness,
                Mathf.Max(4f, deck.size.z - 0.6f));
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: quay walkway collider top is " + deckTop.ToString("0.00") + " m.");
        }

        /// <summary>
        /// Where the zeppelin's wheels rest, in its own space: below the
        /// middle of its grip parts, at their lowest point.
        /// </summary>
        private static void MeasureWheelBottom(GameObject root, Transform model)
        {
            Bounds first;
            Vector3 firstCentre;
            Bounds second;
            Vector3 secondCentre;
            bool gotFirst = TryMeasure(root, model, "TramGripA", out first, out firstCentre);
            bool gotSecond = TryMeasure(root, model, "TramGripB", out second, out secondCentre);
            // Neither grip found: the contact is marked unmeasured and HasLanding drops, but
            // ShipContactLocal keeps its old value.
            if (!gotFirst && !gotSecond)
            {
                s_contactMeasured = false;
                RefreshLanding();
                return;
            }
            if (gotFirst && gotSecond)
            {
                // Both grips found: midway between them horizontally, at the lower of their two
                // bottoms.
                Vector3 mid = (firstCentre + secondCentre) * 0.5f;
                ShipContactLocal = new Vector3(
                    mid.x, Mathf.Min(first.min.y, second.min.y), mid.z);
            }
            else if (gotFirst)
            {
                ShipContactLocal = new Vector3(
                    firstCentre.x, first.min.y, firstCentre.z);
            }
            else
            {
                ShipContactLocal = new Vector3(
                    secondCentre.x, second.min.y, secondCentre.z);
            }
            s_contactMeasured = true;
            RefreshLanding();
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: wheel contact is local " + ShipContactLocal + ".");
        }

        // The large airship rests on the bottom centre of its model.
        private static void MeasureBigContact(GameObject root, Transform model)
        {
            // The large airship's contact is simply the bottom centre of its model bounds.
            Bounds whole = TramRig.MeasureLocalBounds(root, model);
            if (whole.size.sqrMagnitude < 0.01f)
            {
                return;
            }
            BigContactLocal = new Vector3(whole.center.x, whole.min.y, whole.center.z);
            s_bigContact = true;
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: large airship contact is local " + BigContactLocal + ".");
        }

        private static void RefreshLanding()
        {
            // Both halves of a zeppelin-on-depot landing must be known before HasLanding can be
            // true.
            HasLanding = s_padMeasured && s_contactMeasured;
        }

        /// <summary>
        /// The quay's open walkway in the root's space: the largest rectangle
        /// on a 28 x 28 grid over the model's footprint that none of the four
        /// structures covers, pulled in a little from its edges.
        /// </summary>
        private static bool TryApron(
            GameObject root,
            Transform model,
            Bounds whole,
            out float x0,
            out float z0,
            out float x1,
            out float z1)
        {
            // Every output is zeroed, so a false result leaves defined values that MeasureFourPads
            // then overwrites with its fallback.
            x0 = z0 = x1 = z1 = 0f;

            // The four structures.
            string[] roleRoots = { "tripo_part_37", "tripo_part_4", "tripo_part_77", "tripo_part_122" };
            // The four structure parts are looked up by their names in the model. If any one is
            // missing the apron search is abandoned.
            List<Bounds> blocked = new List<Bounds>(roleRoots.Length);
            for (int r = 0; r < roleRoots.Length; r++)
            {
                Bounds bounds;
                if (!TryNamedBounds(root.transform, model, roleRoots[r], out bounds))
                {
                    return false;
                }
                // Expand grows the total size, so each structure gains 0.4 m of clearance on each
                // side in X and Z.
                bounds.Expand(new Vector3(0.8f, 0f, 0.8f));
                blocked.Add(bounds);
            }

            const int resolution = 28;
            // Each cell is tested at its centre point. A 14 m wide footprint gives 0.5 m cells.
            bool[] occupied = new bool[resolution * resolution];
            float minX = whole.min.x;
            float minZ = whole.min.z;
            float spanX = Mathf.Max(0.01f, whole.size.x);
            float spanZ = Mathf.Max(0.01f, whole.size.z);
            for (int iz = 0; iz < resolution; iz++)
            {
                float z = minZ + (iz + 0.5f) / resolution * spanZ;
                for (int ix = 0; ix < resolution; ix++)
                {
                    float x = minX + (ix + 0.5f) / resolution * spanX;
                    for (int b = 0; b < blocked.Count; b++)
                    {
                        Vector3 centre = blocked[b].center;
                        Vector3 extents = blocked[b].extents;
                        if (Mathf.Abs(x - centre.x) <= extents.x
                            && Mathf.Abs(z - centre.z) <= extents.z)
                        {
                            occupied[ix + iz * resolution] = true;
                            break;
                        }
                    }
                }
            }

            // Largest free rectangle, row by row over column heights.
            int bestArea = 0;
            // The best rectangle is kept as columns C0 to C1 and rows R0 to R1, with the upper
            // bounds exclusive.
            int bestC0 = 0, bestC1 = 0, bestR0 = 0, bestR1 = 0;
            // heights[col] counts consecutive free cells in that column ending at the current row,
            // which turns each row into a histogram.
            int[] heights = new int[resolution];
            // Room for the sentinel, every column and the closing one: a row with no free cell
            // pops nothing, so all of them are on the stack at once.
            int[] stack = new int[resolution + 2];
            // For each row, the largest rectangle under its histogram is found with a monotonic
            // stack.
            for (int row = 0; row < resolution; row++)
            {
                for (int col = 0; col < resolution; col++)
                {
                    heights[col] = occupied[col + row * resolution] ? 0 : heights[col] + 1;
                }
                int top = 0;
                stack[0] = -1;
                for (int col = 0; col <= resolution; col++)
                {
                    // One extra column of height 0 closes the row, forcing every bar still on the
                    // stack to be measured.
                    int height = col == resolution ? 0 : heights[col];
                    while (top > 0 && (stack[top] == resolution || heights[stack[top]] > height))
                    {
                        // A popped bar is bounded on the left by the bar beneath it on the stack
                        // and on the right by col. Its width is the columns strictly between.
                        int h = heights[stack[top]];
                        top--;
                        int left = stack[top];
                        int width = col - left - 1;
                        int area = h * width;
                        // Three columns with heights 2, 3, 3 on row 5: the closing pass pops
                        // column 2 (area 3), then column 1 with left 0 (area 6, columns 1 to 2,
                        // rows 3 to 5), then column 0 (area 6, not larger).
                        if (area > bestArea && h > 0 && width > 0)
                        {
                            bestArea = area;
                            bestC0 = left + 1;
                            bestC1 = col;
                            bestR1 = row + 1;
                            bestR0 = row + 1 - h;
                        }
                    }
                    stack[++top] = col;
                }
            }

            // Fewer than six free cells is too small a walkway. The caller then uses its centred
            // fallback.
            if (bestArea < 6)
            {
                return false;
            }
            // Cell indices become root-space edges. Column 7 of 28 over a 14 m span starting at -7
            // lands at -3.5.
            x0 = minX + bestC0 / (float)resolution * spanX;
            x1 = minX + bestC1 / (float)resolution * spanX;
            z0 = minZ + bestR0 / (float)resolution * spanZ;
            z1 = minZ + bestR1 / (float)resolution * spanZ;

            // Each side comes in by 12% of the span, at most 1.2 m. A 10 m span loses 1.2 m per
            // side and a 5 m span 0.6 m.
            float insetX = Mathf.Min(1.2f, (x1 - x0) * 0.12f);
            float insetZ = Mathf.Min(1.2f, (z1 - z0) * 0.12f);
            x0 += insetX;
            x1 -= insetX;
            z0 += insetZ;
            z1 -= insetZ;
            // An inset apron narrower than 1 m in either direction is rejected.
            if (x1 - x0 < 1f || z1 - z0 < 1f)
            {
                return false;
            }

            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: quay apron " + (x1 - x0).ToString("0.0") + " x "
                + (z1 - z0).ToString("0.0") + " m beside the four structures.");
            return true;
        }

        // The root-space box around a named part's renderers.
        private static bool TryNamedBounds(
            Transform root, Transform model, string name, out Bounds local)
        {
            local = default(Bounds);
            if (model == null || string.IsNullOrEmpty(name))
            {
                return false;
            }
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            Transform part = null;
            for (int i = 0; i < all.Length; i++)
            {
                // Matches the first transform whose name is exactly equal, anywhere under the
                // model, including inactive ones.
                if (all[i] != null && all[i].name == name)
                {
                    part = all[i];
                    break;
                }
            }
            if (part == null)
            {
                return false;
            }
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }
                // Each renderer's world box is turned into eight corners in root space, which
                // gives a root-space box that still holds under rotation.
                Bounds box = renderers[i].bounds;
                Vector3 c = box.center;
                Vector3 e = box.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 corner = c + new Vector3(sx * e.x, sy * e.y, sz * e.z);
                            Vector3 inRoot = root.InverseTransformPoint(corner);
                            if (!found)
                            {
                                local = new Bounds(inRoot, Vector3.zero);
                                found = true;
                            }
                            else
                            {
                                local.Encapsulate(inRoot);
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Lays the quay's four pads in a row along the long side of its open
        /// walkway, at the height of the largest flat part.
        /// </summary>
        private static void MeasureFourPads(GameObject root, Transform model)
        {
            Bounds whole = TramRig.MeasureLocalBounds(root, model);
            Vector3 centre = whole.center;

            // The default deck is 20% of the way up the model. Flat parts here may be up to 45% as
            // tall as they are broad, looser than the flying base's 35%.
            float deckTop = whole.min.y + whole.size.y * 0.2f;
            float bestArea = 0f;
            foreach (Renderer part in model.GetComponentsInChildren<Renderer>(true))
            {
                if (part == null)
                {
                    continue;
                }
                Vector3 size = part.bounds.size;
                float broad = Mathf.Max(size.x, size.z);
                if (broad < 1f || size.y > broad * 0.45f)
                {
                    continue;
                }
                float area = size.x * size.z;
                if (area <= bestArea)
                {
                    continue;
                }
                bestArea = area;
                deckTop = root.transform.InverseTransformPoint(part.bounds.max).y;
            }

            float x0;
            float z0;
            float x1;
            float z1;
            // Without a usable apron, the pads sit in a centred rectangle spanning 90% of the
            // model's half-widths.
            if (!TryApron(root, model, whole, out x0, out z0, out x1, out z1))
            {
                float halfX = whole.extents.x * 0.45f;
                float halfZ = whole.extents.z * 0.45f;
                x0 = centre.x - halfX;
                x1 = centre.x + halfX;
                z0 = centre.z - halfZ;
                z1 = centre.z + halfZ;
            }
            // Pads run along the longer side of the rectangle, on its middle line.
            bool along = x1 - x0 >= z1 - z0;
            float line = along ? (z0 + z1) * 0.5f : (x0 + x1) * 0.5f;
            for (int i = 0; i < Dock4Berths; i++)
            {
                // Pads sit at 1/8, 3/8, 5/8 and 7/8 of the run. An apron from X 0 to 8 puts them
                // at 1, 3, 5 and 7.
                float t = (i + 0.5f) / Dock4Berths;
                float v = Mathf.Lerp(along ? x0 : z0, along ? x1 : z1, t);
                Dock4Pads[i] = along
                    ? new Vector3(v, deckTop, line)
                    : new Vector3(line, deckTop, v);
            }

            Dock4AnchorLocal = new Vector3(
                centre.x,
                whole.max.y,
                centre.z);

            // The measured pads are kept apart in s_measuredPads, which CopyMeasuredPads can
            // restore, before TramDockWeb.ApplySaved is called.
            s_dock4Measured = true;
            for (int i = 0; i < Dock4Berths; i++)
            {
                s_measuredPads[i] = Dock4Pads[i];
            }
            TramDockWeb.ApplySaved();
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: quay pads " + Dock4Pads[0] + " " + Dock4Pads[1] + " "
                + Dock4Pads[2] + " " + Dock4Pads[3] + ".");
        }

        private static bool TryMeasure(
            GameObject root, Transform model, string role, out Bounds bounds, out Vector3 centre)
        {
            bounds = default(Bounds);
            centre = Vector3.zero;
            // A role maps to a part name through the plugin's config. An empty name fails without
            // searching the model.
            string name = DvergrSkyTramPlugin.PartName(role);
            return !string.IsNullOrEmpty(name)
                && TramRig.MeasurePart(root, model, name, out bounds, out centre);
        }

        // Logs where each rig role's part sits in the model, or that it is missing.
        private static void ReportParts(string modelName, GameObject model, string[] roles)
        {
            foreach (string role in roles)
            {
                string partName = DvergrSkyTramPlugin.PartName(role);
                if (string.IsNullOrEmpty(partName))
                {
                    DvergrSkyTramPlugin.Log.LogWarning(
                        "Sky-Tram: no config entry for rig role " + role + ".");
                    continue;
                }
                // The probe is placed at the world origin with no rotation, so each role's part is
                // reported in a fixed frame whatever the root's transform. Destroy removes it at
                // the end of the frame.
                GameObject probe = new GameObject(modelName + "_measure");
                probe.transform.SetParent(model.transform.parent, false);
                probe.transform.position = Vector3.zero;
                probe.transform.rotation = Quaternion.identity;
                Bounds bounds;
                Vector3 centre;
                bool found = TramRig.MeasurePart(probe, model.transform, partName, out bounds, out centre);
                UnityEngine.Object.Destroy(probe);
                if (found)
                {
                    TramRig.ReportPart(modelName, role, partName, bounds, centre);
                }
                else
                {
                    TramRig.ReportMissingPart(modelName, role, partName);
                }
            }
        }

        #endregion

        #region the power line

        /// <summary>
        /// Reads the base power's four pads off base_power.glb: the large parts
        /// away from the shaft are sorted into quadrants, each pad sits toward
        /// its quadrant's outer corner on top of it, and a quadrant with no part
        /// gets a guessed pad. The elevator is measured from its named slab, or
        /// guessed from fixed points in the model when the slab is missing.
        /// </summary>
        private static void MeasurePower(GameObject root, Transform model)
        {
            Bounds whole = TramRig.MeasureLocalBounds(root, model);
            Vector3 centre = whole.center;
            // The cable point is the top centre of the model bounds.
            PowerAnchorLocal = new Vector3(centre.x, whole.max.y, centre.z);

            bool[] occupied = new bool[Dock4Berths];
            Bounds[] platform = new Bounds[Dock4Berths];
            // Parts whose centre lies within 45% of the smaller horizontal half-size count as the
            // shaft. Half-sizes of 10 and 8 give 3.6 m.
            float shaftHalf = Mathf.Min(whole.extents.x, whole.extents.z) * 0.45f;

            string liftName = DvergrSkyTramPlugin.PartName("PowerElevator");
            if (string.IsNullOrEmpty(liftName))
            {
                // Used when no config name is set for the elevator.
                liftName = "tripo_part_8";
            }
            Transform liftRoot = FindNamed(model, liftName);

            foreach (Renderer part in model.GetComponentsInChildren<Renderer>(true))
            {
                if (part == null)
                {
                    continue;
                }
                if (liftRoot != null && part.transform.IsChildOf(liftRoot))
                {
                    continue; // the elevator measures the slab, not itself
                }

                Bounds world = part.bounds;
                if (world.size.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                // Each renderer's world box is rebuilt in root space from its eight corners. Root
                // space is what the pads and the lift are stored in.
                Bounds bounds = new Bounds(
                    root.transform.InverseTransformPoint(world.center),
                    Vector3.zero);
                Vector3 extents = world.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            bounds.Encapsulate(root.transform.InverseTransformPoint(
                                world.center + new Vector3(sx * extents.x, sy * extents.y, sz * extents.z)));
                        }
                    }
                }

                // Parts under 1.2 m in both X and Z cannot carry a berth.
                if (bounds.size.x < 1.2f && bounds.size.z < 1.2f)
                {
                    continue;
                }

                Vector3 offset = bounds.center - centre;
                offset.y = 0f;
                if (offset.magnitude < shaftHalf)
                {
                    continue;
                }
                // Quadrant index: +1 when the part lies on the +X side of centre, +2 on the +Z
                // side, so the indices run from 0 to 3.
                int quadrant = (bounds.center.x >= centre.x ? 1 : 0)
                    + (bounds.center.z >= centre.z ? 2 : 0);
                if (!occupied[quadrant])
                {
                    platform[quadrant] = bounds;
                    occupied[quadrant] = true;
                }
                else
                {
                    // Several parts in one quadrant merge into one box, so the pad uses the whole
                    // platform.
                    Bounds merged = platform[quadrant];
                    merged.Encapsulate(bounds);
                    platform[quadrant] = merged;
                }
            }

            float averageTop = 0f;
            int measured = 0;
            for (int quadrant = 0; quadrant < Dock4Berths; quadrant++)
            {
                Vector3 pad;
                Vector3 outward;
                if (!occupied[quadrant])
                {
                    // Guessed: straight out from the shaft.
                    float angle = (quadrant + 0.5f) * Mathf.PI * 0.5f;
                    outward = new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    pad = centre + outward * shaftHalf * 1.6f;
                    pad.y = whole.max.y * 0.8f;
                }
                else
                {
                    pad = platform[quadrant].center;
                    // The pad is pushed 55% of the platform's extents toward its outer corner. A
                    // platform centred at (5, 4) with 2 m extents, and centre 0, gives a pad at
                    // (6.1, 5.1).
                    pad.x += Mathf.Sign(platform[quadrant].center.x - centre.x)
                        * platform[quadrant].extents.x * 0.55f;
                    pad.z += Mathf.Sign(platform[quadrant].center.z - centre.z)
                        * platform[quadrant].extents.z * 0.55f;
                    pad.y = platform[quadrant].max.y;

                    outward = pad - centre;
                    outward.y = 0f;
                }

                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = Vector3.forward;
                }
                PowerPads[quadrant] = pad;
                // Atan2(x, z) gives the Unity yaw that faces along the outward direction. Outward
                // (1, 0, 1) yields 45 degrees.
                PowerYaws[quadrant] = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg;
                averageTop += pad.y;
                measured++;
            }

            Vector3 slabCentre, slabSize;
            // A measured slab sets the lift's footprint, its yaw, and a top face that serves as
            // the low stop.
            if (TryOrientedSlab(root.transform, liftRoot, out slabCentre, out slabSize, out float eulerYaw))
            {
                PowerLiftX = slabCentre.x;
                PowerLiftZ = slabCentre.z;
                PowerLiftSizeX = Mathf.Max(0.8f, slabSize.x);
                PowerLiftSizeZ = Mathf.Max(0.8f, slabSize.z);
                PowerLiftThick = Mathf.Clamp(slabSize.y, 0.18f, 1.5f);
                PowerLiftLow = slabCentre.y + slabSize.y * 0.5f;
                PowerLiftYaw = eulerYaw;
                // Half of the larger footprint side.
                PowerLiftHalf = Mathf.Max(PowerLiftSizeX, PowerLiftSizeZ) * 0.5f;
                PowerDoorAX = PowerLiftX;
                // Door A lies 0.55 m beyond the slab's -Z edge and door B 0.55 m beyond its -X
                // edge, both on the slab's centre lines.
                PowerDoorAZ = PowerLiftZ - PowerLiftSizeZ * 0.5f - 0.55f;
                PowerDoorBX = PowerLiftX - PowerLiftSizeX * 0.5f - 0.55f;
                PowerDoorBZ = PowerLiftZ;
            }
            else
            {
                // Guessed shaft from fixed points in the model.
                Vector3 landing = root.transform.InverseTransformPoint(
                    model.TransformPoint(new Vector3(0, 0.03f, -0.06f)));
                Vector3 doorA = root.transform.InverseTransformPoint(
                    model.TransformPoint(new Vector3(0, 0.03f, -0.18f)));
                Vector3 doorB = root.transform.InverseTransformPoint(
                    model.TransformPoint(new Vector3(-0.16f, 0.03f, -0.06f)));
                float modelScale = Mathf.Abs(model.localScale.x);

                PowerLiftX = landing.x;
                PowerLiftZ = landing.z;
                PowerLiftLow = landing.y + 0.32f;
                PowerLiftSizeX = 0f;
                PowerLiftSizeZ = 0f;
                PowerLiftThick = 0f;
                PowerLiftYaw = 0f;

                // Scales with the model and is clamped to 1.2 to 2.2 m. A model scale of 30 gives
                // 1.35.
                PowerLiftHalf = Mathf.Clamp(0.045f * modelScale, 1.2f, 2.2f);
                PowerDoorAX = doorA.x;
                PowerDoorAZ = doorA.z;
                PowerDoorBX = doorB.x;
                PowerDoorBZ = doorB.z;
                DvergrSkyTramPlugin.Log.LogWarning(
                    "Sky-Tram: base power has no elevator slab named '"
                    + liftName + "'. The platform is using the guessed shaft.");
            }

            // With no quadrant measured, 80% of the model's height is used.
            PowerLiftHigh = measured > 0
                ? averageTop / measured
                : whole.max.y * 0.8f;
            // A low stop of 2 with pads averaging 4 is under 3 m apart, so the high stop becomes 2
            // plus 70% of the model's height.
            if (PowerLiftHigh < PowerLiftLow + 3f)
            {
                PowerLiftHigh = PowerLiftLow + whole.size.y * 0.7f;
            }

            s_powerMeasured = true;
            PowerReady = true;
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: base power pads " + PowerPads[0] + " " + PowerPads[1] + " "
                + PowerPads[2] + " " + PowerPads[3] + ". Elevator " + PowerLiftLow.ToString("0.0")
                + " m to " + PowerLiftHigh.ToString("0.0") + " m, slab "
                + PowerLiftSizeX.ToString("0.00") + " x " + PowerLiftThick.ToString("0.00")
                + " x " + PowerLiftSizeZ.ToString("0.00") + " m.");
        }

        /// <summary>
        /// A box around a part and its descendants, measured in the part's own
        /// frame, returned as its centre and size in the root's space plus its
        /// yaw there.
        /// </summary>
        private static bool TryOrientedSlab(
            Transform root, Transform part, out Vector3 centre, out Vector3 size, out float yaw)
        {
            centre = Vector3.zero;
            size = Vector3.zero;
            yaw = 0f;
            if (root == null || part == null)
            {
                return false;
            }
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds box = default(Bounds);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                {
                    continue;
                }
                MeshFilter filter = r.GetComponent<MeshFilter>();
                // Mesh bounds are used when a mesh exists, otherwise the renderer's local bounds.
                // Both are in the renderer's own space.
                Bounds mesh = filter != null && filter.sharedMesh != null
                    ? filter.sharedMesh.bounds
                    : r.localBounds;
                Vector3 mc = mesh.center;
                Vector3 me = mesh.extents;
                if (me.sqrMagnitude < 0.0000001f)
                {
                    continue;
                }
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 world = r.transform.TransformPoint(
                                mc + new Vector3(sx * me.x, sy * me.y, sz * me.z));
                            // Corners are taken into the part's frame, so the box is measured
                            // along the part's own axes rather than the world's.
                            Vector3 p = part.InverseTransformPoint(world);
                            if (!any)
                            {
                                box = new Bounds(p, Vector3.zero);
                                any = true;
                            }
                            else
                            {
                                box.Encapsulate(p);
                            }
                        }
                    }
                }
            }
            // A slab thinner than 0.05 in X or Z of its own frame, or one with no renderer, is
            // rejected.
            if (!any || box.size.x < 0.05f || box.size.z < 0.05f)
            {
                return false;
            }
            Vector3 partScale = part.lossyScale;
            Vector3 rootScale = root.lossyScale;
            // Converts the part-space size into root units using the part's and the root's world
            // scales, with a floor of 0.001 to avoid dividing by zero.
            size = new Vector3(
                box.size.x * Mathf.Abs(partScale.x) / Mathf.Max(0.001f, Mathf.Abs(rootScale.x)),
                box.size.y * Mathf.Abs(partScale.y) / Mathf.Max(0.001f, Mathf.Abs(rootScale.y)),
                box.size.z * Mathf.Abs(partScale.z) / Mathf.Max(0.001f, Mathf.Abs(rootScale.z)));
            centre = root.InverseTransformPoint(part.TransformPoint(box.center));
            // Yaw of the part relative to the root, in degrees from 0 to 360.
            yaw = (Quaternion.Inverse(root.rotation) * part.rotation).eulerAngles.y;
            return true;
        }

        /// <summary>
        /// A named descendant anywhere in the model, whether or not it is
        /// switched on.
        /// </summary>
        private static Transform FindNamed(Transform model, string name)
        {
            if (model == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Returns the first exact match in depth-first order, inactive objects included.
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// True when the node or one of its parents has the given name.
        /// </summary>
        private static bool UnderName(Transform node, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Walks up from the node itself, so a node named exactly after the skip name is also
            // excluded.
            while (node != null)
            {
                if (node.name == name)
                {
                    return true;
                }
                node = node.parent;
            }
            return false;
        }

        /// <summary>
        /// Switches one named part off, wherever it sits in the model.
        /// </summary>
        private static void HideNamed(Transform model, string name)
        {
            Transform found = FindNamed(model, name);
            if (found == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning(
                    "Sky-Tram: could not hide '" + (name ?? "?")
                    + "' on the base power model.");
                return;
            }
            // Deactivating the object hides its whole subtree. TryOrientedSlab has already read
            // these renderers.
            found.gameObject.SetActive(false);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: hid " + name + " so the elevator can move through that spot.");
        }

        // Puts the measured quay pads back and clears the berth yaws.
        internal static void CopyMeasuredPads()
        {
            for (int i = 0; i < Dock4Berths; i++)
            {
                // Restores every berth to the model-measured pad and clears any berth yaw.
                Dock4Pads[i] = s_measuredPads[i];
                Dock4Yaws[i] = 0f;
            }
        }

        /// <summary>
        /// Indexed by the quadrant numbering MeasurePower uses, and written by it. Empty quadrants
        /// hold guessed values.
        /// </summary>
        public static readonly Vector3[] PowerPads = new Vector3[Dock4Berths];
        public static readonly float[] PowerYaws = new float[Dock4Berths];
        /// <summary>Half the width of the elevator shaft, set when base_power.glb loads.</summary>
        public static float PowerLiftHalf = 1.5f;

        /// <summary>
        /// Quay berths, written by MeasureFourPads and restored by CopyMeasuredPads. The arrays are
        /// readonly references, but their entries can be changed.
        /// </summary>
        public static readonly Vector3[] Dock4Pads = new Vector3[Dock4Berths];
        public static readonly float[] Dock4Yaws = new float[Dock4Berths];

        // The quay pads as measured from the model.
        private static readonly Vector3[] s_measuredPads = new Vector3[Dock4Berths];

        #endregion

        #region assets

        /// <summary>
        /// Icons cached by the requested file name. A missing file cached under that name holds the
        /// shared icon's sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// A piece's icon from its own image file in the plugin folder, or the
        /// shared skytram_icon.png when that file is missing.
        /// </summary>
        private static Sprite LoadIcon(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // A null or empty name means the shared icon.
                fileName = "skytram_icon.png";
            }
            Sprite cached;
            // Cached sprites that Unity has since destroyed compare equal to null and are loaded
            // again.
            if (s_icons.TryGetValue(fileName, out cached) && cached != null)
            {
                return cached;
            }
            string path = DvergrSkyTramPlugin.PluginFile(fileName);
            if (string.IsNullOrEmpty(path))
            {
                path = DvergrSkyTramPlugin.PluginFile("skytram_icon.png");
            }
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2 by 2 texture is only a placeholder. LoadImage resizes it to the image's
                // real size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data))
                {
                    return null;
                }
                texture.name = fileName;
                // The sprite covers the whole texture with its pivot at the centre.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
                s_icons[fileName] = sprite;
                return sprite;
            }
            catch (Exception e)
            {
                DvergrSkyTramPlugin.Debug("icon load failed for " + fileName + ": " + e.Message);
                return null;
            }
        }

        #endregion

        #region menus and the world registry

        private static void RefreshCategories()
        {
            if (s_refreshCategories == null)
            {
                // The method is looked up by name as either public or non-public, because it is
                // not part of the public API.
                s_refreshCategories = typeof(PieceManager).GetMethod(
                    "RefreshCategories",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_refreshCategories == null)
            {
                return;
            }
            try
            {
                // Failures are logged only to the debug channel and never stop registration.
                s_refreshCategories.Invoke(PieceManager.Instance, null);
            }
            catch (Exception e)
            {
                DvergrSkyTramPlugin.Debug("RefreshCategories failed: " + e.Message);
            }
        }

        /// <summary>
        /// Adds one registered piece to every player's known pieces and
        /// refreshes their available pieces, so it shows in the build menu.
        /// </summary>
        internal static void EnsureKnown(GameObject prefab)
        {
            if (s_addKnownPiece == null)
            {
                s_addKnownPiece = typeof(Player).GetMethod(
                    "AddKnownPiece",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_updateAvailable == null)
            {
                s_updateAvailable = typeof(Player).GetMethod(
                    "UpdateAvailablePiecesList",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // Without AddKnownPiece nothing can be taught. The available-pieces refresh is
            // optional.
            if (s_addKnownPiece == null)
            {
                return;
            }
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }
            try
            {
                // One try wraps the whole loop, so an exception for one player skips the rest for
                // this call. A later call teaches them again.
                foreach (Player player in Player.GetAllPlayers())
                {
                    s_addKnownPiece.Invoke(player, new object[] { piece });
                    if (s_updateAvailable != null)
                    {
                        s_updateAvailable.Invoke(player, null);
                    }
                }
            }
            catch (Exception e)
            {
                DvergrSkyTramPlugin.Debug("AddKnownPiece failed: " + e.Message);
            }
        }

        /// <summary>
        /// Puts each prefab into the world registry as soon as the scene has
        /// prefabs, and brings saved airships back once their prefab is there.
        /// </summary>
        private static void EnsureInZNetScene()
        {
            // Fast path once every prefab, and the plant line, resolves through the scene.
            if (s_depotInScene && s_pylonInScene && s_relayInScene
                && s_tramInScene && s_bigInScene && s_baseInScene && s_dock4InScene && s_powerInScene && TramPlant.Published)
            {
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            // Registering to an empty scene would not stick, so this waits until the scene has its
            // prefab list.
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
            {
                return;
            }

            if (!s_depotInScene)
            {
                s_depotInScene = PublishToScene(DepotPrefab);
            }
            if (!s_pylonInScene)
            {
                s_pylonInScene = PublishToScene(PylonPrefab);
            }
            if (!s_relayInScene)
            {
                s_relayInScene = PublishToScene(RelayPrefab);
            }
            if (!s_tramInScene)
            {
                s_tramInScene = PublishToScene(TramPrefab);
                if (s_tramInScene)
                {
                    // Saved airships can be recreated only after their prefab resolves, and this
                    // runs once per prefab, when it first publishes.
                    SpawnSavedShips(TramPrefab);
                }
            }
            if (!s_bigInScene)
            {
                s_bigInScene = PublishToScene(BigPrefab);
                if (s_bigInScene)
                {
                    SpawnSavedShips(BigPrefab);
                }
            }
            if (!s_baseInScene)
            {
                s_baseInScene = PublishToScene(BasePrefab);
                if (s_baseInScene)
                {
                    SpawnSavedShips(BasePrefab);
                }
            }
            if (!s_dock4InScene)
            {
                s_dock4InScene = PublishToScene(Dock4Prefab);
            }
            if (!s_powerInScene)
            {
                s_powerInScene = PublishToScene(PowerPrefab);
            }
            TramPlant.Publish();
        }

        /// <summary>
        /// Registers one tram prefab with ZNetScene and reports whether it
        /// resolves there, so the main tick may retry.
        /// </summary>
        internal static bool PublishToScene(string prefabName)
        {
            if (Jotunn.Managers.PrefabManager.Instance == null)
            {
                return false;
            }
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                return false;
            }
            ZNetScene scene = ZNetScene.instance;
            // Already known to the scene, so the prefab is not registered a second time.
            if (scene != null && scene.GetPrefab(prefabName) != null)
            {
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: " + prefabName + " resolves through ZNetScene.");
                return true;
            }
            try
            {
                Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(prefab);
            }
            catch (Exception e)
            {
                DvergrSkyTramPlugin.Log.LogError(
                    "Sky-Tram: registering " + prefabName + " with ZNetScene failed: " + e.Message);
                return false;
            }
            // Success is checked by resolving the name again rather than by trusting that no
            // exception was thrown.
            bool ok = scene != null && scene.GetPrefab(prefabName) != null;
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + prefabName
                + (ok ? " registered with ZNetScene."
                    : " still does not resolve through ZNetScene, so a placed one will not reload."));
            return ok;
        }

        /// <summary>
        /// Spawns the saved airships of one prefab that have no instance yet,
        /// except those parked at a station.
        /// </summary>
        private static void SpawnSavedShips(string prefabName)
        {
            ZNetScene scene = ZNetScene.instance;
            ZDOMan zdoMan = ZDOMan.instance;
            if (scene == null || zdoMan == null)
            {
                return;
            }
            List<ZDO> saved = new List<ZDO>();
            int cursor = 0;
            // The iterative search goes through the ZDOs a slice at a time, until it reports the
            // last slice, which brings the ships outside the sectors.
            while (!zdoMan.GetAllZDOsWithPrefabIterative(prefabName, saved, ref cursor))
            {
            }
            int brought = 0;
            for (int i = 0; i < saved.Count; i++)
            {
                ZDO zdo = saved[i];
                // Ships stored at a station are left as data. SpawnExisting would refuse them
                // anyway.
                if (zdo == null || zdo.GetInt("tram_state", 0) == TramShip.Stored)
                {
                    continue;
                }
                // A ZDO that already has an instance is skipped, so no ship is duplicated.
                if (scene.FindInstance(zdo.m_uid) != null)
                {
                    continue;
                }
                if (SpawnExisting(zdo) != null)
                {
                    brought++;
                }
            }
            if (brought > 0)
            {
                DvergrSkyTramPlugin.Log.LogInfo(
                    "Sky-Tram: brought " + brought + " saved airship(s) back.");
            }
        }

        /// <summary>
        /// The prefab a saved airship belongs to. An unknown prefab is judged
        /// by its hull size.
        /// </summary>
        internal static string PrefabName(ZDO zdo)
        {
            if (zdo == null)
            {
                return TramPrefab;
            }
            // Known hashes map directly. Any other prefab is judged by its hull, small for the
            // zeppelin and otherwise the large airship.
            int hash = zdo.GetPrefab();
            if (hash == StringExtensionMethods.GetStableHashCode(BasePrefab))
            {
                return BasePrefab;
            }
            if (hash == StringExtensionMethods.GetStableHashCode(BigPrefab))
            {
                return BigPrefab;
            }
            if (hash == StringExtensionMethods.GetStableHashCode(TramPrefab))
            {
                return TramPrefab;
            }
            return TramShip.IsSmallHull(zdo) ? TramPrefab : BigPrefab;
        }

        internal static GameObject SpawnExisting(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || zdo == null)
            {
                return null;
            }
            // A ship parked at a station is not spawned back.
            if (zdo.GetInt("tram_state", 0) == TramShip.Stored)
            {
                return null;
            }
            GameObject existing = scene.FindInstance(zdo.m_uid);
            // A ship already in the scene is returned as it is instead of being duplicated.
            if (existing != null)
            {
                return existing;
            }
            string name = PrefabName(zdo);
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null)
            {
                return null;
            }
            // The ZDO is kept persistent, and the init-ZDO fields make the new ZNetView adopt this
            // saved ZDO rather than create one in Awake.
            zdo.Persistent = true;
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            try
            {
                return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                // The init fields are cleared even if Instantiate throws, so no later
                // instantiation adopts this ZDO by mistake.
                ZNetView.m_useInitZDO = false;
                ZNetView.m_initZDO = null;
            }
        }

        #endregion

        #region prefab helpers

        // Adds the TramNode and replaces the cloned container with a fresh one
        // carrying the same settings, or drops it when no store is kept.
        private static void FinishNode(GameObject obj, bool keepStore)
        {
            // Every station and tower carries a TramNode, added once.
            if (obj.GetComponent<TramNode>() == null)
            {
                obj.AddComponent<TramNode>();
            }

            Container source = obj.GetComponent<Container>();
            // Defaults are used when the clone has no container, or has an unnamed or zero-sized
            // one.
            string name = "Tram Depot Store";
            int width = 4;
            int height = 2;
            bool guard = true;
            if (source != null)
            {
                if (!string.IsNullOrEmpty(source.m_name))
                {
                    name = source.m_name;
                }
                if (source.m_width > 0)
                {
                    width = source.m_width;
                }
                if (source.m_height > 0)
                {
                    height = source.m_height;
                }
                guard = source.m_checkGuardStone;
                // The old container is destroyed immediately rather than at frame end, so it never
                // coexists with the new one on the prefab.
                UnityEngine.Object.DestroyImmediate(source);
            }
            if (!keepStore)
            {
                return;
            }
            // The fresh store copies the carried name, size and guard setting, and never destroys
            // itself when empty.
            Container store = obj.AddComponent<Container>();
            store.m_name = name;
            store.m_width = width;
            store.m_height = height;
            store.m_autoDestroyEmpty = false;
            store.m_checkGuardStone = guard;
        }

        internal static void ActivateForPlacement(GameObject obj)
        {
            // Null objects and already active ones are skipped.
            if (obj == null || obj.activeSelf)
            {
                return;
            }
            // The log states that the prefab's holding container is inactive, which keeps the
            // components from waking here.
            obj.SetActive(true);
            DvergrSkyTramPlugin.Log.LogInfo(
                "Sky-Tram: " + obj.name
                + " marked active for placement (activeInHierarchy=" + obj.activeInHierarchy
                + "). The prefab container stays inactive, so this does not awaken it here.");
        }

        private static GameObject FindVanilla(string prefabName)
        {
            // Jotunn's registry first, then the scene. Either one may be the first to have the
            // chest.
            GameObject found = PrefabManager.Instance.GetPrefab(prefabName);
            if (found == null && ZNetScene.instance != null)
            {
                found = ZNetScene.instance.GetPrefab(prefabName);
            }
            return found;
        }

        // Clones the source with it switched off, so the clone's components do
        // not wake up while it is made.
        internal static GameObject CloneFrom(GameObject source, string name)
        {
            try
            {
                // The chest is switched off while cloned, so the clone's components stay asleep.
                // The chest's state is restored right after.
                bool wasActive = source.activeSelf;
                if (wasActive)
                {
                    source.SetActive(false);
                }
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (wasActive)
                {
                    source.SetActive(true);
                }
                // A null clone is logged and returned, and its flag stays false for a later retry.
                if (clone == null)
                {
                    DvergrSkyTramPlugin.Log.LogError(
                        "Sky-Tram: could not clone piece_chest_wood into " + name + ".");
                    return null;
                }
                return clone;
            }
            catch (Exception e)
            {
                DvergrSkyTramPlugin.Log.LogError(
                    "Sky-Tram: cloning " + name + " failed: " + e);
                return null;
            }
        }

        // Removes the chest's look: its LOD groups and meshes go, its renderers
        // and every collider but the root's are switched off.
        internal static void HideVanillaVisuals(GameObject obj)
        {
            // LOD groups are destroyed first, so they cannot re-enable the renderers switched off
            // below.
            foreach (LODGroup group in obj.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            foreach (MeshFilter filter in obj.GetComponentsInChildren<MeshFilter>(true))
            {
                // Clearing the meshes means no chest geometry is drawn even if a renderer comes
                // back on.
                filter.sharedMesh = null;
            }
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true))
            {
                // The root's own collider is kept, because ApplyModelTransform reuses and refits
                // it as the piece's box.
                if (collider.transform == obj.transform)
                {
                    continue;
                }
                collider.enabled = false;
            }
        }

        // A negative Health setting makes the piece immune to all damage;
        // otherwise it gets that much health.
        internal static void ConfigureWear(WearNTear wear)
        {
            // The piece needs no support and does not wear from missing roof or support.
            wear.m_noSupportWear = false;
            wear.m_noRoofWear = false;
            wear.m_supports = false;
            wear.m_staticPosition = false;
            // A missing config entry counts as -1, which means immune.
            float health = DvergrSkyTramPlugin.Health != null ? DvergrSkyTramPlugin.Health.Value : -1f;
            if (health < 0f)
            {
                wear.m_health = 1000000f;
                wear.m_burnable = false;
                // The damage modifiers are copied out, edited and written back as a whole, so
                // every edit takes effect together.
                HitData.DamageModifiers damages = wear.m_damages;
                damages.m_blunt = HitData.DamageModifier.Immune;
                damages.m_slash = HitData.DamageModifier.Immune;
                damages.m_pierce = HitData.DamageModifier.Immune;
                damages.m_chop = HitData.DamageModifier.Immune;
                damages.m_pickaxe = HitData.DamageModifier.Immune;
                damages.m_fire = HitData.DamageModifier.Immune;
                damages.m_frost = HitData.DamageModifier.Immune;
                damages.m_lightning = HitData.DamageModifier.Immune;
                damages.m_poison = HitData.DamageModifier.Immune;
                damages.m_spirit = HitData.DamageModifier.Immune;
                damages.m_nonPlayer = HitData.DamageModifier.Immune;
                wear.m_damages = damages;
                return;
            }
            // Zero or any fraction below 1 is raised to 1 health, so a damageable piece always
            // starts with at least 1 health.
            wear.m_health = Mathf.Max(1f, health);
        }

        #endregion
    }
}
