// Stand-in for Jotunn, the modding library the plug-in registers its items through: the configs and
// entities it builds, the prefab and item managers, and the network compatibility attribute.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// The fixReference argument is ignored here. In Jotunn, passing true asks it to swap mock
        /// references in the prefab for the game's real prefabs.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; ItemDrop = itemPrefab.GetComponent<ItemDrop>(); }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig) { Config = recipeConfig; }
        public RecipeConfig Config { get; }
        public Recipe Recipe { get; internal set; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised by the stand-in game once the game's prefabs exist.
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        // Copies the named ZNetScene prefab under the new name. The copy is itself a prefab: it is
        // kept out of the world and its Awake does not run.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ZNetScene.instance?.GetPrefab(baseName);
            if (original == null) { Log("Warning", "Could not clone " + baseName + ": prefab not found"); return null; }
            return original.Copy(name, false);
        }

        internal static void Log(string level, string message) { Console.Out.WriteLine("[" + level + ":Jotunn] " + message); }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public readonly List<CustomItem> Items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            // The item goes into ObjectDB and ZNetScene at once, with no check for a duplicate or
            // invalid item, and the call always returns true. Jotunn's AddItem rejects a duplicate
            // or invalid item with false and adds the item to the game's databases later, when
            // ObjectDB loads.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.AddPrefab(customItem.ItemPrefab);
            Items.Add(customItem);
            return true;
        }

        // The recipe's item, station and requirements are looked up by name, as the game's own
        // recipes hold them.
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            RecipeConfig config = customRecipe.Config;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = config.Name;
            recipe.m_item = ObjectDB.instance.GetItemPrefab(config.Item)?.GetComponent<ItemDrop>();
            recipe.m_amount = config.Amount;
            recipe.m_craftingStation = ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_minStationLevel = config.MinStationLevel;
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements)
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(requirement.Item)?.GetComponent<ItemDrop>();
                if (item == null) { Log("Warning", "Recipe " + config.Name + ": item " + requirement.Item + " not found"); continue; }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = requirement.Amount, m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover });
            }
            recipe.m_resources = resources.ToArray();
            if (recipe.m_item == null) { Log("Warning", "Recipe " + config.Name + ": item " + config.Item + " not found"); return false; }
            customRecipe.Recipe = recipe;
            ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }

        private static void Log(string level, string message) { PrefabManager.Log(level, message); }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; EnforceSameVersion = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
