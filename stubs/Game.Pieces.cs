// Stand-in for the game's own assembly: built pieces and what acts on them (Piece, PieceTable,
// CraftingStation, WearNTear, HitData, Chair, Bed).
//
// A WearNTear really wears: it checks once a second whether it still stands on the ground or on
// a supporting piece, and a piece left hanging takes structural damage through its damage
// modifiers and breaks when its health runs out. The stand-in world has no terrain, so "the
// ground" is the plane y = StandIn.World.GroundHeight.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Something the player can build with a tool, and what it costs.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        Building = 2,
        Furniture = 3,
        Max = 4,
        All = 100
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        // A client may only place the piece where it connects to the ground through other pieces.
        MustHaveConnectionToGroundForClient = 1 << 0,
        // The piece may only be placed on the ground itself.
        OnlyOnGround = 1 << 1
    }

    /// <summary>One material the piece costs, and whether taking the piece down gives it back.</summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage = UsageTagFlags.None;
    public bool m_canBeRemoved = true;
    public int m_extraPlacementDistance;
    // Whether placing the piece under water is refused (see Player.UpdatePlacementGhost).
    public bool m_noInWater;

    private ZNetView m_nview;
    private bool m_invalidPlacementHighlight;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Records who built the piece in its ZDO (0 means nobody, as for a preview).</summary>
    public void SetCreator(long uid)
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    /// <summary>
    /// Marks a placement ghost as standing where it may not go. It is only the warning look: the
    /// player refreshes it every frame, and placing is decided elsewhere.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHighlight = enabled;
    }

    /// <summary>Stand-in only: whether the ghost currently shows the invalid-placement look.</summary>
    public bool IsInvalidPlacementHighlighted()
    {
        return m_invalidPlacementHighlight;
    }
}

/// <summary>A build tool's menu: the piece prefabs it can place.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    /// <summary>The table's entry made from this prefab name, or null.</summary>
    public Piece GetPiece(string prefabName)
    {
        for (int i = 0; i < m_pieces.Count; i++)
        {
            if (m_pieces[i] != null && m_pieces[i].name == prefabName)
            {
                return m_pieces[i].GetComponent<Piece>();
            }
        }
        return null;
    }
}

/// <summary>A workbench or forge a piece may need nearby. The stand-in world has none built.</summary>
public class CraftingStation : MonoBehaviour
{
}

/// <summary>One hit: how much of each damage type, where, and what dealt it.</summary>
public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Burning,
        Impact,
        Structural,
        Turret,
        Boat
    }

    /// <summary>How much of a damage type gets through.</summary>
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    public struct DamageTypes
    {
        // Untyped damage: no type modifier applies to it.
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost
                + m_lightning + m_poison + m_spirit;
        }
    }

    /// <summary>A modifier per damage type, and one for any hit not dealt by a player.</summary>
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
        public DamageModifier m_nonPlayer;

        /// <summary>Scales each damage type by its modifier, and the whole hit by m_nonPlayer unless a player dealt it.</summary>
        public void Apply(ref DamageTypes damage, bool fromPlayer)
        {
            damage.m_blunt *= Factor(m_blunt);
            damage.m_slash *= Factor(m_slash);
            damage.m_pierce *= Factor(m_pierce);
            damage.m_chop *= Factor(m_chop);
            damage.m_pickaxe *= Factor(m_pickaxe);
            damage.m_fire *= Factor(m_fire);
            damage.m_frost *= Factor(m_frost);
            damage.m_lightning *= Factor(m_lightning);
            damage.m_poison *= Factor(m_poison);
            damage.m_spirit *= Factor(m_spirit);
            if (!fromPlayer)
            {
                float all = Factor(m_nonPlayer);
                damage.m_damage *= all;
                damage.m_blunt *= all;
                damage.m_slash *= all;
                damage.m_pierce *= all;
                damage.m_chop *= all;
                damage.m_pickaxe *= all;
                damage.m_fire *= all;
                damage.m_frost *= all;
                damage.m_lightning *= all;
                damage.m_poison *= all;
                damage.m_spirit *= all;
            }
        }

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType = HitType.Undefined;
}

