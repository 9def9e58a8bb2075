// Stand-in for Jotunn, the modding library the plug-in builds its pieces with: its GUID, its
// logger, the prefab manager (made prefabs kept under an inactive holder, registration into the
// game's ZNetScene), the piece manager (custom build-menu categories, pieces put into the
// Hammer's table) and the few config/entity types those take. Written plainly from how the
// plug-in calls it, against the stand-in game types.

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn
{
    /// <summary>Jotunn's plug-in identity; the plug-in names it in a BepInDependency.</summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>Jotunn's static log: the same printing and kept lines as a BepInEx log source.</summary>
    public static class Logger
    {
        private static readonly ManualLogSource s_source = new ManualLogSource("Jotunn");

        public static void LogWarning(object data)
        {
            s_source.LogWarning(data);
        }

        public static void LogError(object data)
        {
            s_source.LogError(data);
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>How a custom piece shows in the build menu; applied to its Piece by PieceManager.AddPiece.</summary>
    public class PieceConfig
    {
        /// <summary>Display name, copied to Piece.m_name when set.</summary>
        public string Name { get; set; }

        /// <summary>Copied to Piece.m_description when set.</summary>
        public string Description { get; set; }

        /// <summary>Table to put the piece in: an item prefab name ("Hammer") or a table's own name.</summary>
        public string PieceTable { get; set; } = string.Empty;

        /// <summary>Build-menu category: a game category's name or a custom one (made on demand).</summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>A disabled piece is neither shown nor put in any table.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Build-menu icon, copied to Piece.m_icon when set.</summary>
        public Sprite Icon { get; set; }

        /// <summary>Writes the set fields onto the piece.</summary>
        internal void Apply(Piece piece)
        {
            if (piece == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(Name))
            {
                piece.m_name = Name;
            }
            if (!string.IsNullOrEmpty(Description))
            {
                piece.m_description = Description;
            }
            if (!string.IsNullOrEmpty(Category))
            {
                piece.m_category = Jotunn.Managers.PieceManager.Instance.AddPieceCategory(Category);
            }
            if (Icon != null)
            {
                piece.m_icon = Icon;
            }
            piece.m_enabled = Enabled;
        }
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    /// <summary>A prefab with a Piece, to be added to a piece table through PieceManager.AddPiece.</summary>
    public class CustomPiece
    {
        /// <param name="fixReference">
        /// Jotunn swaps placeholder references to game assets for the real ones; the stand-in has no
        /// placeholders, so the flag is only kept.
        /// </param>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            if (piecePrefab == null)
            {
                throw new ArgumentNullException(nameof(piecePrefab));
            }
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceConfig = pieceConfig ?? new PieceConfig();
            PieceTable = PieceConfig.PieceTable;
            Category = PieceConfig.Category;
            // The config has to land on a Piece; a prefab without one is given one.
            Piece = piecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Piece = piecePrefab.AddComponent<Piece>();
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool FixReference { get; set; }
        public PieceConfig PieceConfig { get; }

        public override string ToString()
        {
            return PiecePrefab.name;
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    /// <summary>
    /// Makes and finds prefabs. Made prefabs sit under one inactive holder object, so no
    /// component on them wakes up (a ZNetView's Awake would add a world object); an instance
    /// made from them elsewhere wakes normally.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        public static PrefabManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new PrefabManager();
                }
                return s_instance;
            }
        }

        /// <summary>Fired once the game's own prefabs (ZNetScene, ObjectDB) can be looked up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// Stand-in only: the host calls this after starting the world. Listeners run first, then
        /// every custom piece is put into its table (the world's tables are new each start).
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    // One failing listener must not keep the others, or the pieces, from their turn.
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("OnVanillaPrefabsAvailable listener failed: " + e);
                    }
                }
            }
            PieceManager.Instance.RegisterAllInPieceTables();
        }

        /// <summary>A made prefab first, then a ZNetScene prefab, then an ObjectDB item; null when none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject prefab;
            if (m_prefabs.TryGetValue(name, out prefab))
            {
                if (prefab != null)
                {
                    return prefab;
                }
                // Destroyed since (a test reset); it no longer counts.
                m_prefabs.Remove(name);
            }
            if (ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    return prefab;
                }
            }
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies a prefab (its whole hierarchy) into the holder under a new name. The copy keeps
        /// the source's own active flag; it stays asleep while under the holder either way.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefabToClone)
        {
            if (string.IsNullOrEmpty(name) || prefabToClone == null)
            {
                Logger.LogError("CreateClonedPrefab needs a name and a source prefab.");
                return null;
            }
            GameObject known = MadePrefab(name);
            if (known != null)
            {
                Logger.LogWarning("Prefab " + name + " already exists; returning it instead of cloning again.");
                return known;
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefabToClone, Holder.transform, false);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        /// <summary>An empty prefab in the holder, with a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                Logger.LogError("CreateEmptyPrefab needs a name.");
                return null;
            }
            GameObject known = MadePrefab(name);
            if (known != null)
            {
                Logger.LogWarning("Prefab " + name + " already exists; returning it instead of making another.");
                return known;
            }
            GameObject prefab = new GameObject(name);
            // Parented before any component goes on, so nothing added later wakes.
            prefab.transform.SetParent(Holder.transform, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }
            m_prefabs[name] = prefab;
            return prefab;
        }

        /// <summary>Adds the prefab to the running ZNetScene, by name hash, so the world can spawn it.</summary>
        public void RegisterToZNetScene(GameObject gameObject)
        {
            if (gameObject == null)
            {
                throw new ArgumentNullException(nameof(gameObject));
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                Logger.LogWarning("No ZNetScene yet; " + gameObject.name + " was not registered.");
                return;
            }
            int hash = gameObject.name.GetStableHashCode();
            GameObject present;
            if (scene.m_namedPrefabs.TryGetValue(hash, out present) && present != null)
            {
                if (present != gameObject)
                {
                    Logger.LogWarning("ZNetScene already holds a prefab named " + gameObject.name + "; kept that one.");
                }
                return;
            }
            if (!scene.m_prefabs.Contains(gameObject))
            {
                scene.m_prefabs.Add(gameObject);
            }
            scene.m_namedPrefabs[hash] = gameObject;
        }

        /// <summary>Lets PieceManager make a piece prefab that was not built here findable by name.</summary>
        internal void Remember(GameObject prefab)
        {
            if (prefab != null && MadePrefab(prefab.name) == null)
            {
                m_prefabs[prefab.name] = prefab;
            }
        }

        private GameObject MadePrefab(string name)
        {
            GameObject prefab;
            if (m_prefabs.TryGetValue(name, out prefab) && prefab != null)
            {
                return prefab;
            }
            return null;
        }

        /// <summary>The inactive holder, made again if a test reset destroyed it.</summary>
        private GameObject Holder
        {
            get
            {
                if (m_holder == null)
                {
                    m_holder = new GameObject("_JotunnPrefabs");
                    m_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(m_holder);
                }
                return m_holder;
            }
        }
    }

    /// <summary>
    /// Custom build-menu categories and piece tables. Pieces added here go into their table
    /// whenever the world's ObjectDB (which holds the tools and so the tables) exists.
    /// </summary>
    public class PieceManager
    {
        private static PieceManager s_instance;

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories =
            new Dictionary<string, Piece.PieceCategory>(StringComparer.Ordinal);
        private int m_nextCategory = -1;

        public static PieceManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new PieceManager();
                }
                return s_instance;
            }
        }

        /// <summary>
        /// The category for a name: a game category of that name, else a custom one. Custom ones
        /// are numbered past the game's own, and the same name always gets the same value.
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("a category needs a name", nameof(name));
            }
            Piece.PieceCategory category;
            if (Enum.TryParse(name, false, out category) && Enum.IsDefined(typeof(Piece.PieceCategory), category)
                && !IsNumeric(name))
            {
                return category;
            }
            if (m_categories.TryGetValue(name, out category))
            {
                return category;
            }
            if (m_nextCategory < 0)
            {
                m_nextCategory = FirstCustomCategory();
            }
            // Values the game names (a catch-all such as "All") are never handed out.
            while (Enum.IsDefined(typeof(Piece.PieceCategory), m_nextCategory))
            {
                m_nextCategory++;
            }
            category = (Piece.PieceCategory)m_nextCategory;
            m_nextCategory++;
            m_categories[name] = category;
            RefreshCategories();
            return category;
        }

        /// <summary>
        /// Applies the config to the piece and puts it in its table, at once when the world's
        /// ObjectDB exists, else on the next RaiseVanillaPrefabsAvailable.
        /// </summary>
        public void AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null)
            {
                throw new ArgumentNullException(nameof(customPiece));
            }
            for (int i = 0; i < m_pieces.Count; i++)
            {
                if (m_pieces[i].PiecePrefab == customPiece.PiecePrefab)
                {
                    Logger.LogWarning("Piece " + customPiece + " was already added.");
                    return;
                }
            }
            customPiece.PieceConfig.Apply(customPiece.Piece);
            m_pieces.Add(customPiece);
            PrefabManager.Instance.Remember(customPiece.PiecePrefab);
            if (ObjectDB.instance != null)
            {
                PutInTable(customPiece);
            }
        }

        /// <summary>
        /// Adds the prefab to the named table ("Hammer" by tool item, or "_HammerPieceTable" by
        /// the table's own name) once, and sets its Piece's category when one is given.
        /// </summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            PieceTable table = GetPieceTable(pieceTable);
            if (table == null)
            {
                Logger.LogWarning("No piece table named " + pieceTable + "; " + prefab.name + " was not added.");
                return;
            }
            if (!string.IsNullOrEmpty(category))
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_category = AddPieceCategory(category);
                }
            }
            if (table.m_pieces == null)
            {
                table.m_pieces = new List<GameObject>();
            }
            if (!table.m_pieces.Contains(prefab))
            {
                table.m_pieces.Add(prefab);
            }
        }

        /// <summary>Every tool's piece table in the world's ObjectDB, each once.</summary>
        public List<PieceTable> GetPieceTables()
        {
            List<PieceTable> tables = new List<PieceTable>();
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return tables;
            }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = BuildPiecesOf(item);
                if (table != null && !tables.Contains(table))
                {
                    tables.Add(table);
                }
            }
            return tables;
        }

        /// <summary>A table by tool item name ("Hammer") or by its own object's name ("_HammerPieceTable").</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null)
            {
                return null;
            }
            PieceTable byItem = BuildPiecesOf(ObjectDB.instance.GetItemPrefab(name));
            if (byItem != null)
            {
                return byItem;
            }
            foreach (PieceTable table in GetPieceTables())
            {
                if (string.Equals(table.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return table;
                }
            }
            return null;
        }

        /// <summary>Puts every enabled custom piece in its table; called when a world's ObjectDB is up.</summary>
        internal void RegisterAllInPieceTables()
        {
            if (ObjectDB.instance == null)
            {
                return;
            }
            for (int i = m_pieces.Count - 1; i >= 0; i--)
            {
                // A prefab destroyed since (a test reset) is dropped rather than put back.
                if (m_pieces[i].PiecePrefab == null)
                {
                    m_pieces.RemoveAt(i);
                }
            }
            foreach (CustomPiece piece in m_pieces)
            {
                PutInTable(piece);
            }
            RefreshCategories();
        }

        private void PutInTable(CustomPiece customPiece)
        {
            if (!customPiece.PieceConfig.Enabled || string.IsNullOrEmpty(customPiece.PieceTable))
            {
                return;
            }
            RegisterPieceInPieceTable(customPiece.PiecePrefab, customPiece.PieceTable, customPiece.Category);
        }

        /// <summary>
        /// Brings the tables up to date after categories or pieces change (the plug-in calls it
        /// by reflection after adding its pieces): drops destroyed pieces from every table so
        /// the build menu never meets a dead entry.
        /// </summary>
        private void RefreshCategories()
        {
            foreach (PieceTable table in GetPieceTables())
            {
                if (table.m_pieces == null)
                {
                    continue;
                }
                table.m_pieces.RemoveAll(p => p == null);
            }
        }

        private static PieceTable BuildPiecesOf(GameObject item)
        {
            if (item == null)
            {
                return null;
            }
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return null;
            }
            PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
            // A destroyed table compares equal to null but is not; hand back a real null.
            return table != null ? table : null;
        }

        /// <summary>Custom values start where the game's own stop: at its "Max" marker, else past its largest.</summary>
        private static int FirstCustomCategory()
        {
            Piece.PieceCategory max;
            if (Enum.TryParse("Max", false, out max))
            {
                return (int)max;
            }
            int largest = -1;
            foreach (Piece.PieceCategory value in Enum.GetValues(typeof(Piece.PieceCategory)))
            {
                largest = Math.Max(largest, (int)value);
            }
            return largest + 1;
        }

        private static bool IsNumeric(string name)
        {
            int unused;
            return int.TryParse(name, out unused);
        }
    }
}

namespace Jotunn.Utils
{
    // The plug-in imports this namespace but calls none of its helpers yet; one internal type
    // keeps the namespace in existence so the import compiles.
    internal static class UtilsNamespace
    {
    }
}
