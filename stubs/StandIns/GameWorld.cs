// Stand-in for the game's world types: items and recipes, ObjectDB, the network (ZNet, ZNetView,
// ZDO and ZNetScene, all local to this one client), terrain, pieces, trees, creature AI, wind,
// ships and localization. Plain versions of what the plug-in and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Trophy, Utility }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public bool m_tamedOnly;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// Only two item types count as equipable here; the game also equips armor, shields, tools
        /// and its other weapon types.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Utility;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

public class ZNet
{
    public static ZNet instance;
    private DateTime time = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    // This client's id; a ZDO owned by another id belongs to another client.
    public long GetUID() => 1L;
    public DateTime GetTime() => time;
    internal void AddTime(float seconds) { time = time.AddSeconds(seconds); }
}

public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private long owner;

    public ZDO(long owner) { this.owner = owner; }
    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; }
    public bool IsOwner() => ZNet.instance != null && owner == ZNet.instance.GetUID();
    public void Set(string name, bool value) { values[name] = value; }
    public void Set(string name, long value) { values[name] = value; }
    public void Set(string name, float value) { values[name] = value; }
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    // Spawned here, so owned by this client.
    private void Awake() { zdo = new ZDO(ZNet.instance.GetUID()); }
    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
}

public class ZNetScene
{
    public static ZNetScene instance;
    /// <summary>
    /// Names match regardless of case here, while the game looks prefabs up by the stable hash of
    /// the exact name, so case matters there.
    /// </summary>
    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

    public GameObject GetPrefab(string name) => name != null && prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    internal void AddPrefab(GameObject prefab) { prefabs[prefab.name] = prefab; }
    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    // The world is one biome at a time: the one the player walked into.
    internal static Biome s_biome = Biome.Meadows;
    /// <summary>
    /// The point is ignored here, while the game finds the biome from the world position.
    /// </summary>
    public static Biome FindBiome(Vector3 point) => s_biome;

    // Paint is red for dirt and blue for paved ground, per 1 m cell; unpainted cells take m_paint.
    internal Color m_paint;
    internal readonly Dictionary<(int, int), Color> m_cells = new Dictionary<(int, int), Color>();

    public Color GetPaintMask(Vector3 point)
    {
        return m_cells.TryGetValue(((int)Math.Round(point.x), (int)Math.Round(point.z)), out Color color) ? color : m_paint;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    private long creator;

    public void SetCreator(long uid) { creator = uid; }
    public bool IsPlacedByPlayer() => creator != 0L;
}

public class StaticTarget : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float health;

    private void Awake() { health = m_health; }
    public float GetHealth() => health;
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        health -= hit.GetTotalDamage();
        if (health <= 0f) { ZNetScene.instance.Destroy(gameObject); }
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 20f;
    private float health;

    private void Awake() { health = m_health; }
    public float GetHealth() => health;
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        health -= hit.GetTotalDamage();
        if (health <= 0f) { ZNetScene.instance.Destroy(gameObject); }
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_logPrefab;
    private float health;

    private void Awake() { health = m_health; }
    public float GetHealth() => health;
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    // A felled tree drops its log and goes.
    private void RPC_Damage(long sender, HitData hit)
    {
        // Every damage type counts and no tool tier is checked here, while the game applies the
        // tree's damage modifiers and refuses hits below its minimum tool tier.
        health -= hit.GetTotalDamage();
        if (health > 0f) { return; }
        SpawnLog(hit.m_point);
        ZNetScene.instance.Destroy(gameObject);
    }

    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null) { UnityEngine.Object.Instantiate(m_logPrefab, transform.position + Vector3.up, Quaternion.identity); }
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    // Different factions are enemies; tamed creatures side with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) { return false; }
        return Side(a) != Side(b);
    }

    private static Character.Faction Side(Character c)
    {
        Character.Faction faction = c.IsTamed() ? Character.Faction.Players : c.GetFaction();
        return faction == Character.Faction.PlayerSpawned ? Character.Faction.Players : faction;
    }

    // Nothing stands in the way here, so every target is in sight.
    public bool CanSeeTarget(StaticTarget target) => target != null;
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;

    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() => m_follow;
    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;

    private void Update()
    {
        if (m_character != null && !m_character.IsDead()) { UpdateTarget(Time.deltaTime); }
    }

    // The nearest enemy character; failing one, the nearest player-built piece in sight.
    private void UpdateTarget(float dt)
    {
        m_targetCreature = null;
        float best = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other.IsDead() || !IsEnemy(m_character, other)) { continue; }
            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (distance < best) { best = distance; m_targetCreature = other; }
        }
        if (m_targetCreature != null) { m_targetStatic = null; return; }
        if (m_targetStatic != null) { return; }
        best = float.MaxValue;
        foreach (GameObject go in GameObject.Scene)
        {
            StaticTarget target = go.GetComponent<StaticTarget>();
            Piece piece = go.GetComponent<Piece>();
            if (target == null || piece == null || !piece.IsPlacedByPlayer() || !CanSeeTarget(target)) { continue; }
            float distance = (go.transform.position - transform.position).sqrMagnitude;
            if (distance < best) { best = distance; m_targetStatic = target; }
        }
    }
}

public class EnvMan
{
    public static EnvMan instance;
    /// <summary>
    /// The wind here keeps one direction, while the game's wind shifts over time.
    /// </summary>
    private readonly Vector3 windDir = Quaternion.Euler(0f, 200f, 0f) * Vector3.forward;

    public Vector3 GetWindDir() => windDir;
}

public class Ship : MonoBehaviour { }

public class Localization
{
    public static Localization instance;
    private string language = "English";
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => language;

    // A new language drops the words of the old one.
    public void SetLanguage(string name)
    {
        if (string.Equals(name, language, StringComparison.OrdinalIgnoreCase)) { return; }
        language = name;
        words.Clear();
    }

    private void AddWord(string key, string text) { words[key] = text; }

    /// <summary>
    /// Nothing calls AddWord, so every $ token stays as written here, while the game fills tokens
    /// from the loaded translations of the selected language.
    /// </summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }
}
