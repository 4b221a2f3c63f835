// Stand-in for the game's characters: Character, Humanoid, Player, their inventory, skills and
// status effect manager, and the hit data that damage carries. Plain versions of what the plug-in
// and the stand-in game call; health and equipment live in fields rather than in the network.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public ZNetView m_nViewOverride;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    private BaseAI baseAI;
    private float health, maxHealth;
    private bool dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        health = maxHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public Faction GetFaction() => m_faction;
    public bool IsDead() => dead;
    public bool IsBoss() => m_boss;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public float GetHealth() => health;
    public void SetHealth(float value) { health = Mathf.Max(0f, System.Math.Min(value, maxHealth)); }
    public float GetMaxHealth() => maxHealth;
    public void SetMaxHealth(float value) { maxHealth = value; health = System.Math.Min(health, value); }
    public BaseAI GetBaseAI() => baseAI;
    public SEMan GetSEMan() => m_seman;

    // Damage -> RPC_Damage (resistances of the active status effects) -> ApplyDamage -> CheckDeath.
    public void Damage(HitData hit)
    {
        // The hit is applied at once here, while the game sends it by RPC to whichever client owns
        // the character.
        if (m_nview != null && m_nview.IsValid()) { RPC_Damage(0L, hit); }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (dead) { return; }
        m_seman.ApplyDamageMods(ref hit.m_damage);
        ApplyDamage(hit, true, true);
    }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        health -= hit.GetTotalDamage();
        CheckDeath();
    }

    private void CheckDeath()
    {
        if (dead || health > 0f) { return; }
        dead = true;
        if (!IsPlayer()) { ZNetScene.instance.Destroy(gameObject); }
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => rightItem;

    // Marks the item equipped and starts its equip status effect. Items not in the inventory, and
    // items that can't be worn, are refused.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) { return false; }
        if (item.m_equipped) { return true; }
        // Only one-handed weapons take a slot here, so a second Utility item is worn beside the
        // first; the game unequips the utility item already worn.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            if (rightItem != null) { UnequipItem(rightItem, triggerEquipEffects); }
            rightItem = item;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) { m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect); }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) { return; }
        item.m_equipped = false;
        if (rightItem == item) { rightItem = null; }
        if (item.m_shared.m_equipStatusEffect != null) { m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash()); }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "Player";
    private readonly Skills skills = new Skills();
    internal Collider m_lastGroundCollider;
    internal Ship m_controlledShip;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => skills;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    /// <summary>
    /// Both factors are fixed at 1 here, while the game derives them from the movement modifiers of
    /// worn equipment, and the run factor also from the Run skill.
    /// </summary>
    public float GetJogSpeedFactor() => 1f;
    public float GetRunSpeedFactor() => 1f;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);
    public Ship GetControlledShip() => m_controlledShip;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => items;
    public List<ItemDrop.ItemData> GetEquippedItems() => items.FindAll(i => i.m_equipped);
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    /// <summary>
    /// Items are appended as they come, with no stacking onto matching items and no space check,
    /// unlike the game's grid inventory.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) { items.Add(item); }

    // An item made from a prefab keeps that prefab, as the game's items do.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        items.Add(item);
        return item;
    }
}

public class Skills
{
    public enum SkillType { None, Crafting, Farming }

    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();

    /// <summary>
    /// Nothing stores a level, so every skill reads 0 here, while the game's levels rise with use.
    /// </summary>
    public float GetSkillLevel(SkillType skillType) => levels.TryGetValue(skillType, out float level) ? level : 0f;
}

public class HitData
{
    [System.Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [System.Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal float Get(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                default: return m_spirit;
            }
        }

        internal void Set(DamageType type, float value)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = value; break;
                case DamageType.Slash: m_slash = value; break;
                case DamageType.Pierce: m_pierce = value; break;
                case DamageType.Chop: m_chop = value; break;
                case DamageType.Pickaxe: m_pickaxe = value; break;
                case DamageType.Fire: m_fire = value; break;
                case DamageType.Frost: m_frost = value; break;
                case DamageType.Lightning: m_lightning = value; break;
                case DamageType.Poison: m_poison = value; break;
                default: m_spirit = value; break;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    private Character attacker;

    public Character GetAttacker() => attacker;
    public void SetAttacker(Character character) { attacker = character; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    [System.NonSerialized] public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    // The game copies an effect before giving it to a character; the copy keeps the name.
    public StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.NewInstanceId();
        return copy;
    }

    public virtual void Setup(Character character) { m_character = character; }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_speedModifier;

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly string[] StaminaActions = { "run", "jump", "attack", "block", "dodge", "swim", "homeitem", "sneak" };

    private readonly Character m_character;
    /// <summary>
    /// Effects here never expire, because nothing counts down their time; the game removes an
    /// effect once its duration runs out.
    /// </summary>
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // Looks the effect up in ObjectDB by its name hash.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect prefab = ObjectDB.instance.GetStatusEffect(nameHash);
        return prefab == null ? null : AddStatusEffect(prefab, resetTime, itemLevel, skillLevel);
    }

    /// <summary>
    /// resetTime, itemLevel and skillLevel are ignored here, while in the game resetTime restarts
    /// the timer of an effect that is already active.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active != null) { return active; }
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects.ToArray()) { se.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    }

    // The stamina an action costs once every active effect has had its say.
    public float ModifyStamina(string action, float baseCost)
    {
        float cost = baseCost;
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            switch (action)
            {
                case "run": se.ModifyRunStaminaDrain(baseCost, ref cost, Vector3.zero); break;
                case "jump": se.ModifyJumpStaminaUsage(baseCost, ref cost); break;
                case "attack": se.ModifyAttackStaminaUsage(baseCost, ref cost); break;
                case "block": se.ModifyBlockStaminaUsage(baseCost, ref cost); break;
                case "dodge": se.ModifyDodgeStaminaUsage(baseCost, ref cost); break;
                case "swim": se.ModifySwimStaminaUsage(baseCost, ref cost); break;
                case "homeitem": se.ModifyHomeItemStaminaUsage(baseCost, ref cost); break;
                case "sneak": se.ModifySneakStaminaUsage(baseCost, ref cost); break;
            }
        }
        return cost;
    }

    // Resistant halves a damage type, VeryResistant quarters it.
    internal void ApplyDamageMods(ref HitData.DamageTypes damage)
    {
        // Each modifier pair multiplies in turn, so two Resistant effects on one type quarter it,
        // while the game keeps only the strongest modifier for each damage type.
        foreach (StatusEffect se in m_statusEffects)
        {
            if (!(se is SE_Stats stats) || stats.m_mods == null) { continue; }
            foreach (HitData.DamageModPair pair in stats.m_mods)
            {
                float factor = pair.m_modifier == HitData.DamageModifier.Resistant ? 0.5f : pair.m_modifier == HitData.DamageModifier.VeryResistant ? 0.25f
                    : pair.m_modifier == HitData.DamageModifier.Weak ? 1.5f : pair.m_modifier == HitData.DamageModifier.VeryWeak ? 2f
                    : pair.m_modifier == HitData.DamageModifier.Immune ? 0f : 1f;
                damage.Set(pair.m_type, damage.Get(pair.m_type) * factor);
            }
        }
    }
}

public static class StringExtensionMethods
{
    // A hash of the text that is the same in every run (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? "") { hash = (hash ^ c) * 16777619; }
            return (int)hash;
        }
    }
}