/// <summary>
/// Health and support of a built piece. Health lives in the ZDO ("health"), so every peer sees
/// the same wear; only the ZDO's owner works out support and applies the damage.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble
    }

    // How often support is worked out.
    private const float SupportInterval = 1f;
    // A piece whose bottom is this close to the ground, or to the top of a piece under it, rests on it.
    private const float ContactTolerance = 0.5f;

    private static readonly List<WearNTear> s_all = new List<WearNTear>();

    public float m_health = 100f;
    // No rain wear: the stand-in world has no weather, so this is kept for the callers only.
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    // Whether pieces resting on this one are held up by it.
    public bool m_supports = true;
    public bool m_staticPosition = true;
    public bool m_burnable = true;
    public MaterialType m_materialType = MaterialType.Wood;
    public HitData.DamageModifiers m_damages;

    private ZNetView m_nview;
    private float m_support;
    private float m_supportTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_support = MaxSupport();
        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_supportTimer += Time.deltaTime;
        if (m_supportTimer < SupportInterval)
        {
            return;
        }
        m_supportTimer = 0f;
        UpdateSupport();
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    /// <summary>Takes a hit through the damage modifiers; the piece breaks at zero health.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        HitData.DamageTypes damage = hit.m_damage;
        m_damages.Apply(ref damage, hit.m_hitType == HitData.HitType.PlayerHit);
        float total = damage.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        float health = GetHealth() - total;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            Remove();
        }
    }

    /// <summary>Breaks the piece: the object and its ZDO leave the world.</summary>
    public void Remove()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null)
        {
            scene.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    // Works out the support from the ground or the best supporting piece this one rests on, and
    // damages a piece left without enough. Runs once a second from Update; kept out of line so a
    // patch on it is always reached.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (m_noSupportWear)
        {
            m_support = MaxSupport();
            return;
        }
        Bounds me = WorldBounds();
        float best = 0f;
        if (me.min.y - StandIn.World.GroundHeight <= ContactTolerance)
        {
            best = MaxSupport();
        }
        else
        {
            for (int i = 0; i < s_all.Count; i++)
            {
                WearNTear other = s_all[i];
                if (other == null || other == this || !other.m_supports || other.m_nview == null
                    || !other.m_nview.IsValid())
                {
                    continue;
                }
                Bounds below = other.WorldBounds();
                if (!RestsOn(me, below))
                {
                    continue;
                }
                best = Mathf.Max(best, Mathf.Min(MaxSupport(), other.m_support - SupportLoss()));
            }
        }
        m_support = best;
        if (m_support >= MinSupport())
        {
            return;
        }
        // Left hanging: a structural hit of the piece's full health, which its modifiers may soften.
        HitData hit = new HitData();
        hit.m_damage.m_damage = m_health;
        hit.m_point = transform.position;
        hit.m_hitType = HitData.HitType.Structural;
        Damage(hit);
    }

    // Touching from beside or below: the boxes meet (within the tolerance) and the other piece's
    // top is no higher than this piece's middle.
    private static bool RestsOn(Bounds me, Bounds other)
    {
        Bounds grown = other;
        grown.Expand(ContactTolerance * 2f);
        return grown.Intersects(me) && other.max.y <= me.center.y + ContactTolerance;
    }

    private Bounds WorldBounds()
    {
        bool any = false;
        Bounds sum = new Bounds(transform.position, Vector3.zero);
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger)
            {
                continue;
            }
            Bounds b = c.bounds;
            if (b.size == Vector3.zero)
            {
                continue;
            }
            if (!any)
            {
                sum = b;
                any = true;
            }
            else
            {
                sum.Encapsulate(b);
            }
        }
        if (any)
        {
            return sum;
        }
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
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
        return sum;
    }

    // Support per material: what it has on the ground, the least it stands with, and what each
    // piece it rests on costs. Wood stands about nine pieces from the ground, stone about
    // eighteen.
    private float MaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Marble: return 1500f;
            case MaterialType.Iron: return 1500f;
            case MaterialType.HardWood: return 140f;
            default: return 100f;
        }
    }

    private float MinSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 100f;
            case MaterialType.Marble: return 100f;
            case MaterialType.Iron: return 20f;
            default: return 10f;
        }
    }

    private float SupportLoss()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 50f;
            case MaterialType.Marble: return 50f;
            case MaterialType.Iron: return 75f;
            case MaterialType.HardWood: return 10f;
            default: return 10f;
        }
    }
}

/// <summary>A seat: using it attaches the player at its attach point.</summary>
public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = human as Player;
        if (player == null || player.IsAttached())
        {
            return false;
        }
        Transform point = m_attachPoint != null ? m_attachPoint : transform;
        player.AttachStart(point, null, false, false, false, m_attachAnimation, m_detachOffset, null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    }
}

/// <summary>A bed: using it makes it the player's, kept in its ZDO.</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("owner", player.GetPlayerID());
        m_nview.GetZDO().Set("ownerName", player.GetPlayerName());
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverName()
    {
        return "$piece_bed";
    }

    public string GetHoverText()
    {
        string owner = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";
        return (owner.Length > 0 ? owner : "$piece_bed_unclaimed") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_claim";
    }
}
