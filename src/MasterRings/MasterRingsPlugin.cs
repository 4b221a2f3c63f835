/*
 * Registers five ring items, each with a biome status effect and, for four of them, a permanent
 * equip effect, plus their workbench recipes and localized texts, once the game's prefabs are
 * available. Update then runs several throttled jobs. For the local player it refreshes the cached
 * equipped ring and the ground-surface test, publishes ring flags to the player's ZDO and switches
 * the biome effects. For skeletons it finds unbound ones near a Dreadful Ring wearer, binds them
 * and kills them when their binding expires. Shared state lives in static dictionaries keyed by
 * Unity instance ID and in a MasterRingRuntimeCache component added to characters on demand. Other
 * clients read the per-character ZDO flags written here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using AllaRio.Common;
using UnityEngine;

namespace AllaRio.MasterRings
{
    /// <summary>
    /// Jotunn's network check requires every client and the server to have the mod, and compares
    /// versions down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class MasterRingsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string PluginGuid = "allario.masterrings";
        public const string PluginName = "Master Rings";
        public const string PluginVersion = "1.2.2";

        /// <summary>
        /// These names serve as the cloned prefab names, as keys into BiomeEffects, and as the
        /// ordinal match target for PrefabNameOf of an item's drop prefab.
        /// </summary>
        internal const string Meadows = "MR_MeadowsLordRing";
        internal const string Sylvian = "MR_SylvianRing";
        internal const string Dreadful = "MR_DreadfulRing";
        internal const string Wind = "MR_WindMasterRing";
        internal const string Lich = "MR_LichKingRing";
        /// <summary>
        /// IsMasterRing passes the possibly null result of RingPrefabOf straight in, and a HashSet
        /// of strings returns false for a null lookup.
        /// </summary>
        internal static readonly HashSet<string> MasterRingPrefabs = new HashSet<string>(StringComparer.Ordinal) { Meadows, Sylvian, Dreadful, Wind, Lich };
        /// <summary>
        /// Maps a skeleton's Unity instance ID to the local Time.time at which its binding ends.
        /// This holds only bindings made on this client, and it is both the fastest IsBoundSkeleton
        /// check and the fallback expiry.
        /// </summary>
        internal static readonly Dictionary<int, float> BoundSkeletons = new Dictionary<int, float>();
        /// <summary>
        /// Uses the same instance IDs as BoundSkeletons but also includes skeletons found through
        /// their ZDO flag, so ProcessBoundSkeletonExpiry can walk every known bound skeleton.
        /// </summary>
        internal static readonly Dictionary<int, Character> BoundSkeletonCharacters = new Dictionary<int, Character>();
        /// <summary>
        /// Keyed by file name without regard to case, so both the item icon and the effect icon are
        /// decoded at most once each.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        internal static MasterRingsPlugin Instance;
        /// <summary>
        /// The local ring cache is valid only while localRingCacheValid is set and
        /// cachedLocalPlayer is the same object that is asked about; Update clears it every 0.2
        /// seconds.
        /// </summary>
        private static Player cachedLocalPlayer;
        private static string cachedLocalRing;
        private static bool localRingCacheValid;
        /// <summary>
        /// cachedLocalSurface exists only so that a surface change is logged once rather than every
        /// check.
        /// </summary>
        private static string cachedLocalSurface = "Unknown";
        /// <summary>
        /// Refreshed every 0.2 seconds in Update and forced to false while no ring is active in its
        /// home biome; OnConstructedOrPath returns it for the local player.
        /// </summary>
        private static bool cachedLocalConstructedOrPath;
        /// <summary>
        /// The next* fields are Time.time deadlines that start at zero, so every job runs on the
        /// first Update.
        /// </summary>
        private float nextSkeletonScan;
        private float nextBoundExpiryScan;
        private float nextBoundDiscoveryScan;
        private float nextBiomeEffectCheck;
        private float nextExclusivityCheck;
        private float nextNecromancyCleanup;
        /// <summary>
        /// Filled by CreateRing; SetBiomeStatusEffect ignores any ring that has no entry here, such
        /// as before registration has run.
        /// </summary>
        internal static readonly Dictionary<string, StatusEffect> BiomeEffects = new Dictionary<string, StatusEffect>();
        /// <summary>
        /// Update compares this against the selected language and calls ApplyLocalization again
        /// when they differ.
        /// </summary>
        private static string appliedLanguage;
        /// <summary>
        /// Stays true until Awake replaces it with the config value, whose default is false.
        /// </summary>
        internal static bool DiagnosticsEnabled = true;

        /// <summary>
        /// These keys are written by whichever client owns the character or player, and are read by
        /// other clients in place of local state.
        /// </summary>
        internal const string BoundSkeletonZdoKey = "MR_BoundSkeleton";
        internal const string BoundSkeletonExpiryZdoKey = "MR_BoundSkeletonExpiry";
        internal const string LichSkeletonZdoKey = "MR_LichSkeleton";
        internal const string LichSkeletonDamageZdoKey = "MR_LichSkeletonDamage";
        internal const string SylvianAuraZdoKey = "MR_SylvianAura";
        internal const string LichEquippedZdoKey = "MR_LichEquipped";
        internal const string DreadfulEquippedZdoKey = "MR_DreadfulEquipped";

        /// <summary>
        /// Instance is set first so that DiagnosticLog works during the rest of startup. Ring
        /// registration is deferred to the vanilla-prefabs event because CreateRing clones the
        /// AmberPearl prefab.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DiagnosticsEnabled = Config.Bind("Diagnostics", "Enabled", false, "Enable detailed diagnostic messages for troubleshooting.").Value;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterRings;
            var harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            DreadfulWetImmunityPatch.Install(harmony);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Only messages starting with "[DIAG]" are dropped when diagnostics are off; any other
        /// message is logged whenever Instance exists. A null message passes the filter and is
        /// handed to LogInfo.
        /// </summary>
        internal static void DiagnosticLog(string message)
        {
            if (!DiagnosticsEnabled && message != null && message.StartsWith("[DIAG]", StringComparison.Ordinal)) { return; }

            if (Instance != null) { Instance.Logger.LogInfo(message); }
        }

        private void OnDestroy() { PrefabManager.OnVanillaPrefabsAvailable -= RegisterRings; }

        /// <summary>
        /// The handler unsubscribes itself first, so a later raise of the event cannot register the
        /// items twice. One try block covers all five rings, so an exception stops the remaining
        /// ones and is only logged.
        /// </summary>
        private void RegisterRings()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterRings;
            try
            {
                // The final integer is the required workbench level, rising from 1 for Meadows to
                // 5 for Lich. The Wind ring passes null as its fourth requirement, which
                // CreateRing drops.
                CreateRing(Meadows, "MeadowsLordRing.png", "MeadowsEffect.png", "$mr_meadows_name", "$mr_meadows_item", "$mr_meadows_effect_name", "$mr_meadows_effect", 1,
                    new RequirementConfig("TrophyEikthyr", 1, 0, true), new RequirementConfig("Tin", 4, 0, true), new RequirementConfig("Copper", 2, 0, true), new RequirementConfig("Amber", 2, 0, true));
                CreateRing(Sylvian, "SylvianRing.png", "BlackForestEffect.png", "$mr_sylvian_name", "$mr_sylvian_item", "$mr_sylvian_effect_name", "$mr_sylvian_effect", 2,
                    new RequirementConfig("TrophyTheElder", 1, 0, true), new RequirementConfig("Root", 4, 0, true), new RequirementConfig("Thistle", 1, 0, true), new RequirementConfig("Acorn", 4, 0, true));
                CreateRing(Dreadful, "DreadfulRing.png", "SwampEffect.png", "$mr_dread_name", "$mr_dread_item", "$mr_dread_effect_name", "$mr_dread_effect", 3,
                    new RequirementConfig("TrophyBonemass", 1, 0, true), new RequirementConfig("Ruby", 4, 0, true), new RequirementConfig("Obsidian", 10, 0, true), new RequirementConfig("BoneFragments", 10, 0, true), HitData.DamageType.Poison);
                CreateRing(Wind, "WindMasterRing.png", "MountainEffect.png", "$mr_wind_name", "$mr_wind_item", "$mr_wind_effect_name", "$mr_wind_effect", 4,
                    new RequirementConfig("TrophyDragonQueen", 1, 0, true), new RequirementConfig("AmberPearl", 1, 0, true), new RequirementConfig("SerpentScale", 12, 0, true), null, HitData.DamageType.Frost);
                CreateRing(Lich, "LichKingRing.png", "PlainsEffect.png", "$mr_lich_name", "$mr_lich_item", "$mr_lich_effect_name", "$mr_lich_effect", 5,
                    new RequirementConfig("TrophyGoblinKing", 1, 0, true), new RequirementConfig("GoblinTotem", 1, 0, true), new RequirementConfig("BlackMarble", 10, 0, true), new RequirementConfig("Wisp", 4, 0, true), HitData.DamageType.Fire);
                ApplyLocalization();
                LogRegistrationDiagnostics();
                Logger.LogInfo("All five Master Rings registered. Recipe IDs: TrophyGoblinKing, GoblinTotem, BlackMarble, Wisp; Lich Workbench level 5.");
            }
            catch (Exception ex) { Logger.LogError(ex); }
        }

        /// <summary>
        /// Logs the item value of AmberPearl next to each ring's value, which CreateRing sets to 0,
        /// and reports whether the material prefabs and the "Skeleton" prefab exist. It does
        /// nothing before ZNetScene exists.
        /// </summary>
        private void LogRegistrationDiagnostics()
        {
            if (ZNetScene.instance == null) { return; }

            GameObject pearlPrefab = ZNetScene.instance.GetPrefab("AmberPearl");
            ItemDrop pearl = pearlPrefab == null ? null : pearlPrefab.GetComponent<ItemDrop>();
            Logger.LogInfo("Trade invariant: vanilla AmberPearl value=" + (pearl == null ? "missing" : pearl.m_itemData.m_shared.m_value.ToString()));
            foreach (string ring in new[] { Meadows, Sylvian, Dreadful, Wind, Lich })
            {
                GameObject ringPrefab = ZNetScene.instance.GetPrefab(ring);
                ItemDrop ringDrop = ringPrefab == null ? null : ringPrefab.GetComponent<ItemDrop>();
                Logger.LogInfo("Trade invariant: " + ring + " value=" + (ringDrop == null ? "missing" : ringDrop.m_itemData.m_shared.m_value.ToString()));
            }
            foreach (string materialPrefab in new[] { "TrophyGoblinKing", "GoblinTotem", "BlackMarble", "Wisp", "Skeleton" })
            { Logger.LogInfo("Prefab check: " + materialPrefab + "=" + (ZNetScene.instance.GetPrefab(materialPrefab) == null ? "MISSING" : "OK")); }
        }

        /// <summary>
        /// Builds one ring from a clone of AmberPearl. Each ring gets a biome status effect stored
        /// in BiomeEffects, a permanent equip effect for all rings except Meadows, a CustomItem and
        /// a workbench recipe, all handed to Jotunn's ItemManager.
        /// </summary>
        private void CreateRing(string prefabName, string iconFile, string effectIconFile, string name, string desc, string effectName, string effectDesc,
            int stationLevel, RequirementConfig r1, RequirementConfig r2, RequirementConfig r3, RequirementConfig r4 = null, HitData.DamageType? resistance = null)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "AmberPearl");
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            // MemberwiseClone is protected, so it is called through reflection to give the clone a
            // shallow copy of SharedData. The assignments below then change that copy, while any
            // list or array inside it stays shared until it is replaced, as m_icons is when an
            // icon loads.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
            itemDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)clone.Invoke(itemDrop.m_itemData.m_shared, null);
            itemDrop.m_itemData.m_shared.m_name = name;
            itemDrop.m_itemData.m_shared.m_description = desc;
            // As a Utility item the ring takes the utility slot. It weighs 0.1, never stacks and
            // has a trade value of 0.
            itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            itemDrop.m_itemData.m_shared.m_weight = 0.1f;
            itemDrop.m_itemData.m_shared.m_maxStackSize = 1;
            itemDrop.m_itemData.m_shared.m_value = 0;
            Sprite icon = LoadEmbeddedIcon(iconFile);
            if (icon != null) { itemDrop.m_itemData.m_shared.m_icons = new Sprite[] { icon }; }
            // Every ring gets a biome effect. It is stored by prefab name so that
            // SetBiomeStatusEffect can look up its name hash later.
            SE_MasterRingBiome biome = ScriptableObject.CreateInstance<SE_MasterRingBiome>();
            biome.name = "SE_" + prefabName + "_Biome"; biome.m_name = effectName; biome.m_tooltip = effectDesc;
            Sprite effectIcon = LoadEmbeddedIcon(effectIconFile);
            // If the effect icon is missing, the effect falls back to the item icon, which may
            // also be null.
            biome.m_icon = effectIcon != null ? effectIcon : icon;
            CustomStatusEffect biomeEffect = new CustomStatusEffect(biome, false);
            ItemManager.Instance.AddStatusEffect(biomeEffect);
            BiomeEffects[prefabName] = biomeEffect.StatusEffect;
            // Dreadful, Wind and Lich get VeryResistant against poison, frost and fire
            // respectively, while Sylvian gets an empty modifier list. As m_equipStatusEffect, the
            // effect follows the game's equip state rather than the biome.
            if (prefabName == Sylvian || prefabName == Dreadful || prefabName == Wind || prefabName == Lich)
            {
                SE_Stats perm = ScriptableObject.CreateInstance<SE_Stats>();
                perm.name = "SE_" + prefabName + "_Permanent";
                perm.m_name = prefabName == Sylvian ? "$mr_sylvian_perm_name" : prefabName == Dreadful ? "$mr_dread_perm_name" : prefabName == Wind ? "$mr_wind_perm_name" : "$mr_lich_perm_name";
                perm.m_tooltip = prefabName == Sylvian ? "$mr_sylvian_perm" : prefabName == Dreadful ? "$mr_dread_perm" : prefabName == Wind ? "$mr_wind_perm" : "$mr_lich_perm";
                perm.m_icon = icon;
                perm.m_mods = new List<HitData.DamageModPair>();
                if (prefabName == Dreadful) { perm.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.VeryResistant }); }
                else if (prefabName == Wind) { perm.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant }); }
                else if (prefabName == Lich) { perm.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.VeryResistant }); }
                CustomStatusEffect permCustom = new CustomStatusEffect(perm, false);
                ItemManager.Instance.AddStatusEffect(permCustom);
                itemDrop.m_itemData.m_shared.m_equipStatusEffect = permCustom.StatusEffect;
            }
            CustomItem item = new CustomItem(prefab, false);
            ItemManager.Instance.AddItem(item);
            DiagnosticLog("MasterRing item registered: " + prefabName + ", value=" + itemDrop.m_itemData.m_shared.m_value + ", type=" + itemDrop.m_itemData.m_shared.m_itemType + ", world model source=AmberPearl");

            // r4 is skipped when null, so the Wind recipe has three requirements and the others
            // have four.
            List<RequirementConfig> requirements = new List<RequirementConfig> { r1, r2, r3 };
            if (r4 != null) { requirements.Add(r4); }
            // The station is piece_workbench at stationLevel. For example, the Lich ring needs
            // workbench level 5.
            CustomRecipe recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + prefabName, Item = prefabName, Amount = 1, CraftingStation = "piece_workbench", MinStationLevel = stationLevel,
                Requirements = requirements.ToArray()
            });
            ItemManager.Instance.AddRecipe(recipe);
        }

        /// <summary>
        /// Headless batch mode skips image loading and returns null, which leaves the cloned icons
        /// in place. Otherwise it takes the first manifest resource whose name ends in ".icons."
        /// plus the file name, ignoring case. A miss is not cached, so each later call for that
        /// file scans and warns again.
        /// </summary>
        private Sprite LoadEmbeddedIcon(string file)
        {
            if (Application.isBatchMode) { return null; }

            if (SpriteCache.TryGetValue(file, out Sprite cachedSprite)) { return cachedSprite; }

            string suffix = ".icons." + file;
            string resourceName = null;
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }
            if (resourceName == null)
            { Logger.LogWarning("Missing embedded icon: " + file); return null; }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // decoded image; passing true to LoadImage makes it non-readable afterwards.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(memoryStream.ToArray(), true);
                texture.name = file;
                // Files ending in "Effect.png" get point filtering and all others get bilinear
                // filtering. The sprite covers the whole texture with a centred pivot and 100
                // pixels per unit.
                texture.filterMode = file.EndsWith("Effect.png", StringComparison.OrdinalIgnoreCase) ? FilterMode.Point : FilterMode.Bilinear;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                SpriteCache[file] = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// Removes one trailing "(Clone)" suffix. For example, "Skeleton(Clone)" becomes
        /// "Skeleton", while "X(Clone)(Clone)" becomes "X(Clone)". A null object gives an empty
        /// string.
        /// </summary>
        internal static string PrefabNameOf(GameObject go)
        {
            if (go == null) { return string.Empty; }

            string actual = go.name ?? string.Empty;
            if (actual.EndsWith("(Clone)", StringComparison.Ordinal))
            { actual = actual.Substring(0, actual.Length - "(Clone)".Length); }
            return actual;
        }

        /// <summary>
        /// Only the local player is cached, so a call for another player changes nothing; null
        /// counts as a request to clear the cache.
        /// </summary>
        internal static void InvalidateLocalEquipmentCache(Player p)
        {
            if (p == null || p == Player.m_localPlayer)
            { localRingCacheValid = false; }
        }

        /// <summary>
        /// Remote players are resolved on every call. The local player's result is reused until the
        /// cache is invalidated or the player object changes. The result is the drop prefab name of
        /// whatever FindEquippedRing returns, or null when it returns nothing.
        /// </summary>
        internal static string EquippedMasterRing(Player p)
        {
            if (p == null) { return null; }

            if (p != Player.m_localPlayer)
            { return RingPrefabOf(MasterRingExclusivity.FindEquippedRing(p)); }

            if (!localRingCacheValid || cachedLocalPlayer != p)
            {
                cachedLocalPlayer = p;
                cachedLocalRing = RingPrefabOf(MasterRingExclusivity.FindEquippedRing(p));
                localRingCacheValid = true;
            }
            return cachedLocalRing;
        }

        /// <summary>
        /// The comparison is ordinal, and a player with no ring matches a null prefab because two
        /// nulls are equal.
        /// </summary>
        internal static bool HasRing(Player p, string prefab) { return string.Equals(EquippedMasterRing(p), prefab, StringComparison.Ordinal); }
        internal static string RingPrefabOf(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null ? PrefabNameOf(item.m_dropPrefab) : null; }
        internal static bool IsMasterRing(ItemDrop.ItemData item) { return MasterRingPrefabs.Contains(RingPrefabOf(item)); }
        /// <summary>
        /// A null player gives Heightmap.Biome.None, which matches no ring in CorrectBiome.
        /// </summary>
        internal static Heightmap.Biome Biome(Player p) { return p == null ? Heightmap.Biome.None : p.GetCurrentBiome(); }

        /// <summary>
        /// Each ring has exactly one home biome, and the biome must equal that value. Any other
        /// string, including null, gives false.
        /// </summary>
        internal static bool CorrectBiome(Player p, string ring)
        {
            Heightmap.Biome biome = Biome(p);
            return (ring == Meadows && biome == Heightmap.Biome.Meadows)
                || (ring == Sylvian && biome == Heightmap.Biome.BlackForest)
                || (ring == Dreadful && biome == Heightmap.Biome.Swamp)
                || (ring == Wind && biome == Heightmap.Biome.Mountain)
                || (ring == Lich && biome == Heightmap.Biome.Plains);
        }

        /// <summary>
        /// Returns the ring only while the wearer stands in its home biome; otherwise it returns
        /// null.
        /// </summary>
        internal static string EquippedBiomeRing(Player p)
        {
            string ring = EquippedMasterRing(p);
            return ring != null && CorrectBiome(p, ring) ? ring : null;
        }

        /// <summary>
        /// The local player gets the value cached by Update, which may be up to 0.2 seconds old.
        /// Other players are computed live on every call.
        /// </summary>
        internal static bool OnConstructedOrPath(Player p)
        {
            if (p == Player.m_localPlayer) { return cachedLocalConstructedOrPath; }

            return ComputeConstructedOrPath(p);
        }

        private static bool ComputeConstructedOrPath(Player p)
        {
            return ComputeConstructedOrPath(p, out _);
        }

        /// <summary>
        /// Returns true on a built piece or on a painted path, and surface names the case for the
        /// diagnostic log. The ground is the last collider the player stood on, or else whatever a
        /// 1.4 m downward ray hits when cast from 0.4 m above the feet, ignoring triggers and layer
        /// 2.
        /// </summary>
        private static bool ComputeConstructedOrPath(Player p, out string surface)
        {
            surface = "Unknown";
            if (p == null) { return false; }

            Collider ground = p.GetLastGroundCollider();
            Vector3 point = p.transform.position;
            if (ground == null && Physics.Raycast(p.transform.position + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.4f, ~4, QueryTriggerInteraction.Ignore)) { ground = hit.collider; point = hit.point; }
            if (ground == null) { return false; }
            // A Piece on the collider or any of its parents means built ground, and the paint mask
            // is not consulted.
            Piece piece = ground.GetComponentInParent<Piece>();
            if (piece != null) { surface = "Built:" + PrefabNameOf(piece.gameObject); return true; }
            Heightmap hm = ground.GetComponent<Heightmap>();
            if (hm == null) { hm = ground.GetComponentInParent<Heightmap>(); }
            if (hm == null) { surface = "Natural:" + ground.name; return false; }

            // The paint mask is sampled on a 3x3 grid at 1 m spacing, and the red (dirt) and blue
            // (paved) channels are averaged. For example, four fully paved samples give a blue
            // average of 4/9 ≈ 0.44, which exceeds 0.4, while three give 0.33, which does not.
            float dirt = 0f, paved = 0f; int samples = 0;
            for (int z = -1; z <= 1; z++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    Color color = hm.GetPaintMask(point + new Vector3(x, 0f, z));
                    dirt += color.r;
                    paved += color.b;
                    samples++;
                }
            }
            dirt /= samples;
            paved /= samples;
            // Paved is tested before dirt, so a spot above 0.4 in both channels reports "Paved".
            if (paved > 0.4f) { surface = "Paved"; return true; }
            if (dirt > 0.4f) { surface = "DirtPath"; return true; }
            surface = "Natural";
            return false;
        }

        /// <summary>
        /// Adds the cache component the first time a character is seen. The greydwarf and skeleton
        /// flags are derived once from the lowercased prefab name and reused after that.
        /// </summary>
        private static MasterRingRuntimeCache CacheOf(Character c)
        {
            if (c == null) { return null; }
            MasterRingRuntimeCache cache = c.GetComponent<MasterRingRuntimeCache>();
            if (cache == null) { cache = c.gameObject.AddComponent<MasterRingRuntimeCache>(); }
            if (!cache.KindInitialized)
            {
                string name = PrefabNameOf(c.gameObject).ToLowerInvariant();
                cache.Greydwarf = RingCreatureRules.IsGreydwarf(name);
                cache.Skeleton = RingCreatureRules.IsDreadfulSkeleton(name);
                cache.KindInitialized = true;
            }
            return cache;
        }

        internal static bool IsGreydwarf(Character c) { MasterRingRuntimeCache cache = CacheOf(c); return cache != null && cache.Greydwarf; }

        /// <summary>
        /// Not cached: each call lowercases the prefab name and checks whether it contains any of
        /// four substrings.
        /// </summary>
        internal static bool IsMeadowsAnimal(Character c)
        {
            if (c == null) { return false; }
            string name = PrefabNameOf(c.gameObject).ToLowerInvariant();
            return name.Contains("deer") || name.Contains("boar") || name.Contains("neck") || name.Contains("greyling");
        }

        internal static bool IsSkeleton(Character c) {
            MasterRingRuntimeCache cache = CacheOf(c);
            return cache != null && cache.Skeleton;
        }
        /// <summary>
        /// Prefers m_nViewOverride over the character's own ZNetView and returns the ZDO typed as
        /// object, or null when no valid view exists.
        /// </summary>
        internal static object CharacterZdo(Character c)
        {
            if (c == null) { return null; }
            // The tests use Unity's object truth test, so destroyed views count as missing as well
            // as null ones.
            ZNetView view = c.m_nViewOverride ? c.m_nViewOverride : c.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) { return null; }
            return view.GetZDO();
        }
        /// <summary>
        /// Setters do nothing and getters return the fallback when given anything that is not a
        /// ZDO, including null, so callers need no null checks.
        /// </summary>
        internal static void SetZdo(object zdo, string key, bool value) { if (zdo is ZDO z) { z.Set(key, value); } }
        internal static void SetZdo(object zdo, string key, long value) { if (zdo is ZDO z) { z.Set(key, value); } }
        internal static void SetZdo(object zdo, string key, float value) { if (zdo is ZDO z) { z.Set(key, value); } }
        internal static bool GetZdoBool(object zdo, string key, bool fallback) { return zdo is ZDO z ? z.GetBool(key, fallback) : fallback; }
        internal static long GetZdoLong(object zdo, string key, long fallback) { return zdo is ZDO z ? z.GetLong(key, fallback) : fallback; }
        internal static float GetZdoFloat(object zdo, string key, float fallback) { return zdo is ZDO z ? z.GetFloat(key, fallback) : fallback; }
        internal static bool IsPlayerAlly(Character c) => PlayerAlliance.IsPlayerAlly(c);

        /// <summary>
        /// Writes only the bound flag; the expiry and Lich keys are left unchanged.
        /// </summary>
        internal static void SetBoundSkeletonNetworkFlag(Character c, bool value)
        {
            SetZdo(CharacterZdo(c), BoundSkeletonZdoKey, value);
        }

        /// <summary>
        /// The check works in three tiers. An entry in BoundSkeletons means true; otherwise a
        /// cached answer younger than 0.25 seconds is used; otherwise the ZDO flag is read and
        /// cached for 0.25 seconds. This keeps per-frame callers from reading the ZDO each time.
        /// </summary>
        internal static bool IsBoundSkeleton(Character c)
        {
            if (c == null || !IsSkeleton(c)) { return false; }
            if (BoundSkeletons.ContainsKey(c.GetInstanceID())) { return true; }
            MasterRingRuntimeCache cache = CacheOf(c);
            if (cache != null && Time.time < cache.BoundValidUntil) { return cache.Bound; }
            bool result = GetZdoBool(CharacterZdo(c), BoundSkeletonZdoKey, false); if (cache != null) { cache.Bound = result; cache.BoundValidUntil = Time.time + 0.25f; }
            return result;
        }
        /// <summary>
        /// Reads the ZDO on every call without caching.
        /// </summary>
        internal static bool IsLichSkeleton(Character c) { return IsSkeleton(c) && GetZdoBool(CharacterZdo(c), LichSkeletonZdoKey, false); }
        /// <summary>
        /// Expiry is stored in network-time ticks so that all clients compare against the same
        /// clock. UTC ticks are used only while ZNet does not exist.
        /// </summary>
        internal static long NetworkNowTicks() { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks; }
        /// <summary>
        /// Only the owner binds. For example, with a duration of 30 the ZDO expiry becomes now plus
        /// 300,000,000 ticks, and the local fallback becomes Time.time plus 30. The Lich damage key
        /// is written only for Lich-raised skeletons.
        /// </summary>
        internal static void BindSkeleton(Character c, Player followPlayer, float duration, bool lichRaised, float lichDamage)
        {
            if (c == null || !c.IsOwner()) { return; }

            c.m_faction = Character.Faction.Players;
            object zdo = CharacterZdo(c);
            long expiryTicks = NetworkNowTicks() + TimeSpan.FromSeconds(duration).Ticks;
            if (zdo != null)
            {
                SetZdo(zdo, BoundSkeletonZdoKey, true);
                SetZdo(zdo, BoundSkeletonExpiryZdoKey, expiryTicks);
                SetZdo(zdo, LichSkeletonZdoKey, lichRaised);
                if (lichRaised) { SetZdo(zdo, LichSkeletonDamageZdoKey, lichDamage); }
            }
            BaseAI ai = c.GetBaseAI();
            if (ai != null && followPlayer != null)
            {
                // SetFollowTarget(GameObject) is looked up by reflection on the AI's runtime type,
                // and the follow step is skipped when no such method exists.
                MethodInfo follow = AccessTools.Method(ai.GetType(), "SetFollowTarget", new Type[] { typeof(GameObject) });
                if (follow != null) { follow.Invoke(ai, new object[] { followPlayer.gameObject }); }
            }
            BoundSkeletons[c.GetInstanceID()] = Time.time + duration;
            BoundSkeletonCharacters[c.GetInstanceID()] = c;
            // Setting BoundValidUntil to 0 discards any cached unbound answer, so once the local
            // entry is gone IsBoundSkeleton reads the ZDO again.
            MasterRingRuntimeCache cache = CacheOf(c); if (cache != null) { cache.BoundValidUntil = 0f; }
        }

        /// <summary>
        /// Returns 0 when the key is absent or the character has no valid ZDO.
        /// </summary>
        internal static float LichSkeletonDamage(Character c) { return GetZdoFloat(CharacterZdo(c), LichSkeletonDamageZdoKey, 0f); }

        /// <summary>
        /// Activating does nothing if the effect is already present. Otherwise it calls the first
        /// AddStatusEffect method that GetMethods yields whose first parameter is an int, passing
        /// the hash and then false, 0, 0f or null for the remaining parameters by type. If no such
        /// method exists, nothing is added. Deactivating removes the effect only when present.
        /// </summary>
        private static void SetBiomeStatusEffect(Player p, string ring, bool active)
        {
            if (p == null || !BiomeEffects.ContainsKey(ring)) { return; }
            int hash = BiomeEffects[ring].NameHash();
            SEMan man = p.GetSEMan();
            if (man == null) { return; }
            if (active)
            {
                if (man.HaveStatusEffect(hash)) { return; }
                foreach (MethodInfo method in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "AddStatusEffect") { continue; }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int)) { continue; }
                    object[] arguments = new object[parameters.Length];
                    arguments[0] = hash;
                    for (int argIndex = 1; argIndex < parameters.Length; argIndex++)
                    {
                        if (parameters[argIndex].ParameterType == typeof(bool)) { arguments[argIndex] = false; continue; }
                        if (parameters[argIndex].ParameterType == typeof(int)) { arguments[argIndex] = 0; continue; }
                        if (parameters[argIndex].ParameterType == typeof(float)) { arguments[argIndex] = 0f; continue; }
                        arguments[argIndex] = null;
                    }
                    method.Invoke(man, arguments);
                    return;
                }
                return;
            }
            if (man.HaveStatusEffect(hash)) { man.RemoveStatusEffect(hash, false); }
        }

        /// <summary>
        /// 400 is a squared distance, which is a 20 m radius. Because the comparison is &lt;=, a
        /// later player at an equal distance wins. The local player is checked directly, and others
        /// by their published Dreadful flag.
        /// </summary>
        internal static Player DreadfulWearerNear(Character skeleton)
        {
            Player best = null; float bestDistance = 400f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) { continue; }
                bool wearsRing = player == Player.m_localPlayer ? HasRing(player, Dreadful) : GetZdoBool(CharacterZdo(player), DreadfulEquippedZdoKey, false);
                if (!wearsRing) { continue; }
                float distance = (player.transform.position - skeleton.transform.position).sqrMagnitude;
                if (distance <= bestDistance) { best = player; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Each flag is written to the player's own ZDO so that other clients can read it with
        /// HasPublishedSylvianAura or HasPublishedLichRing.
        /// </summary>
        private static void PublishSylvianAura(Player p)
        {
            if (p == null) { return; }
            SetZdo(CharacterZdo(p), SylvianAuraZdoKey, HasRing(p, Sylvian));
        }

        private static void PublishLichEquipped(Player p)
        {
            SetZdo(CharacterZdo(p), LichEquippedZdoKey, HasRing(p, Lich));
        }

        /// <summary>
        /// The local player is answered directly. For other players the ZDO flag is cached for 0.2
        /// seconds, and HasPublishedLichRing below follows the same pattern.
        /// </summary>
        internal static bool HasPublishedSylvianAura(Player p)
        {
            if (p == null) { return false; }
            if (p == Player.m_localPlayer) { return HasRing(p, Sylvian); }
            MasterRingRuntimeCache cache = CacheOf(p); if (cache != null && Time.time < cache.AuraValidUntil) { return cache.Aura; }
            bool result = GetZdoBool(CharacterZdo(p), SylvianAuraZdoKey, false); if (cache != null) { cache.Aura = result; cache.AuraValidUntil = Time.time + 0.2f; }
            return result;
        }

        internal static bool HasPublishedLichRing(Player p)
        {
            if (p == null) { return false; }
            if (p == Player.m_localPlayer) { return HasRing(p, Lich); }
            MasterRingRuntimeCache cache = CacheOf(p); if (cache != null && Time.time < cache.LichRingValidUntil) { return cache.LichRing; }
            bool result = GetZdoBool(CharacterZdo(p), LichEquippedZdoKey, false); if (cache != null) { cache.LichRing = result; cache.LichRingValidUntil = Time.time + 0.2f; }
            return result;
        }

        /// <summary>
        /// At most one of the five effects is active, since only the ring that is in its home biome
        /// passes true; every other effect is removed.
        /// </summary>
        private void UpdateBiomeEffects(Player p)
        {
            if (p == null) { return; }
            string ring = EquippedBiomeRing(p);
            SetBiomeStatusEffect(p, Meadows, ring == Meadows);
            SetBiomeStatusEffect(p, Sylvian, ring == Sylvian);
            SetBiomeStatusEffect(p, Dreadful, ring == Dreadful);
            SetBiomeStatusEffect(p, Wind, ring == Wind);
            SetBiomeStatusEffect(p, Lich, ring == Lich);
        }

        /// <summary>
        /// The keys are copied first because entries are removed during the loop. Destroyed or dead
        /// characters are simply dropped. A binding expires when the ZDO expiry is set and has
        /// passed, or when this client's own Time.time fallback has passed.
        /// </summary>
        private void ProcessBoundSkeletonExpiry()
        {
            long now = NetworkNowTicks();
            List<int> ids = new List<int>(BoundSkeletonCharacters.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                if (!BoundSkeletonCharacters.TryGetValue(id, out Character c) || c == null || c.IsDead()) { BoundSkeletonCharacters.Remove(id); BoundSkeletons.Remove(id); continue; }
                long expiryTicks = GetZdoLong(CharacterZdo(c), BoundSkeletonExpiryZdoKey, 0L);
                bool localFallback = BoundSkeletons.TryGetValue(id, out float fallback) && Time.time >= fallback;
                bool expired = (expiryTicks > 0L && now >= expiryTicks) || localFallback;
                if (!expired) { continue; }
                BoundSkeletons.Remove(id);
                BoundSkeletonCharacters.Remove(id);
                MasterRingRuntimeCache cache = CacheOf(c);
                // The cached false answer covers the next 0.25 seconds, during which
                // IsBoundSkeleton returns false without reading the ZDO, since the local entry has
                // just been removed.
                if (cache != null) { cache.Bound = false; cache.BoundValidUntil = Time.time + 0.25f; }
                // Only the owner kills the skeleton, using 1,000,000 damage at its position; other
                // clients just stop tracking it.
                if (c.IsOwner() && !c.IsDead())
                {
                    bool wasLichSkeleton = IsLichSkeleton(c);
                    HitData killHit = new HitData();
                    killHit.m_damage.m_damage = 1000000f;
                    killHit.m_point = c.transform.position;
                    c.Damage(killHit);
                    if (wasLichSkeleton) { DiagnosticLog("Lich King: resurrected Skeleton expired after 30 seconds."); }
                }
            }
        }

        /// <summary>
        /// Picks up skeletons bound by other clients or before this client started tracking them,
        /// so that their expiry is also processed here.
        /// </summary>
        private void DiscoverBoundSkeletons()
        {
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && IsSkeleton(character) && IsBoundSkeleton(character)) { BoundSkeletonCharacters[character.GetInstanceID()] = character; }
        }

        /// <summary>
        /// All jobs are throttled by Time.time deadlines: the local-player refresh every 0.2 s,
        /// discovery every 1 s, expiry every 0.25 s, exclusivity every 0.5 s, cleanup every 10 s
        /// and the skeleton scan every 0.5 s. The scan's early return comes last so that it cannot
        /// skip the other jobs.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != null && Time.time >= nextBiomeEffectCheck) { nextBiomeEffectCheck = Time.time + 0.2f;
                if (Localization.instance != null && !string.Equals(appliedLanguage, Localization.instance.GetSelectedLanguage(), StringComparison.OrdinalIgnoreCase)) { ApplyLocalization(); }
                // The ring cache is cleared and refilled here, so later calls for the local player
                // reuse this result until the next refresh or invalidation.
                InvalidateLocalEquipmentCache(p); EquippedMasterRing(p);
                string surface;
                // Ground detection runs only while a ring is active in its home biome; otherwise
                // the surface reads "Inactive" and the cached flag is false.
                if (EquippedBiomeRing(p) == null) { surface = "Inactive"; cachedLocalConstructedOrPath = false; }
                else { cachedLocalConstructedOrPath = ComputeConstructedOrPath(p, out surface); }
                if (!string.Equals(cachedLocalSurface, surface, StringComparison.Ordinal))
                {
                    cachedLocalSurface = surface;
                    // speedBonus is logged as the inverse of the constructed-or-path result.
                    DiagnosticLog("[DIAG] GroundDetection surface=" + surface + " speedBonus=" + (!cachedLocalConstructedOrPath)
                        + " ring=" + (EquippedMasterRing(p) ?? "none") + " biome=" + Biome(p));
                }
                // The three ZDO flags are published before the biome effects are applied. All of
                // them use the ring cache refreshed above.
                PublishSylvianAura(p); PublishLichEquipped(p); SetZdo(CharacterZdo(p), DreadfulEquippedZdoKey, HasRing(p, Dreadful)); UpdateBiomeEffects(p);
            }
            if (Time.time >= nextBoundDiscoveryScan) { nextBoundDiscoveryScan = Time.time + 1f; DiscoverBoundSkeletons(); }
            if (Time.time >= nextBoundExpiryScan) { nextBoundExpiryScan = Time.time + 0.25f; ProcessBoundSkeletonExpiry(); }
            if (p != null && Time.time >= nextExclusivityCheck) { nextExclusivityCheck = Time.time + 0.5f; MasterRingExclusivity.Enforce(p); }
            if (Time.time >= nextNecromancyCleanup) { nextNecromancyCleanup = Time.time + 10f; LichNecromancy.CleanupExpired(); }
            if (Time.time < nextSkeletonScan) { return; }

            nextSkeletonScan = Time.time + 0.5f;
            // The scan binds owned, living, non-boss skeletons that are not already player allies
            // to the nearest Dreadful Ring wearer within 20 m, for 30 seconds and without Lich
            // damage. An exception is logged per skeleton so the rest of the scan continues. The
            // scan runs even when there is no local player.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !character.IsOwner() || character.IsDead() || character.IsBoss() || !IsSkeleton(character) || IsPlayerAlly(character)) { continue; }
                Player wearer = DreadfulWearerNear(character);
                if (wearer == null) { continue; }
                try { BindSkeleton(character, wearer, 30f, false, 0f); }
                catch (Exception exception) { Logger.LogWarning("Skeleton bind failed: " + exception.Message); }
            }
        }

        /// <summary>
        /// The selected language is recorded before AddWord is looked up, so a missing AddWord is
        /// not retried until the language changes. "French" in any case selects the French table,
        /// and every other language gets English. AddWord is found by reflection, and each key is
        /// added without the "$" that the item tokens carry.
        /// </summary>
        internal static void ApplyLocalization()
        {
            if (Localization.instance == null) { return; }
            appliedLanguage = Localization.instance.GetSelectedLanguage();
            Dictionary<string, string> words = string.Equals(appliedLanguage, "French", StringComparison.OrdinalIgnoreCase) ? French : English;
            MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord", new Type[] { typeof(string), typeof(string) });
            if (addWord == null)
            {
                if (Instance != null) { Instance.Logger.LogWarning("Localization.AddWord not found; Master Rings localization was not injected."); }
                return;
            }
            foreach (KeyValuePair<string, string> entry in words) { addWord.Invoke(Localization.instance, new object[] { entry.Key, entry.Value }); }
        }

        /// <summary>
        /// Has the same keys as English. Each key is a token from CreateRing without its leading
        /// "$".
        /// </summary>
        private static readonly Dictionary<string, string> French = new Dictionary<string, string>
        {
            { "mr_meadows_name", "Anneau du Seigneur des Prairies" }, { "mr_meadows_item", "Il régnait sans partage sur la Prairie" }, { "mr_meadows_effect_name", "Seigneur des Prairies" }, { "mr_meadows_effect", "Bonus actifs dans la Prairie:\n+10% de vitesse\n-10% de consommation d'endurance\n+20% de dégâts aux animaux\n+20 à la fabrication" },
            { "mr_sylvian_name", "Anneau Sylvestre" }, { "mr_sylvian_item", "La forêt refleurira" }, { "mr_sylvian_effect_name", "Forêt noire" }, { "mr_sylvian_effect", "Bonus actifs dans la Forêt noire:\n+10% de vitesse\n-10% de consommation d'endurance\n+20 à l'agriculture" }, { "mr_sylvian_perm_name", "Anneau Sylvestre" }, { "mr_sylvian_perm", "Vous faites parti de la forêt." },
            { "mr_dread_name", "Anneau d'Effroi" }, { "mr_dread_item", "Un royaume de vase et de boue" }, { "mr_dread_effect_name", "Marais" }, { "mr_dread_effect", "Bonus actifs dans les Marais:\n+10% de vitesse\n-10% de consommation d'endurance" }, { "mr_dread_perm_name", "Anneau d'Effroi" }, { "mr_dread_perm", "Insensible à l'humidité\nNécromancien" },
            { "mr_wind_name", "Anneau du Maître des Vents" }, { "mr_wind_item", "Le dernier souffle de la Reine des Dragons" }, { "mr_wind_effect_name", "Montagne" }, { "mr_wind_effect", "Bonus actifs dans la Montagne:\n+10% de vitesse\n-10% de consommation d'endurance" }, { "mr_wind_perm_name", "Maître des Vents" }, { "mr_wind_perm", "Le vent arrive toujours en poupe quand vous naviguez" },
            { "mr_lich_name", "Anneau du Roi-Liche" }, { "mr_lich_item", "Le vent souffle sur les plaines" }, { "mr_lich_perm_name", "Anneau du Roi-Liche" }, { "mr_lich_perm", "Très résistant au feu\nNécromancien" }, { "mr_lich_effect_name", "Plaines" }, { "mr_lich_effect", "Bonus actifs dans les plaines :\n+10% de vitesse\n-10% de consommation d'endurance\nInsensible au ralentissement du goudron" }
        };
        /// <summary>
        /// Used for every selected language other than French.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "mr_meadows_name", "Meadows Lord Ring" }, { "mr_meadows_item", "He ruled the Meadows without equal" }, { "mr_meadows_effect_name", "Lord of the Meadows" }, { "mr_meadows_effect", "Active bonuses in the Meadows:\n+10% movement speed\n-10% stamina consumption\n+20% damage to animals\n+20 Crafting" },
            { "mr_sylvian_name", "Sylvian Ring" }, { "mr_sylvian_item", "The forest will bloom again" }, { "mr_sylvian_effect_name", "Black Forest" }, { "mr_sylvian_effect", "Active bonuses in the Black Forest:\n+10% movement speed\n-10% stamina consumption\n+20 Farming" }, { "mr_sylvian_perm_name", "Sylvian Ring" }, { "mr_sylvian_perm", "You are part of the forest." },
            { "mr_dread_name", "Dreadful Ring" }, { "mr_dread_item", "A kingdom of slime and mud" }, { "mr_dread_effect_name", "Swamp" }, { "mr_dread_effect", "Active bonuses in the Swamp:\n+10% movement speed\n-10% stamina consumption" }, { "mr_dread_perm_name", "Dreadful Ring" }, { "mr_dread_perm", "Unaffected by wetness\nNecromancer" },
            { "mr_wind_name", "Wind Master Ring" }, { "mr_wind_item", "The Dragon Queen's last breath" }, { "mr_wind_effect_name", "Mountain" }, { "mr_wind_effect", "Active bonuses in the Mountains:\n+10% movement speed\n-10% stamina consumption" }, { "mr_wind_perm_name", "Master of Winds" }, { "mr_wind_perm", "The wind is always at your back when sailing" },
            { "mr_lich_name", "Lich King Ring" }, { "mr_lich_item", "The wind blows across the plains" }, { "mr_lich_perm_name", "Lich King Ring" }, { "mr_lich_perm", "Very resistant to fire\nNecromancer" }, { "mr_lich_effect_name", "Plains" }, { "mr_lich_effect", "Active bonuses in the Plains:\n+10% movement speed\n-10% stamina consumption\nImmune to tar slowdown" }
        };
    }
}
