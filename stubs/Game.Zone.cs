// Stand-in for the game's own assembly: the world's terrain data (ZoneSystem, WorldGenerator,
// Heightmap.Biome, Floating, LiquidType) and the text table (Localization).
//
// The stand-in world is a flat sea at ZoneSystem.m_waterLevel (30, the game's sea level) that is
// Meadows everywhere unless a test marks out other biomes with WorldGenerator.AddBiomeArea. There
// is no terrain: nothing in the plug-in asks for the ground height, so objects stand wherever the
// caller puts them, and a water turbine's depth is m_waterLevel minus its height. Tests move the
// sea by setting ZoneSystem.instance.m_waterLevel.

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Zone bookkeeping: the sea level and the world's global keys (bosses defeated etc.).</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    // Height of the sea surface; public so tests can move it.
    public float m_waterLevel = 30f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name)
    {
        return !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name.ToLowerInvariant());
    }

    // Keys are kept lower-case, so "defeated_Eikthyr" and "defeated_eikthyr" are one key.
    public void SetGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_globalKeys.Add(name.ToLowerInvariant());
        }
    }

    public void RemoveGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_globalKeys.Remove(name.ToLowerInvariant());
        }
    }

    internal void Begin()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>Which biome lies where.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }

    /// <summary>The biome of every point no area covers.</summary>
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    private struct Area
    {
        public float X;
        public float Z;
        public float Radius;
        public Heightmap.Biome Biome;
    }

    private readonly List<Area> m_areas = new List<Area>();

    /// <summary>The biome at a point, judged on the map (height does not matter).</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // Later areas lie on top of earlier ones.
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            Area a = m_areas[i];
            float dx = point.x - a.X;
            float dz = point.z - a.Z;
            if (dx * dx + dz * dz <= a.Radius * a.Radius)
            {
                return a.Biome;
            }
        }
        return m_biome;
    }

    /// <summary>Stand-in only: makes a round area of the map, seen from above, the given biome.</summary>
    public void AddBiomeArea(Vector3 centre, float radius, Heightmap.Biome biome)
    {
        m_areas.Add(new Area { X = centre.x, Z = centre.z, Radius = Mathf.Max(0f, radius), Biome = biome });
    }

    /// <summary>Stand-in only: removes every area, leaving m_biome everywhere.</summary>
    public void ClearBiomeAreas()
    {
        m_areas.Clear();
    }
}

/// <summary>A terrain tile in the game; here only its biome flags are needed.</summary>
public class Heightmap
{
    // Flags, as a point may be reported with more than one biome bit.
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1 << 0,
        BlackForest = 1 << 1,
        Swamp = 1 << 2,
        Mountain = 1 << 3,
        Plains = 1 << 4,
        Mistlands = 1 << 5,
        AshLands = 1 << 6,
        DeepNorth = 1 << 7,
        Ocean = 1 << 8,
    }
}

/// <summary>The liquids something can float in.</summary>
public enum LiquidType
{
    Water,
    Tar,
    All,
}

/// <summary>Buoyancy in the game; here only the liquid level lookup.</summary>
public class Floating : MonoBehaviour
{
    // What the level reads where there is no liquid at all.
    private const float NoLiquid = -10000f;

    /// <summary>
    /// The surface height of the liquid at a point. The stand-in sea is flat (no waves, so
    /// waveFactor changes nothing) and there are no tar pits.
    /// </summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || type == LiquidType.Tar)
        {
            return NoLiquid;
        }
        return zones.m_waterLevel;
    }
}

/// <summary>Turns "$token" words into text for the player.</summary>
public class Localization
{
    private static Localization s_instance;

    // The game's text table exists from the main menu on, before any world, so it is always there.
    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Stand-in only: the text for a token, given with or without its leading '$'.</summary>
    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        m_words[key.TrimStart('$')] = text ?? string.Empty;
    }

    /// <summary>Replaces each known $token; unknown tokens are left as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }
        return s_token.Replace(text, m =>
        {
            string word;
            return m_words.TryGetValue(m.Value.Substring(1), out word) ? word : m.Value;
        });
    }
}
