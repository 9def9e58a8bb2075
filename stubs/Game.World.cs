// Stand-in for the game's own assembly: starting a world (stand-in only, StandIn.World). It
// starts the network host, makes the game content the plug-in asks for by name (items, the
// Hammer and its piece table, the chest, throne, turret, geyser, lantern and a few creatures),
// the HUD screens, the camera and a local player, and gives tests a few handles on them.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        /// <summary>The local player's ID; deliberately not the host's peer uid.</summary>
        public const long LocalPlayerID = 5550000000000001L;

        public const string LocalPlayerName = "Stand-in Viking";

        /// <summary>
        /// Height of the flat ground. The stand-in has no terrain; pieces whose bottom is at or
        /// below this height stand on the ground (see WearNTear). Reset by Stop.
        /// </summary>
        public static float GroundHeight;

        /// <summary>Why the last Place returned null, or null when it placed something.</summary>
        public static string LastPlaceProblem { get; private set; }

        // The item prefabs: prefab name, display name, type, stack size, weight.
        private static readonly (string Prefab, string Display, ItemDrop.ItemData.ItemType Type, int Stack, float Weight)[] s_items =
        {
            ("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("FineWood", "Fine wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Coal", "Coal", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Tar", "Tar", ItemDrop.ItemData.ItemType.Material, 50, 1f),
            ("SurtlingCore", "Surtling core", ItemDrop.ItemData.ItemType.Material, 20, 1f),
            ("Iron", "Iron", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            ("Copper", "Copper", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            ("Bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            ("Silver", "Silver", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            ("BlackMetal", "Black metal", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            ("BlackMarble", "Black marble", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Chain", "Chain", ItemDrop.ItemData.ItemType.Material, 50, 1f),
            ("BronzeNails", "Bronze nails", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
            ("TrollHide", "Troll hide", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Guck", "Guck", ItemDrop.ItemData.ItemType.Material, 50, 1f),
            ("FreezeGland", "Freeze gland", ItemDrop.ItemData.ItemType.Material, 50, 0.5f),
            ("Eitr", "Refined eitr", ItemDrop.ItemData.ItemType.Material, 50, 1f),
            ("Flametal", "Flametal", ItemDrop.ItemData.ItemType.Material, 30, 1f),
            // A food, so the plug-in's food filter has a real consumable to match.
            ("Honey", "Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f),
        };

        // The creatures whose skinned renderers the plug-in borrows a shader from.
        private static readonly string[] s_creatures = { "Greydwarf", "Boar", "Deer", "Skeleton", "Wolf" };

        // Words the stand-in's own messages and hover texts use.
        private static readonly (string Key, string Text)[] s_words =
        {
            ("msg_missingrequirement", "Missing requirements"),
            ("msg_newpiece", "New piece"),
            ("msg_spawnpointset", "Spawn point set"),
            ("KEY_Use", "E"),
            ("piece_container_open", "Open"),
            ("piece_container_empty", "Empty"),
            ("piece_use", "Use"),
            ("piece_bed", "Bed"),
            ("piece_bed_unclaimed", "Unclaimed bed"),
            ("piece_bed_claim", "Claim"),
            ("piece_chestwood", "Chest"),
            ("piece_throne", "Throne"),
            ("piece_turret", "Ballista"),
            ("item_hammer", "Hammer"),
        };

        private static GameObject s_prefabRoot;
        private static GameObject s_game;
        private static GameObject s_camera;
        private static GameObject s_player;
        private static Mesh s_cube;

        /// <summary>
        /// Starts the host (StandIn.Net.StartHost), then makes ObjectDB and ZNetScene's content, the
        /// HUD, the camera and the local player at the origin holding a Hammer. A world already
        /// running is stopped first.
        /// </summary>
        public static void Start()
        {
            Stop();
            Net.StartHost();

            foreach ((string key, string text) in s_words)
            {
                Localization.instance.AddWord(key, text);
            }

            s_game = new GameObject("_GameMain");
            s_game.AddComponent<ObjectDB>();
            s_game.AddComponent<MessageHud>();
            s_game.AddComponent<Chat>();
            s_game.AddComponent<InventoryGui>();

            // Prefabs sit under an inactive root, so none of their components wake.
            s_prefabRoot = new GameObject("_StandInPrefabs");
            s_prefabRoot.SetActive(false);
            s_cube = MakeCubeMesh();

            Material itemMat = MakeMaterial("Custom/Item", "StandInItem", new Color(0.6f, 0.5f, 0.3f, 1f));
            foreach (var item in s_items)
            {
                MakeItem(item.Prefab, item.Display, item.Type, item.Stack, item.Weight, itemMat);
            }

            Material pieceMat = MakeMaterial("Custom/Piece", "StandInWood", new Color(0.55f, 0.4f, 0.25f, 1f));
            GameObject chest = MakeChest(pieceMat);
            GameObject throne = MakeThrone(pieceMat);
            GameObject turret = MakeTurret(pieceMat);
            MakeGeyser(MakeMaterial("Custom/Vegetation", "StandInGeyser", new Color(0.3f, 0.3f, 0.3f, 1f)));
            MakeLantern(MakeMaterial("Custom/Piece", "StandInLantern", new Color(1f, 0.8f, 0.4f, 1f)));
            GameObject hammer = MakeHammer(itemMat, chest, throne, turret);

            Material creatureMat = MakeMaterial("Custom/Creature", "StandInCreature", new Color(0.5f, 0.45f, 0.4f, 1f));
            foreach (string creature in s_creatures)
            {
                MakeCreature(creature, creatureMat);
            }

            s_camera = new GameObject("GameCamera");
            s_camera.tag = "MainCamera";
            s_camera.AddComponent<Camera>();
            s_camera.AddComponent<GameCamera>();

            s_player = new GameObject("Player");
            s_player.AddComponent<ZNetView>();
            Player player = s_player.AddComponent<Player>();
            s_player.AddComponent<PlayerController>();
            player.SetPlayerID(LocalPlayerID, LocalPlayerName);
            player.GetInventory().AddItem(hammer, 1);
            // A player who has played a while knows the vanilla Hammer pieces.
            foreach (GameObject known in new[] { chest, throne, turret })
            {
                player.AddKnownPiece(known.GetComponent<Piece>());
            }
            Player.m_localPlayer = player;
        }

        /// <summary>
        /// Destroys the player, every object with a ZDO, the content and the HUD, resets the
        /// stand-in's statics and stops the host.
        /// </summary>
        public static void Stop()
        {
            foreach (Player p in Player.GetAllPlayers().ToArray())
            {
                if (p != null)
                {
                    Object.DestroyImmediate(p.gameObject);
                }
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                List<ZNetView> views = new List<ZNetView>(scene.m_instances.Values);
                foreach (ZNetView view in views)
                {
                    if (view != null)
                    {
                        Object.DestroyImmediate(view.gameObject);
                    }
                }
            }
            foreach (GameObject go in new[] { s_player, s_camera, s_game, s_prefabRoot })
            {
                if (go != null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            if (s_cube != null)
            {
                Object.DestroyImmediate(s_cube);
            }
            s_player = null;
            s_camera = null;
            s_game = null;
            s_prefabRoot = null;
            s_cube = null;
            Player.m_localPlayer = null;
            ZInput.ResetButtons();
            Menu.SetVisible(false);
            global::Console.SetVisible(false);
            TextInput.SetVisible(false);
            Minimap.SetOpen(false);
            GroundHeight = 0f;
            LastPlaceProblem = null;
            Frames.FlushDestroyed();
            Net.Stop();
        }

        // ---- handles for tests --------------------------------------------------

        public static Player LocalPlayer
        {
            get { return Player.m_localPlayer; }
        }

        /// <summary>Puts `amount` of an ObjectDB item (by prefab name) in the local player's inventory.</summary>
        public static bool Give(string itemPrefab, int amount)
        {
            Player player = RequirePlayer();
            return player.GetInventory().AddItem(itemPrefab, amount);
        }

        /// <summary>
        /// Builds a piece the way a player does: picks it from a build tool the local player
        /// carries, aims the ghost at pos/rot and clicks, then runs one frame so the player's own
        /// UpdatePlacementGhost and PlacePiece (and any patches on them) do the work. Returns the
        /// placed object, or null with the reason in LastPlaceProblem.
        /// </summary>
        public static GameObject Place(string prefabName, Vector3 pos, Quaternion rot)
        {
            Player player = RequirePlayer();
            LastPlaceProblem = null;
            GameObject prefab = FindPiecePrefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                LastPlaceProblem = "no build tool's table has a piece named " + prefabName;
                return null;
            }
            if (!player.SetSelectedPiece(piece))
            {
                LastPlaceProblem = "the player cannot pick " + prefabName
                    + " (no tool with it in the inventory, or the piece is not known)";
                return null;
            }
            player.SetPlacementAim(pos, rot);
            player.m_lastPlaced = null;
            int messages = player.m_messages.Count;
            int errors = Frames.Errors.Count;
            player.RequestPlace();
            Frames.Step(1);
            GameObject placed = player.m_lastPlaced;
            player.m_lastPlaced = null;
            if (placed == null)
            {
                if (Frames.Errors.Count > errors)
                {
                    LastPlaceProblem = "failed: " + Frames.Errors[Frames.Errors.Count - 1].Message;
                }
                else if (player.m_messages.Count > messages)
                {
                    LastPlaceProblem = "refused: " + player.m_messages[player.m_messages.Count - 1];
                }
                else
                {
                    LastPlaceProblem = "refused (input not taken, or a patch skipped PlacePiece)";
                }
            }
            return placed;
        }

        /// <summary>Makes a live copy of any ZNetScene prefab (a geyser, a creature, ...) with its own ZDO.</summary>
        public static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                throw new ArgumentException("No ZNetScene prefab named " + prefabName, nameof(prefabName));
            }
            return Object.Instantiate(prefab, pos, rot);
        }

        /// <summary>The prefab name an object was made from: its name without "(Clone)".</summary>
        public static string PrefabNameOf(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }
            string name = go.name;
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
        }

        private static Player RequirePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                throw new InvalidOperationException("Start the world (StandIn.World.Start) first.");
            }
            return player;
        }

        // A piece in any build tool's table, else any ZNetScene prefab with a Piece.
        private static GameObject FindPiecePrefab(string prefabName)
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (GameObject item in db.m_items)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_buildPieces : null;
                    Piece piece = table != null ? table.GetPiece(prefabName) : null;
                    if (piece != null)
                    {
                        return piece.gameObject;
                    }
                }
            }
            ZNetScene scene = ZNetScene.instance;
            return scene != null ? scene.GetPrefab(prefabName) : null;
        }

        // ---- content -----------------------------------------------------------

        private static GameObject NewPrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(s_prefabRoot.transform, false);
            return go;
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene.instance.AddPrefab(prefab);
        }

        private static Material MakeMaterial(string shader, string name, Color color)
        {
            Material m = new Material(Shader.Find(shader));
            m.name = name;
            m.color = color;
            return m;
        }

        private static Mesh MakeCubeMesh()
        {
            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh mesh = temp.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(temp);
            return mesh;
        }

        // A box of the given size whose centre is at `centre`, drawn with a MeshFilter+MeshRenderer.
        private static GameObject AddBox(GameObject parent, string name, Vector3 centre, Vector3 size, Material mat)
        {
            GameObject box = new GameObject(name);
            box.transform.SetParent(parent.transform, false);
            box.transform.localPosition = centre;
            box.transform.localScale = size;
            box.AddComponent<MeshFilter>().sharedMesh = s_cube;
            box.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return box;
        }

        private static BoxCollider AddCollider(GameObject go, Vector3 centre, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = centre;
            box.size = size;
            return box;
        }

        private static GameObject MakeItem(string prefabName, string display, ItemDrop.ItemData.ItemType type,
            int stack, float weight, Material mat)
        {
            GameObject go = NewPrefab(prefabName);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + prefabName.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_weight = weight;
            drop.m_itemData.m_dropPrefab = go;
            AddBox(go, "model", new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f), mat);
            AddCollider(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
            Localization.instance.AddWord(shared.m_name, display);
            ObjectDB.instance.m_items.Add(go);
            Register(go);
            return go;
        }

        private static Piece.Requirement[] Cost(string itemPrefab, int amount)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(itemPrefab);
            return new[] { new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true } };
        }

        private static GameObject MakeChest(Material mat)
        {
            GameObject go = NewPrefab("piece_chest_wood");
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_chestwood";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_resources = Cost("Wood", 10);
            Container container = go.AddComponent<Container>();
            container.m_name = "$piece_chestwood";
            container.m_width = 5;
            container.m_height = 2;
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_health = 200f;
            wear.m_noSupportWear = false;
            wear.m_materialType = WearNTear.MaterialType.Wood;
            AddCollider(go, new Vector3(0f, 0.45f, 0f), new Vector3(1.5f, 0.9f, 0.9f));
            AddBox(go, "New", new Vector3(0f, 0.45f, 0f), new Vector3(1.5f, 0.9f, 0.9f), mat);
            Register(go);
            return go;
        }

        private static GameObject MakeThrone(Material mat)
        {
            GameObject go = NewPrefab("piece_throne01");
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_throne";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_resources = Cost("FineWood", 10);
            Chair chair = go.AddComponent<Chair>();
            chair.m_name = "$piece_throne";
            GameObject attach = new GameObject("attachpoint");
            attach.transform.SetParent(go.transform, false);
            attach.transform.localPosition = new Vector3(0f, 0.55f, 0.05f);
            chair.m_attachPoint = attach.transform;
            chair.m_detachOffset = new Vector3(0f, 0f, 1f);
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_health = 400f;
            wear.m_noSupportWear = false;
            wear.m_materialType = WearNTear.MaterialType.HardWood;
            AddCollider(go, new Vector3(0f, 0.9f, 0f), new Vector3(1.2f, 1.8f, 1f));
            // The intact look, and the worn and broken looks that wear switches to (off until then).
            GameObject intact = new GameObject("New");
            intact.transform.SetParent(go.transform, false);
            AddBox(intact, "seat", new Vector3(0f, 0.45f, 0f), new Vector3(1.2f, 0.9f, 1f), mat);
            AddBox(intact, "back", new Vector3(0f, 1.35f, -0.4f), new Vector3(1.2f, 0.9f, 0.2f), mat);
            AddBox(go, "Worn", new Vector3(0f, 0.45f, 0f), new Vector3(1.1f, 0.8f, 0.9f), mat).SetActive(false);
            AddBox(go, "Broken", new Vector3(0f, 0.3f, 0f), new Vector3(1.0f, 0.6f, 0.8f), mat).SetActive(false);
            Register(go);
            return go;
        }

        private static GameObject MakeTurret(Material mat)
        {
            GameObject go = NewPrefab("piece_turret");
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_turret";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_resources = Cost("Iron", 10);
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_health = 1000f;
            wear.m_noSupportWear = false;
            wear.m_materialType = WearNTear.MaterialType.Iron;
            AddCollider(go, new Vector3(0f, 0.75f, 0f), new Vector3(1.2f, 1.5f, 1.2f));
            AddBox(go, "Base", new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, 0.8f, 1.2f), mat);
            AddBox(go, "Gun", new Vector3(0f, 1.1f, 0.3f), new Vector3(0.3f, 0.3f, 1.6f), mat);
            Register(go);
            return go;
        }

        // The swamp geyser the geothermal generator has to stand on.
        private static void MakeGeyser(Material mat)
        {
            GameObject go = NewPrefab("fire_hole");
            go.AddComponent<ZNetView>();
            AddBox(go, "vent", new Vector3(0f, 0.05f, 0f), new Vector3(1.5f, 0.1f, 1.5f), mat);
            Register(go);
        }

        private static void MakeLantern(Material mat)
        {
            GameObject go = NewPrefab("item_lantern");
            go.AddComponent<ZNetView>();
            GameObject body = AddBox(go, "lantern", new Vector3(0f, 0.2f, 0f), new Vector3(0.2f, 0.3f, 0.2f), mat);
            AddBox(body, "handle", new Vector3(0f, 0.6f, 0f), new Vector3(0.3f, 0.2f, 0.3f), mat);
            Register(go);
        }

        /// <summary>
        /// The Hammer's piece table here holds only the pieces passed in (the chest, throne and
        /// turret from Start), whereas the game's Hammer table lists many more build pieces; any
        /// other piece name falls through FindPiecePrefab to the ZNetScene lookup.
        /// </summary>
        private static GameObject MakeHammer(Material mat, params GameObject[] pieces)
        {
            GameObject tableObject = NewPrefab("_HammerPieceTable");
            PieceTable table = tableObject.AddComponent<PieceTable>();
            table.m_pieces.AddRange(pieces);

            GameObject go = NewPrefab("Hammer");
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_hammer";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_maxStackSize = 1;
            shared.m_weight = 2f;
            shared.m_buildPieces = table;
            drop.m_itemData.m_dropPrefab = go;
            AddBox(go, "model", new Vector3(0f, 0.3f, 0f), new Vector3(0.1f, 0.6f, 0.1f), mat);
            ObjectDB.instance.m_items.Add(go);
            Register(go);
            return go;
        }

        /// <summary>
        /// Each creature is only a Character (a Humanoid for Greydwarf and Skeleton) with one
        /// SkinnedMeshRenderer that draws the shared cube with no bones, whereas the game's
        /// creatures carry rigged meshes, animation and AI components, none of which exist on these
        /// prefabs.
        /// </summary>
        private static void MakeCreature(string name, Material mat)
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<ZNetView>();
            Character character = name == "Greydwarf" || name == "Skeleton"
                ? go.AddComponent<Humanoid>()
                : go.AddComponent<Character>();
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            GameObject body = new GameObject("body");
            body.transform.SetParent(visual.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            body.transform.localScale = new Vector3(0.8f, 1.6f, 0.6f);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = s_cube;
            skin.sharedMaterial = mat;
            Register(go);
        }
    }
}
