/*
 * Defines the tram grid's nine power machines: each spec goes through one build path that clones a
 * source piece, swaps in its own model and, for fuel burners, adds a fresh fuel chest. Setup is
 * staged, and each stage keeps one flag per spec and retries only what failed: Build makes the
 * prefabs, Register puts them in the Hammer, Publish hands them to the scene, and Reveal teaches
 * registered pieces to the local player. At run time each enabled instance sits in All and reads
 * its wire flag, bus id and output from its own ZDO to show hover text and spin its rotor. Every
 * machine also grows a mast whose tip is the point wires attach to.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrSkyTram
{
    //
    // The things that make power. Burners that take fuel, machines that need none and a
    // capacitor bank that only stores. A plant only ever deposits into the bus it is wired to.
    //
    // Every plant comes out of the Hammer under "DFG".
    //
    public class TramPlant : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Kind codes. Each equals the index of its spec in s_specs, and Cost relies on that when
        /// it compares a spec index against these codes.
        /// </summary>
        public const int Hearth = 0;
        public const int Furnace = 1;
        public const int Spindle = 2;
        public const int Dynamo = 3;
        public const int Turbine = 4;
        public const int Cell = 5;
        public const int Coal = 6;
        public const int Tar = 7;
        public const int Geothermal = 8;

        /// <summary>
        /// KindFromName matches an instance's object name against these as prefixes, so a name with
        /// a suffix such as "(Clone)" still resolves. None of them is a prefix of another.
        /// </summary>
        public const string HearthPrefab = "ELVOTIA_SkyTramHearth";
        public const string FurnacePrefab = "ELVOTIA_SkyTramFurnace";
        public const string SpindlePrefab = "ELVOTIA_SkyTramSpindle";
        public const string DynamoPrefab = "ELVOTIA_SkyTramDynamo";
        public const string TurbinePrefab = "ELVOTIA_SkyTramTurbine";
        public const string CellPrefab = "ELVOTIA_SkyTramCell";
        public const string CoalPrefab = "ELVOTIA_SkyTramCoal";
        public const string TarPrefab = "ELVOTIA_SkyTramTar";
        public const string GeothermalPrefab = "ELVOTIA_SkyTramVent";

        /// <summary>
        /// One machine's setup. Fuel adds a fuel chest, Water lets the piece be placed in water,
        /// and KeyPrefix forms the config keys, such as "HearthScale" and "HearthYaw".
        /// </summary>
        private struct Spec
        {
            public string Prefab;
            public string File;
            public string KeyPrefix;
            public string Display;
            public string Description;
            public string Icon;
            public int Kind;
            public bool Fuel;
            public bool Water;
        }

        /// <summary>
        /// Several specs share a model file and icon, for example Coal with the furnace and Tar
        /// with the dynamo. The prefab name, not the file, is what tells the machines apart.
        /// </summary>
        private static readonly Spec[] s_specs = new Spec[]
        {
            new Spec { Prefab = HearthPrefab,   File = "part_hearth.glb",   KeyPrefix = "Hearth",   Kind = Hearth,   Fuel = true,
                Icon = "icon_hearth.png", Display = "Hearth Boiler",
                Description = "Burns wood or coal into the tram grid. Binds to the nearest depot, quay or pylon." },
            new Spec { Prefab = FurnacePrefab,  File = "part_furnace.glb",  KeyPrefix = "Furnace",  Kind = Furnace,  Fuel = true,
                Icon = "icon_furnace.png", Display = "Core Furnace",
                Description = "Burns Surtling cores into the tram grid, faster than the hearth." },
            new Spec { Prefab = SpindlePrefab,  File = "part_spindle.glb",  KeyPrefix = "Spindle",  Kind = Spindle,
                Icon = "icon_spindle.png", Display = "Wind Spindle",
                Description = "A trickle of power with no fuel. The rotor turns while it is generating." },
            new Spec { Prefab = DynamoPrefab,   File = "part_dynamo.glb",   KeyPrefix = "Dynamo",   Kind = Dynamo,
                Icon = "icon_dynamo.png", Display = "Eitr Dynamo",
                Description = "Steady power with no fuel. Place it beside the node it should feed." },
            new Spec { Prefab = TurbinePrefab,  File = "water_turbine.glb", KeyPrefix = "Turbine",  Kind = Turbine, Water = true,
                Icon = "icon_turbine.png", Display = "Water Turbine",
                Description = "Power from the sea. It runs only while its base is underwater, and it can stand off the end of a quay." },
            new Spec { Prefab = CellPrefab,     File = "part_cell.glb",     KeyPrefix = "Cell",     Kind = Cell,
                Icon = "icon_cell.png", Display = "Capacitor Bank",
                Description = "Adds storage to the nearest node's bus. It does not generate." },
            new Spec { Prefab = CoalPrefab,     File = "part_furnace.glb",  KeyPrefix = "Coal",     Kind = Coal,     Fuel = true,
                Icon = "icon_furnace.png", Display = "Coal Generator",
                Description = "Burns coal into the grid, faster than the hearth and hungrier. One coal is two charge. It does not take wood." },
            new Spec { Prefab = TarPrefab,      File = "part_dynamo.glb",   KeyPrefix = "Tar",      Kind = Tar,      Fuel = true,
                Icon = "icon_dynamo.png", Display = "Tar Generator",
                Description = "Burns tar. The strongest fuel on the grid. One tar is eight charge." },
            new Spec { Prefab = GeothermalPrefab, File = "part_hearth.glb", KeyPrefix = "Vent",     Kind = Geothermal,
                Icon = "icon_hearth.png", Display = "Geothermal Generator",
                Description = "Stands on a swamp geyser and runs with no fuel. One generator to a vent. It can stand further from its node than the other machines." },
        };

        /// <summary>
        /// Parallel flags with one slot per spec. A slot that is set stays set, except s_known,
        /// which Reveal clears for a new character.
        /// </summary>
        private static readonly bool[] s_built = new bool[s_specs.Length];
        private static readonly bool[] s_registered = new bool[s_specs.Length];
        private static readonly bool[] s_known = new bool[s_specs.Length];
        private static readonly bool[] s_published = new bool[s_specs.Length];
        /// <summary>
        /// Every enabled instance, ghost copies on the build cursor included, because OnEnable adds
        /// without checking placement.
        /// </summary>
        internal static readonly List<TramPlant> All = new List<TramPlant>();

        private ZNetView m_nview;
        private Transform m_rotor;
        /// <summary>
        /// Stays -1 until Awake finds a matching prefab name. Label shows "Power" for it and
        /// TakesFuel is false.
        /// </summary>
        private int m_kind = -1;
        private Transform m_mast;
        private Transform m_tip;
        /// <summary>
        /// The TramMast.Revision the mast was last posed for. Update re-poses when the two differ.
        /// </summary>
        private int m_poseRev = -1;
        /// <summary>
        /// Top-centre of the machine's visible bounds in its own local frame, measured once when
        /// the mast is added.
        /// </summary>
        private Vector3 m_roofLocal;
        private static bool s_revealed;
        private static Player s_revealedTo;
        private static bool s_mastWarned;

        internal int Kind => m_kind;

        internal static bool Built
        {
            // True only when every slot is set, so one failed spec keeps the whole stage pending.
            get { for (int i = 0; i < s_built.Length; i++) if (!s_built[i]) return false; return true; }
        }

        internal static bool Registered
        {
            get { for (int i = 0; i < s_registered.Length; i++) if (!s_registered[i]) return false; return true; }
        }

        internal static bool Published
        {
            get { for (int i = 0; i < s_published.Length; i++) if (!s_published[i]) return false; return true; }
        }

        //
        // Builds every plant prefab that is not built yet, each one cloned from the given source.
        //
        internal static bool Build(GameObject source)
        {
            // A null source leaves every flag untouched, so a later call can still build.
            if (source == null)
            {
                return false;
            }
            for (int i = 0; i < s_specs.Length; i++)
            {
                if (!s_built[i])
                {
                    // A failed build leaves the slot false, and the next call tries that spec
                    // again.
                    s_built[i] = BuildOne(source, s_specs[i]);
                }
            }
            return Built;
        }

        //
        // Registers every plant that is not registered yet, and keeps trying until all are.
        //
        internal static void Register()
        {
            if (Registered)
            {
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            // Returns quietly until the scene has prefabs and ObjectDB exists, leaving every slot
            // for a later call.
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0 || ObjectDB.instance == null)
            {
                return;
            }
            if (PrefabManager.Instance == null)
            {
                return;
            }
            Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory("DFG");
            for (int i = 0; i < s_specs.Length; i++)
            {
                if (s_registered[i])
                {
                    continue;
                }
                GameObject prefab = PrefabManager.Instance.GetPrefab(s_specs[i].Prefab);
                if (prefab == null)
                {
                    // An unfound or refused prefab keeps its slot false for the next call.
                    continue;
                }
                ConfigEntry<string> cost = Cost(i);
                if (!TramPiece.RegisterHammerPiece(prefab, s_specs[i].Display, s_specs[i].Description, cost, category, s_specs[i].Icon))
                {
                    continue;
                }
                // The Hammer registration is given the prefab, so the water flag is set on that
                // same object.
                if (s_specs[i].Water)
                {
                    //
                    // A piece is refused underwater unless this says otherwise. The turbine
                    // would be no use on the shore.
                    //
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.m_noInWater = false;
                    }
                }
                s_registered[i] = true;
            }
            if (Registered)
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: the power pieces are in the Hammer under DFG.");
            }
        }

        /// <summary>
        /// Returns true once every spec has been made known to the current local player. It returns
        /// false while any spec is unregistered, its prefab cannot be found, or there is no player.
        /// </summary>
        internal static bool Reveal()
        {
            // A character entering after a logout is taught the pieces afresh.
            if (Player.m_localPlayer != null && Player.m_localPlayer != s_revealedTo)
            {
                s_revealedTo = Player.m_localPlayer;
                s_revealed = false;
                System.Array.Clear(s_known, 0, s_known.Length);
            }
            if (s_revealed)
            {
                return true;
            }
            if (Player.m_localPlayer == null || PrefabManager.Instance == null)
            {
                return false;
            }
            // A spec that cannot be revealed yet is skipped, not retried here. The others are
            // still taught so they need no second pass.
            bool all = true;
            for (int i = 0; i < s_specs.Length; i++)
            {
                if (s_known[i])
                {
                    continue;
                }
                if (!s_registered[i])
                {
                    all = false;
                    continue;
                }
                GameObject prefab = PrefabManager.Instance.GetPrefab(s_specs[i].Prefab);
                if (prefab == null)
                {
                    all = false;
                    continue;
                }
                // s_known is set right after, so each prefab is passed to EnsureKnown at most once
                // per character.
                TramPiece.EnsureKnown(prefab);
                s_known[i] = true;
            }
            if (!all)
            {
                return false;
            }
            // Once set, later calls for this character return at once and do not check again.
            s_revealed = true;
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: the power pieces are known to the Hammer.");
            return true;
        }

        internal static void Publish()
        {
            if (Published)
            {
                return;
            }
            // Waits for a scene with prefabs. Slots whose publish fails stay false for the next
            // call.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
            {
                return;
            }
            for (int i = 0; i < s_specs.Length; i++)
            {
                if (!s_published[i])
                {
                    s_published[i] = TramPiece.PublishToScene(s_specs[i].Prefab);
                }
            }
        }

        /// <summary>
        /// Maps a spec index to its cost setting. Index 5 (Cell) matches none of the tests and
        /// falls to CellCost, and so does any other unlisted index.
        /// </summary>
        private static ConfigEntry<string> Cost(int index)
        {
            if (index == Hearth) return DvergrSkyTramPlugin.HearthCost;
            if (index == Furnace) return DvergrSkyTramPlugin.FurnaceCost;
            if (index == Spindle) return DvergrSkyTramPlugin.SpindleCost;
            if (index == Dynamo) return DvergrSkyTramPlugin.DynamoCost;
            if (index == Turbine) return DvergrSkyTramPlugin.TurbineCost;
            if (index == Coal) return DvergrSkyTramPlugin.CoalCost;
            if (index == Tar) return DvergrSkyTramPlugin.TarCost;
            if (index == Geothermal) return DvergrSkyTramPlugin.VentCost;
            return DvergrSkyTramPlugin.CellCost;
        }

        private static bool BuildOne(GameObject source, Spec spec)
        {
            // If the clone fails, nothing else is done and the slot stays unbuilt.
            GameObject prefab = TramPiece.CloneFrom(source, spec.Prefab);
            if (prefab == null)
            {
                return false;
            }

            //
            // Make sure the machine has a WearNTear, then configure it.
            //
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = prefab.AddComponent<WearNTear>();
            }
            TramPiece.ConfigureWear(wear);

            //
            // Remove the source's visible parts before the model is added.
            //
            TramPiece.HideVanillaVisuals(prefab);

            Container old = prefab.GetComponent<Container>();
            if (old != null)
            {
                // DestroyImmediate removes it at once rather than at frame end, so the fuel
                // Container added below does not sit beside the source's own.
                Object.DestroyImmediate(old);
            }

            // Guards against a source that already carries TramPlant, which would otherwise get a
            // second copy.
            if (prefab.GetComponent<TramPlant>() == null)
            {
                prefab.AddComponent<TramPlant>();
            }

            //
            // The source's Container was destroyed above. The machines that take fuel get a
            // fresh one here.
            //
            if (spec.Fuel)
            {
                // Six slots of fuel. m_autoDestroyEmpty false keeps an empty burner standing, and
                // m_checkGuardStone makes opening it honour ward access.
                Container chest = prefab.AddComponent<Container>();
                chest.m_name = spec.Display;
                chest.m_width = 3;
                chest.m_height = 2;
                chest.m_autoDestroyEmpty = false;
                chest.m_checkGuardStone = true;
            }
            if (spec.Water)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_noInWater = false;
                }
            }

            //
            // The scale, yaw and height live in the config. SetParent with worldPositionStays
            // disabled centres the model on the root.
            //
            GameObject model = TramPiece.LoadModel(spec.File, spec.KeyPrefix + "Scale", spec.KeyPrefix + "Yaw", spec.KeyPrefix + "OffsetY");
            // If the model is missing, the prefab is still counted as built but has no machine
            // model of its own.
            if (model != null)
            {
                model.transform.SetParent(prefab.transform, false);
                TramPiece.ApplyModelTransform(prefab, model.transform, spec.KeyPrefix + "Scale", spec.KeyPrefix + "Yaw", spec.KeyPrefix + "OffsetY");
            }

            //
            // Re-activated after its model is in place.
            //
            TramPiece.ActivateForPlacement(prefab);

            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + spec.Display + " prefab built.");
            return true;
        }

        /// <summary>
        /// Kind comes from the object name because instances are spawned from the named prefab. The
        /// m_kind &lt; 0 test keeps any kind already set.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_kind < 0)
            {
                m_kind = KindFromName(gameObject.name);
            }
        }

        private void OnEnable()
        {
            // The check keeps the list free of duplicates when an object is disabled and enabled
            // again.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        // Turns the rotor of the spindle and the turbine while they generate, and keeps the antenna posed.
        private void Update()
        {
            // Runs before the Live check, so the cursor copy gets a mast too. While m_tip is null,
            // this retries every frame.
            if (m_tip == null)
            {
                EnsureAntenna();
            }
            else if (m_poseRev != TramMast.Revision)
            {
                PoseAntenna();
            }

            // Only placed instances spin. Ghosts and the prefab itself stop here.
            if (!Live())
            {
                return;
            }
            if (m_rotor == null)
            {
                m_rotor = FindRotor();
            }
            if (m_rotor == null)
            {
                return;
            }

            // Only the spindle and the turbine turn. The dynamo's model is shared by the tar
            // generator, so a rotor found there is left still.
            if (m_kind != Spindle && m_kind != Turbine)
            {
                return;
            }
            // Output at or below 0.05 counts as idle, so a nearly dead machine does not creep.
            if (BoundRate() <= 0.05f)
            {
                return;
            }
            // The turbine spins about its local up axis and the spindle about its local forward
            // axis, at 40 degrees a second. At 60 frames a second that is about 0.67 degrees a
            // frame.
            Vector3 axis = m_kind == Turbine ? Vector3.up : Vector3.forward;
            m_rotor.Rotate(axis, 40f * Time.deltaTime, Space.Self);
        }

        public string GetHoverName()
        {
            return Label(m_kind);
        }

        public string GetHoverText()
        {
            string text = Label(m_kind);
            // The bus is looked up only when the wire flag is set. A set flag whose bus id is
            // empty, or whose bus is not found, shows the "needs a wire" line.
            ZDO bus = Wired() ? Bus() : null;
            if (bus != null)
            {
                text += "\n<color=#8dff6a>" + TramPower.Hover(bus) + "</color>";
            }
            else
            {
                text += "\n<color=#aaaaaa>Needs a wire. Open a tower, relay, depot or quay and connect it.</color>";
            }
            if (TakesFuel())
            {
                text += "\n[<color=yellow><b>E</b></color>] Fuel";
            }
            if (m_kind == Geothermal)
            {
                string why;
                // Stays ZDOID.None when there is no valid network view or its ZDO cannot be read.
                // The try block keeps a failed read from breaking the hover text.
                ZDOID here = ZDOID.None;
                if (m_nview != null && m_nview.IsValid())
                {
                    ZDO z = null;
                    try { z = m_nview.GetZDO(); } catch { z = null; }
                    if (z != null)
                    {
                        here = z.m_uid;
                    }
                }
                // Only a refusal is shown, in orange, with the reason TramVent gives.
                if (!TramVent.Allows(transform.position, here, false, out why))
                {
                    text += "\n<color=#ffb060>" + why + "</color>";
                }
            }
            text += "\n<color=#aaaaaa>Alt+arrows slide the antenna. Alt+PgUp and PgDn raise it.</color>";
            return text;
        }

        public float GetHoverOffset()
        {
            return 1.8f;
        }

        /// <summary>
        /// A held key does nothing. For fuel machines, a press opens the fuel chest for a player
        /// user.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }
            if (!TakesFuel())
            {
                return false;
            }
            Player player = user as Player;
            Container chest = GetComponent<Container>();
            if (player == null || chest == null)
            {
                return false;
            }
            // The chest is opened with hold false, whatever the caller passed.
            return chest.Interact(player, false, alt);
        }

        /// <summary>
        /// Items cannot be used on the plant directly. Fuel only goes in through the chest.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private bool TakesFuel()
        {
            return m_kind == Hearth || m_kind == Furnace || m_kind == Coal || m_kind == Tar;
        }

        // Whether this plant is an instance in the world or a copy sitting on the build cursor.
        internal bool IsPlaced()
        {
            // True only for a networked instance that is neither a ghost nor the registered prefab
            // itself.
            return Live();
        }

        private bool Live()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNetScene.instance == null)
            {
                return false;
            }
            // NameToLayer gives -1 when no such layer exists, and then the ghost test is skipped.
            int ghost = LayerMask.NameToLayer("ghost");
            if (ghost >= 0 && gameObject.layer == ghost)
            {
                return false;
            }
            string name = TramNode.PrefabNameOf(m_nview);
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // The prefab that a name resolves to is itself not a placed instance, so an object
            // that is its own prefab fails.
            return prefab != null && prefab != gameObject;
        }

        /// <summary>
        /// Returns the first child named "tripo_part_1", inactive children included, or null if
        /// there is none. Update keeps retrying while it is null.
        /// </summary>
        private Transform FindRotor()
        {
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == "tripo_part_1")
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The machine's current output as stored under "tram_out" in its ZDO. It is 0 when there
        /// is no valid view or ZDO.
        /// </summary>
        private float BoundRate()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return 0f;
            }
            ZDO z = m_nview.GetZDO();
            if (z == null)
            {
                return 0f;
            }
            return z.GetFloat("tram_out", 0f);
        }

        /// <summary>
        /// Where a wire meets this plant. A loaded instance with a mast uses its tip. Otherwise it
        /// falls back to 2.4 units above the ZDO's position.
        /// </summary>
        public static Vector3 WirePoint(ZDO plant)
        {
            if (plant == null)
            {
                return Vector3.zero;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                GameObject live = scene.FindInstance(plant.m_uid);
                TramPlant mine = live != null ? live.GetComponent<TramPlant>() : null;
                if (mine != null && mine.m_tip != null)
                {
                    return mine.m_tip.position;
                }
            }
            // Example: a plant stored at (10, 30, 5) with no loaded mast gives (10, 32.4, 5).
            return plant.GetPosition() + Vector3.up * 2.4f;
        }

        //
        // The antenna is a mast model set on the top of the machine, with a tip where wires
        // attach. It is positioned by the Alt+arrow and Alt+PgUp/PgDn editor.
        //
        private bool EnsureAntenna()
        {
            // Measures the machine's visible size from every renderer except the mast's own, so
            // adding a mast never feeds back into the roof height.
            Renderer[] looks = GetComponentsInChildren<Renderer>(true);
            Bounds roof = new Bounds(transform.position, Vector3.zero);
            bool any = false;
            for (int i = 0; i < looks.Length; i++)
            {
                Renderer look = looks[i];
                if (look == null || UnderAntenna(look.transform))
                {
                    continue;
                }
                // Starts from the first renderer's bounds instead of the zero-size box at the
                // pivot. Otherwise the pivot point would always be counted in the roof.
                if (!any)
                {
                    roof = look.bounds;
                    any = true;
                }
                else
                {
                    roof.Encapsulate(look.bounds);
                }
            }
            // With no renderers there is no roof to stand on. m_tip stays null, so Update tries
            // again next frame.
            if (!any)
            {
                return false;
            }

            GameObject mast = TramPiece.LoadModel("part_mast.glb", "MastScale", "MastYaw", "MastOffsetY");
            // The warning is logged once per session. m_tip stays null, so the load is tried again
            // on later frames.
            if (mast == null)
            {
                if (!s_mastWarned)
                {
                    s_mastWarned = true;
                    DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: part_mast.glb is missing, so machines have no mast.");
                }
                return false;
            }
            mast.name = "tram_antenna";
            // The name is what UnderAntenna looks for, and it keeps the mast out of later roof
            // measurements.
            mast.transform.SetParent(transform, false);
            m_mast = mast.transform;

            //
            // Where the top of the machine is, in this prefab's own frame so the setting is the
            // same whatever the machine is standing at when it is placed.
            //
            Vector3 top = new Vector3(roof.center.x, roof.max.y, roof.center.z);
            // Stored locally, so PoseAntenna can re-pose the mast without measuring again.
            m_roofLocal = transform.InverseTransformPoint(top);

            // The mast takes the machine's layer, so on the build cursor it is a ghost like its
            // host.
            Transform[] all = mast.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    all[i].gameObject.layer = gameObject.layer;
                }
            }

            GameObject tip = new GameObject("tip");
            tip.layer = gameObject.layer;
            tip.transform.SetParent(mast.transform, false);
            // One unit up the mast in its own frame, so the tip scales with the mast. At a mast
            // size of 2, it sits 2 world units above the mast origin, before any model offset.
            tip.transform.localPosition = new Vector3(0f, 1f, 0f);
            m_tip = tip.transform;

            PoseAntenna();
            return true;
        }

        /// <summary>
        /// Places the mast from the shared per-kind settings. It does nothing until EnsureAntenna
        /// has created the mast.
        /// </summary>
        private void PoseAntenna()
        {
            if (m_mast == null)
            {
                return;
            }
            TramMast.Place place = TramMast.Of(m_kind);
            // The size is kept between 0.4 and 4. A setting of 5 gives 4, and 0.1 gives 0.4.
            float size = Mathf.Clamp(TramMast.Scale, 0.4f, 4f);
            // The per-kind offset is added to the roof point, so zero offsets stand the mast on
            // the roof centre.
            m_mast.localPosition = m_roofLocal + new Vector3(place.X, place.Y, place.Z);
            m_mast.localRotation = Quaternion.Euler(0f, place.Yaw, 0f);
            m_mast.localScale = Vector3.one * size;
            // Recording the revision stops Update from re-posing on every frame until the settings
            // change.
            m_poseRev = TramMast.Revision;
        }

        /// <summary>
        /// Walks up the parents, so any renderer nested anywhere inside the mast counts as part of
        /// it.
        /// </summary>
        private static bool UnderAntenna(Transform part)
        {
            while (part != null)
            {
                if (part.name == "tram_antenna")
                {
                    return true;
                }
                part = part.parent;
            }
            return false;
        }

        /// <summary>
        /// Wired means the ZDO's "tram_wire" int is exactly 1. Any other value, or no ZDO, is
        /// unwired.
        /// </summary>
        private bool Wired()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return false;
            }
            ZDO z = m_nview.GetZDO();
            return z != null && z.GetInt("tram_wire", 0) == 1;
        }

        /// <summary>
        /// Resolves the bus id stored under "tram_bus". It returns null when the id is none or the
        /// lookup finds nothing.
        /// </summary>
        private ZDO Bus()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return null;
            }
            ZDO z = m_nview.GetZDO();
            if (z == null || ZDOMan.instance == null)
            {
                return null;
            }
            ZDOID bus = z.GetZDOID("tram_bus");
            if (bus.IsNone())
            {
                return null;
            }
            return ZDOMan.instance.GetZDO(bus);
        }

        /// <summary>
        /// Returns the kind of the first spec whose prefab name starts the given name, in s_specs
        /// order. It returns -1 for an empty or unmatched name.
        /// </summary>
        private static int KindFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            for (int i = 0; i < s_specs.Length; i++)
            {
                if (name.StartsWith(s_specs[i].Prefab))
                {
                    return s_specs[i].Kind;
                }
            }
            return -1;
        }

        /// <summary>
        /// The hover name by kind, kept separate from each spec's Display text. Any unknown kind,
        /// -1 included, reads "Power".
        /// </summary>
        private static string Label(int kind)
        {
            if (kind == Hearth) return "Hearth Boiler";
            if (kind == Furnace) return "Core Furnace";
            if (kind == Spindle) return "Wind Spindle";
            if (kind == Dynamo) return "Eitr Dynamo";
            if (kind == Turbine) return "Water Turbine";
            if (kind == Cell) return "Capacitor Bank";
            if (kind == Coal) return "Coal Generator";
            if (kind == Tar) return "Tar Generator";
            if (kind == Geothermal) return "Geothermal Generator";
            return "Power";
        }
    }
}
