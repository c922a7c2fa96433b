/*
 * Stand-in for the game's items and building data: the item database, items and their shared
 * data, the inventory, recipes, pieces and the hammer's piece table, crafting stations, status
 * effects and the hit data that damage is dealt with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<TerrainOp> m_terrainOps = new();
    [NonSerialized] readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_recipes = other.m_recipes.ToList();
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null)) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, Trinket }
        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }
        public enum AccessoryType { Hair, Beard }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
            public float m_armor;
            public float m_armorPerLevel;
            public Material m_armorMaterial;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public HelmetHairType m_helmetHideBeard;
        }
    }
}

/// <summary>A grid of slots holding stacks of items.</summary>
public class Inventory
{
    public int m_width = 8, m_height = 4;
    readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name, int quality = -1) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Adds the whole amount into stacks and free slots, or nothing when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData kind = prefab.GetComponent<ItemDrop>().m_itemData;
        int most = Math.Max(1, kind.m_shared.m_maxStackSize);
        // Stacks are matched by shared name alone, so quality is ignored here and every new stack
        // takes the prefab's quality. The game's inventory also matches quality when it looks for
        // a stack to fill.
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => i.m_shared.m_name == kind.m_shared.m_name).ToList();
        // Slots have no grid position in this stub, unlike the game, which gives each item a grid
        // position. Here each held stack uses one slot, so the room is the space left in matching
        // stacks plus the free slots times the stack limit. Example: an 8x4 grid holding 30
        // stacks, two of them Wood at 45 of 50, gives 5 + 5 + (32 - 30) * 50 = 110.
        int room = stacks.Sum(s => most - s.m_stack) + (m_width * m_height - m_inventory.Count) * most;
        if (amount > room) return false;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int put = Math.Min(amount, most - stack.m_stack);
            stack.m_stack += put;
            amount -= put;
        }
        while (amount > 0)
        {
            int put = Math.Min(amount, most);
            m_inventory.Add(new ItemDrop.ItemData { m_shared = kind.m_shared, m_stack = put, m_quality = kind.m_quality, m_dropPrefab = prefab });
            amount -= put;
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, stack.m_stack);
            stack.m_stack -= take;
            amount -= take;
            if (stack.m_stack == 0) m_inventory.Remove(stack);
            if (amount == 0) return;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public UsageTagFlags m_usage;
    public EffectList m_placeEffect = new();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;

    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads }

    [Flags]
    public enum UsageTagFlags { None = 0, Vehicle = 1, Crafting = 2, Building = 4 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new();
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
}

/// <summary>Burning: the fire damage it was given is dealt to its character over its time.</summary>
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    [NonSerialized] public float m_fireDamageLeft;
    [NonSerialized] float m_timer;

    public bool AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        m_time = 0f;
        return m_fireDamageLeft > 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer = 0f;
        float share = m_fireDamageLeft * m_damageInterval / Mathf.Max(m_damageInterval, m_ttl - m_time + m_damageInterval);
        m_fireDamageLeft -= share;
        HitData hit = new();
        hit.m_damage.m_fire = share;
        m_character.Damage(hit);
    }
}

public class SEMan
{
    public static int s_statusEffectBurning = "Burning".GetStableHashCode();
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect != null)
        {
            if (resetTime) effect.m_time = 0f;
            return effect;
        }
        // This stub can only create Burning. Any other hash that is not already active gives null,
        // whereas the game looks the effect up in the item database's status effect list.
        if (nameHash != s_statusEffectBurning) return null;
        effect = ScriptableObject.CreateInstance<SE_Burning>();
        effect.name = "Burning";
        effect.m_name = "$se_burning_name";
        effect.m_ttl = 5f;
        effect.m_character = m_character;
        m_statusEffects.Add(effect);
        return effect;
    }

    public void RemoveStatusEffect(StatusEffect effect, bool quiet = false) => m_statusEffects.Remove(effect);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Ride = 110 }
}

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public byte m_itemWorldLevel;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public bool m_ranged, m_dodgeable, m_blockable;
    public Collider m_hitCollider;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;

    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    static float Factor(DamageModifier m) => m switch
    {
        DamageModifier.Immune => 0f, DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, _ => 1f
    };

    /// <summary>The damage this hit deals to a thing with these modifiers, none below its tool tier.</summary>
    public float Taken(DamageModifiers mods, int minToolTier)
    {
        if (m_toolTier < minToolTier) return 0f;
        return m_damage.m_damage + m_damage.m_blunt * Factor(mods.m_blunt) + m_damage.m_slash * Factor(mods.m_slash)
            + m_damage.m_pierce * Factor(mods.m_pierce) + m_damage.m_chop * Factor(mods.m_chop) + m_damage.m_pickaxe * Factor(mods.m_pickaxe)
            + m_damage.m_fire * Factor(mods.m_fire) + m_damage.m_frost * Factor(mods.m_frost) + m_damage.m_lightning * Factor(mods.m_lightning)
            + m_damage.m_poison * Factor(mods.m_poison) + m_damage.m_spirit * Factor(mods.m_spirit);
    }
}
