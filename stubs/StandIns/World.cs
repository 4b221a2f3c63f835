// The stand-in game's world: it builds what the game would have loaded (prefabs, ObjectDB, the local
// player), starts the plug-ins as BepInEx does, runs frames, and plays the player's typed commands.
// Not the game: one biome at a time, no terrain but a painted ground under the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandInGame
{
    public static class World
    {
        public const float FrameSeconds = 0.05f;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static Heightmap terrain;
        private static GameObject floor, ship;
        private static string ground = "natural";

        public static Player LocalPlayer => Player.m_localPlayer;

        // Builds the world, loads the plug-ins beside the program, then tells Jotunn that the
        // game's prefabs exist.
        public static void Start(string[] args)
        {
            Application.isBatchMode = args.Contains("-batchmode");
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            ZNet.instance = new ZNet();
            ZNetScene.instance = new ZNetScene();
            ObjectDB.instance = new ObjectDB();
            Localization.instance = new Localization();
            EnvMan.instance = new EnvMan();
            BuildPrefabs();
            GameObject terrainObject = new GameObject("Terrain");
            terrainObject.AddComponent<Collider>();
            terrain = terrainObject.AddComponent<Heightmap>();
            SpawnLocalPlayer();
            Chainloader.Start(AppContext.BaseDirectory);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        // Clears what was played (creatures, pieces, drops, the player) and puts a new player in the
        // Meadows on natural ground. The plug-ins and the registered items stay.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Scene.ToArray())
            {
                if (go != terrain.gameObject && go.GetComponent<BaseUnityPlugin>() == null) { Object.Destroy(go); }
            }
            Heightmap.s_biome = Heightmap.Biome.Meadows;
            Localization.instance.SetLanguage("English");
            SpawnLocalPlayer();
        }

        private static void SpawnLocalPlayer()
        {
            Player.m_localPlayer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            SetGround("natural");
        }

        private static void BuildPrefabs()
        {
            string[] materials = { "Tin", "Copper", "Amber", "Root", "Thistle", "Ruby", "Obsidian", "BoneFragments", "SerpentScale", "GoblinTotem", "BlackMarble", "Wisp", "BeechSeeds", "BirchSeeds", "Acorn", "FirCone", "PineCone" };
            foreach (string material in materials) { Item(material, ItemDrop.ItemData.ItemType.Material, 1); }
            foreach (string trophy in new[] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing" }) { Item(trophy, ItemDrop.ItemData.ItemType.Trophy, 1); }
            Item("AmberPearl", ItemDrop.ItemData.ItemType.Material, 10);

            Creature("Player", Character.Faction.Players, 25f, true);
            Creature("Skeleton", Character.Faction.Undead, 40f, true);
            Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, true);
            Creature("Greyling", Character.Faction.ForestMonsters, 20f, true);
            Creature("Boar", Character.Faction.AnimalsVeg, 20f, false);
            Creature("Deer", Character.Faction.AnimalsVeg, 20f, false);
            Creature("Neck", Character.Faction.AnimalsVeg, 20f, false);
            Creature("Goblin", Character.Faction.PlainsMonsters, 70f, true);
            Creature("Troll", Character.Faction.ForestMonsters, 600f, true);
            Creature("Charred_Mage", Character.Faction.Demon, 300f, true);

            Tree("Beech1", "Beech_log");
            Tree("Birch1", "Birch_log");
            Tree("Oak1", "Oak_log");
            Tree("FirTree", "FirTree_log");
            Tree("Pinetree_01", "Pinetree_log");

            PiecePrefab("piece_workbench", 400f).AddComponent<CraftingStation>().m_name = "$piece_workbench";
            PiecePrefab("wood_wall", 400f);

            SE_Stats wet = ScriptableObject.CreateInstance<SE_Stats>();
            wet.name = "Wet"; wet.m_name = "$se_wet_name";
            SE_Stats tared = ScriptableObject.CreateInstance<SE_Stats>();
            tared.name = "Tared"; tared.m_name = "$se_tared_name"; tared.m_speedModifier = -0.5f;
            ObjectDB.instance.m_StatusEffects.Add(wet);
            ObjectDB.instance.m_StatusEffects.Add(tared);
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name, false);
            ZNetScene.instance.AddPrefab(prefab);
            return prefab;
        }

        private static void Item(string name, ItemDrop.ItemData.ItemType type, int value)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_value = value, m_maxStackSize = 50 };
            ObjectDB.instance.m_items.Add(prefab);
        }

        private static void Creature(string name, Character.Faction faction, float health, bool humanoid)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<ZNetView>();
            Character character = (Character)prefab.AddComponent(name == "Player" ? typeof(Player) : humanoid ? typeof(Humanoid) : typeof(Character));
            character.m_faction = faction;
            character.m_health = health;
            if (name != "Player") { prefab.AddComponent<MonsterAI>(); }
        }

        private static void Tree(string name, string log)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<TreeBase>().m_logPrefab = Prefab(log);
        }

        private static GameObject PiecePrefab(string name, float health)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<Piece>();
            prefab.AddComponent<WearNTear>().m_health = health;
            prefab.AddComponent<StaticTarget>();
            prefab.AddComponent<Collider>();
            return prefab;
        }

        // One frame: time moves on, and every live behaviour gets its Update.
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            ZNet.instance.AddTime(seconds);
            foreach (GameObject go in GameObject.Scene.ToArray())
            {
                foreach (Component component in go.components.ToArray())
                {
                    // Only Update is sent. The engine also sends FixedUpdate and LateUpdate, which
                    // no behaviour gets here.
                    if (component is MonoBehaviour && component) { Behaviours.Call(component, "Update"); }
                }
            }
        }

        public static void Wait(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameSeconds); frames > 0; frames--) { Step(FrameSeconds); }
        }

        private sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        // Plays one typed command and gives back the answer; a bad command is answered with an
        // "error:" line.
        public static string Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { return ""; }
            try
            {
                string Arg(int i) => i < words.Length ? words[i] : throw new CommandError("missing argument for " + words[0]);
                switch (words[0].ToLowerInvariant())
                {
                    case "items": return Items();
                    case "language": Localization.instance.SetLanguage(Arg(1)); return "language " + Arg(1);
                    case "biome": Heightmap.s_biome = ParseName<Heightmap.Biome>(Arg(1), "biome"); return "biome " + Heightmap.s_biome;
                    case "ground": SetGround(Arg(1).ToLowerInvariant()); return "ground " + ground;
                    case "equip": return Equip(Arg(1), true);
                    case "unequip": return Equip(Arg(1), false);
                    case "spawn": return Spawn(Arg(1), Number(Arg(2)), words.Length > 3 && words[3] == "tamed");
                    case "build": return Build(Arg(1));
                    case "hit": return Strike(LocalPlayer, Arg(1), Number(Arg(2)), words.Length > 3 ? words[3] : "blunt");
                    case "attack": return Strike(FindCharacter(Arg(1)), Arg(2), Number(Arg(3)), words.Length > 4 ? words[4] : "blunt");
                    case "effect": return Effect(Arg(1));
                    case "sail": return Sail(Arg(1));
                    case "wait": Wait(Number(Arg(1))); return "waited " + Arg(1) + " s";
                    case "status": return Status();
                    default: throw new CommandError("unknown command " + words[0]);
                }
            }
            catch (CommandError ex) { return "error: " + ex.Message; }
        }

        private static float Number(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, Invariant, out float value)) { throw new CommandError("not a number: " + text); }
            return value;
        }

        private static T ParseName<T>(string text, string what) where T : struct, Enum
        {
            if (!Enum.TryParse(text, true, out T value) || !Enum.IsDefined(typeof(T), value) || char.IsDigit(text[0])) { throw new CommandError("unknown " + what + " " + text); }
            return value;
        }

        private static string Show(float value) => value.ToString("0.##", Invariant);
        private static string Name(GameObject go) => Utils.GetPrefabName(go);
        private static string Localize(string text) => Localization.instance.Localize(text);

        private static string Items()
        {
            StringBuilder text = new StringBuilder();
            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                Sprite icon = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                text.Append(item.ItemPrefab.name).Append(": ").Append(Localize(shared.m_name)).Append(" - ").Append(Localize(shared.m_description))
                    .Append(" | type ").Append(shared.m_itemType).Append(", value ").Append(shared.m_value).Append(", weight ").Append(Show(shared.m_weight))
                    .Append(", stack ").Append(shared.m_maxStackSize).Append(", icon ").Append(icon == null ? "none" : icon.texture.name + " " + icon.texture.width + "x" + icon.texture.height)
                    .Append(", equip effect ").Append(Effect(shared.m_equipStatusEffect)).Append('\n');
                foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(r => r.m_item == item.ItemDrop))
                {
                    text.Append("  recipe ").Append(recipe.m_craftingStation == null ? "none" : Name(recipe.m_craftingStation.gameObject)).Append(" level ").Append(recipe.m_minStationLevel).Append(": ")
                        .Append(string.Join(", ", recipe.m_resources.Select(r => Name(r.m_resItem.gameObject) + " x" + r.m_amount))).Append('\n');
                }
            }
            return text.ToString().TrimEnd('\n');
        }

        private static string Effect(StatusEffect se)
        {
            if (se == null) { return "none"; }
            string mods = se is SE_Stats stats && stats.m_mods.Count > 0 ? string.Join(", ", stats.m_mods.Select(m => m.m_type + " " + m.m_modifier)) : "no damage modifiers";
            return se.name + " " + Localize(se.m_name) + " (" + mods + ")";
        }

        private static void SetGround(string kind)
        {
            if (kind != "natural" && kind != "dirt" && kind != "paved" && kind != "built") { throw new CommandError("unknown ground " + kind); }
            ground = kind;
            terrain.m_cells.Clear();
            terrain.m_paint = kind == "dirt" ? new Color(1f, 0f, 0f) : kind == "paved" ? new Color(0f, 0f, 1f) : new Color(0f, 0f, 0f, 0f);
            Object.Destroy(floor);
            floor = null;
            Collider under = terrain.GetComponent<Collider>();
            if (kind == "built")
            {
                floor = Place(ZNetScene.instance.GetPrefab("wood_wall"), LocalPlayer.transform.position);
                under = floor.GetComponent<Collider>();
            }
            LocalPlayer.m_lastGroundCollider = under;
        }

        private static GameObject Prefab(string name, string what)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) { throw new CommandError("unknown " + what + " " + name); }
            return prefab;
        }

        // The player takes the item into the inventory if it lacks it, then equips or unequips it.
        private static string Equip(string name, bool equip)
        {
            GameObject prefab = Prefab(name, "item");
            if (prefab.GetComponent<ItemDrop>() == null) { throw new CommandError(name + " is not an item"); }
            Inventory inventory = LocalPlayer.GetInventory();
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab) ?? inventory.AddItem(prefab, 1);
            if (!equip) { LocalPlayer.UnequipItem(item); return "unequipped " + prefab.name; }
            return LocalPlayer.EquipItem(item) ? "equipped " + prefab.name : "could not equip " + prefab.name;
        }

        private static string Spawn(string name, float metres, bool tamed)
        {
            GameObject prefab = Prefab(name, "creature or tree");
            if (prefab.GetComponent<Character>() == null && prefab.GetComponent<TreeBase>() == null) { throw new CommandError(name + " is not a creature or tree"); }
            GameObject spawned = Object.Instantiate(prefab, LocalPlayer.transform.position + new Vector3(metres, 0f, 0f), Quaternion.identity);
            if (tamed) { spawned.GetComponent<Character>()?.SetTamed(true); }
            return "spawned " + name + " at " + Show(metres) + " m" + (tamed ? ", tamed" : "");
        }

        private static string Build(string name)
        {
            GameObject prefab = Prefab(name, "piece");
            if (prefab.GetComponent<Piece>() == null) { throw new CommandError(name + " is not a piece"); }
            Place(prefab, LocalPlayer.transform.position + new Vector3(0f, 0f, 2f));
            return "built " + name;
        }

        // A piece the player places, so it counts as player-built.
        private static GameObject Place(GameObject piecePrefab, Vector3 position)
        {
            GameObject placed = Object.Instantiate(piecePrefab, position, Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(ZNet.instance.GetUID());
            return placed;
        }

        private static Character FindCharacter(string name)
        {
            if (string.Equals(name, "player", StringComparison.OrdinalIgnoreCase)) { return LocalPlayer; }
            Character found = Nearest(Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.gameObject), name)?.GetComponent<Character>();
            return found ?? throw new CommandError("no creature " + name);
        }

        private static GameObject Nearest(IEnumerable<GameObject> candidates, string name)
        {
            return candidates.Where(go => go && string.Equals(Name(go), name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(go => (go.transform.position - LocalPlayer.transform.position).sqrMagnitude).FirstOrDefault();
        }

        // A hit with the attacker set goes through the target's own Damage, as a weapon's would.
        private static string Strike(Character attacker, string targetName, float amount, string typeName)
        {
            HitData.DamageType type = ParseName<HitData.DamageType>(typeName, "damage type");
            GameObject target = string.Equals(targetName, "player", StringComparison.OrdinalIgnoreCase) ? LocalPlayer.gameObject
                : Nearest(GameObject.Scene.Where(go => go.GetComponent<Character>() != null && !go.GetComponent<Character>().IsPlayer() || go.GetComponent<WearNTear>() != null || go.GetComponent<Destructible>() != null || go.GetComponent<TreeBase>() != null), targetName);
            if (target == null) { throw new CommandError("no target " + targetName); }
            HitData hit = new HitData { m_point = target.transform.position };
            hit.m_damage.Set(type, amount);
            hit.SetAttacker(attacker);
            float before = Health(target);
            Character character = target.GetComponent<Character>();
            if (character != null) { character.Damage(hit); }
            else if (target.GetComponent<WearNTear>() != null) { target.GetComponent<WearNTear>().Damage(hit); }
            else if (target.GetComponent<Destructible>() != null) { target.GetComponent<Destructible>().Damage(hit); }
            else { target.GetComponent<TreeBase>().Damage(hit); }
            string after = !target || character != null && character.IsDead() ? "dead" : Show(Health(target));
            return Name(attacker.gameObject) + " hit " + Name(target) + ": health " + Show(before) + " -> " + after;
        }

        private static float Health(GameObject go)
        {
            if (go.GetComponent<Character>() != null) { return go.GetComponent<Character>().GetHealth(); }
            if (go.GetComponent<WearNTear>() != null) { return go.GetComponent<WearNTear>().GetHealth(); }
            if (go.GetComponent<Destructible>() != null) { return go.GetComponent<Destructible>().GetHealth(); }
            return go.GetComponent<TreeBase>().GetHealth();
        }

        private static string Effect(string name)
        {
            StatusEffect se = ObjectDB.instance.m_StatusEffects.FirstOrDefault(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
            if (se == null) { throw new CommandError("unknown status effect " + name); }
            return LocalPlayer.GetSEMan().AddStatusEffect(se.NameHash()) == null ? se.name + " refused" : se.name + " added";
        }

        private static string Sail(string heading)
        {
            Object.Destroy(ship);
            ship = null;
            LocalPlayer.m_controlledShip = null;
            if (heading == "off") { return "left the helm"; }
            ship = new GameObject("Karve");
            ship.transform.rotation = Quaternion.Euler(0f, Number(heading), 0f);
            LocalPlayer.m_controlledShip = ship.AddComponent<Ship>();
            return "sailing at " + heading + " degrees";
        }

        private static string Status()
        {
            Player p = LocalPlayer;
            SEMan seman = p.GetSEMan();
            float walk = 1f;
            seman.ApplyStatusEffectSpeedMods(ref walk, Vector3.forward);
            Vector3 wind = EnvMan.instance.GetWindDir();
            double windDegrees = (Math.Atan2(wind.x, wind.z) * 180.0 / Math.PI + 360.0) % 360.0;
            StringBuilder text = new StringBuilder();
            text.Append("biome ").Append(p.GetCurrentBiome()).Append(", ground ").Append(ground).Append('\n');
            text.Append("equipped ").Append(Join(p.GetInventory().GetEquippedItems().Select(i => Name(i.m_dropPrefab)))).Append('\n');
            text.Append("effects ").Append(Join(seman.GetStatusEffects().Select(se => se.name))).Append('\n');
            text.Append("health ").Append(Show(p.GetHealth())).Append('/').Append(Show(p.GetMaxHealth())).Append('\n');
            text.Append("speed jog ").Append(Show(p.GetJogSpeedFactor())).Append(", run ").Append(Show(p.GetRunSpeedFactor())).Append(", walk ").Append(Show(walk)).Append('\n');
            text.Append("stamina ").Append(string.Join(", ", SEMan.StaminaActions.Select(a => a + " " + Show(seman.ModifyStamina(a, 10f))))).Append('\n');
            text.Append("skills Crafting ").Append(Show(p.GetSkills().GetSkillLevel(Skills.SkillType.Crafting))).Append(", Farming ").Append(Show(p.GetSkills().GetSkillLevel(Skills.SkillType.Farming))).Append('\n');
            text.Append("wind ").Append(windDegrees.ToString("0", Invariant));
            List<string> dropped = new List<string>();
            foreach (GameObject go in GameObject.Scene)
            {
                Character c = go.GetComponent<Character>();
                MonsterAI ai = go.GetComponent<MonsterAI>();
                string at = " at " + Show((go.transform.position - p.transform.position).magnitude) + " m";
                if (c != null && c != p)
                {
                    string target = ai == null ? "none" : ai.GetTargetCreature() != null ? Name(ai.GetTargetCreature().gameObject) : ai.GetStaticTarget() != null ? Name(ai.GetStaticTarget().gameObject) : "none";
                    string follow = ai != null && ai.GetFollowTarget() != null ? Name(ai.GetFollowTarget()) : "none";
                    text.Append("\ncreature ").Append(Name(go)).Append(at).Append(": health ").Append(Show(c.GetHealth())).Append('/').Append(Show(c.GetMaxHealth()))
                        .Append(", faction ").Append(c.GetFaction()).Append(", tamed ").Append(c.IsTamed() ? "yes" : "no").Append(", target ").Append(target).Append(", follow ").Append(follow);
                }
                else if (go.GetComponent<Piece>() != null || go.GetComponent<TreeBase>() != null)
                {
                    text.Append(go.GetComponent<Piece>() != null ? "\npiece " : "\ntree ").Append(Name(go)).Append(at).Append(": health ").Append(Show(Health(go)));
                }
                else if (go.GetComponent<ItemDrop>() != null || go.components.Count == 1) { dropped.Add(Name(go)); }
            }
            return text.Append("\ndropped ").Append(Join(dropped)).ToString();
        }

        private static string Join(IEnumerable<string> names)
        {
            string joined = string.Join(", ", names);
            return joined.Length == 0 ? "none" : joined;
        }
    }
}
