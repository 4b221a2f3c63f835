/*
 * Harmony patches attach master-ring effects to the game's equip, movement, skill, damage,
 * status-effect, AI, building, tree and wind methods, and static helper classes keep per-instance
 * state between the patches. EquipItem and UnequipItem patches route through
 * MasterRingExclusivity, which tracks rings per player instance ID so that only one master ring
 * stays equipped. Lich raising is split into two steps: an ApplyDamage prefix records who dealt
 * each hit, and a CheckDeath prefix uses that record to spawn a bound Skeleton. The tree gift
 * works the same way: the RPC_Damage prefix marks a seed as pending, the SpawnLog prefix spends it
 * and the RPC_Damage postfix clears it. DreadfulWetImmunityPatch has no attribute and only takes
 * effect once Install is called with a Harmony instance.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AllaRio.MasterRings
{
    /// <summary>
    /// All state here is static and shared by every player, keyed by the Unity instance ID. The
    /// changing flag is set while this class unequips rings, so PrepareEquip and Enforce return at
    /// once if they are reached again during those calls.
    /// </summary>
    internal static class MasterRingExclusivity
    {
        private static bool changing;
        /// <summary>
        /// Holds the ring passed to the most recent PrepareEquip for each player. The entry stays
        /// even if the equip fails; FindEquippedRing and Enforce only honour it while that ring is
        /// still a candidate.
        /// </summary>
        private static readonly Dictionary<int, ItemDrop.ItemData> LastRequested = new Dictionary<int, ItemDrop.ItemData>();
        /// <summary>
        /// Holds rings recorded after a successful EquipItem and removed again on UnequipItem. It
        /// adds to the inventory's equipped list when looking for candidates.
        /// </summary>
        private static readonly Dictionary<int, List<ItemDrop.ItemData>> KnownEquipped = new Dictionary<int, List<ItemDrop.ItemData>>();

        /// <summary>
        /// The result has no duplicates. Rings from the inventory's equipped list come first, then
        /// recorded rings not already listed, so the last element is the most recently added one.
        /// </summary>
        private static List<ItemDrop.ItemData> GetCandidates(Player player)
        {
            var candidates = new List<ItemDrop.ItemData>();
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                if (MasterRingsPlugin.IsMasterRing(item) && !candidates.Contains(item))
                    candidates.Add(item);
            }

            if (KnownEquipped.TryGetValue(player.GetInstanceID(), out var known))
            {
                foreach (var item in known)
                {
                    // A recorded ring counts only while IsItemEquiped still reports it, so an
                    // entry that outlived its unequip is ignored.
                    if (item != null && player.IsItemEquiped(item) &&
                        MasterRingsPlugin.IsMasterRing(item) && !candidates.Contains(item))
                        candidates.Add(item);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Prefers the last requested ring while it is still equipped, and otherwise takes the last
        /// candidate. Example: candidates [A, B] with LastRequested = C, which has since been
        /// unequipped, returns B.
        /// </summary>
        internal static ItemDrop.ItemData FindEquippedRing(Player player)
        {
            if (player == null || player.GetInventory() == null) return null;
            var candidates = GetCandidates(player);
            if (candidates.Count == 0) return null;
            if (LastRequested.TryGetValue(player.GetInstanceID(), out var wanted) && candidates.Contains(wanted))
                return wanted;
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Runs in the EquipItem prefix, so every other master ring is taken off before the
        /// requested one goes on. This keeps at most one ring worn at a time.
        /// </summary>
        internal static void PrepareEquip(Player player, ItemDrop.ItemData requested)
        {
            if (changing || player == null || !MasterRingsPlugin.IsMasterRing(requested)) return;
            MasterRingsPlugin.InvalidateLocalEquipmentCache(player);
            LastRequested[player.GetInstanceID()] = requested;
            MasterRingsPlugin.DiagnosticLog("MasterRing equip requested: " + MasterRingsPlugin.RingPrefabOf(requested));
            // The finally block resets the guard even if UnequipItem throws. Without it, later
            // equips would stay blocked.
            changing = true;
            try
            {
                foreach (var old in GetCandidates(player))
                {
                    if (old == requested || !MasterRingsPlugin.IsMasterRing(old)) continue;
                    player.UnequipItem(old, false);
                    MasterRingsPlugin.DiagnosticLog("MasterRing exclusivity: unequipped " + MasterRingsPlugin.RingPrefabOf(old));
                }
            }
            finally { changing = false; }
        }

        /// <summary>
        /// Failed equips are ignored here, so KnownEquipped only gains rings the game actually
        /// equipped.
        /// </summary>
        internal static void RecordEquipped(Player player, ItemDrop.ItemData item, bool succeeded)
        {
            if (!succeeded || player == null || !MasterRingsPlugin.IsMasterRing(item)) return;
            MasterRingsPlugin.InvalidateLocalEquipmentCache(player);
            // Equipping the Dreadful ring clears any Wet effect already active.
            // DreadfulWetImmunityPatch only blocks new Wet effects from being added.
            if (string.Equals(MasterRingsPlugin.RingPrefabOf(item), MasterRingsPlugin.Dreadful, StringComparison.Ordinal))
            {
                var seManager = player.GetSEMan();
                if (seManager != null && seManager.HaveStatusEffect(SEMan.s_statusEffectWet))
                    seManager.RemoveStatusEffect(SEMan.s_statusEffectWet, false);
            }
            if (!KnownEquipped.TryGetValue(player.GetInstanceID(), out var list))
            {
                list = new List<ItemDrop.ItemData>();
                KnownEquipped[player.GetInstanceID()] = list;
            }
            if (!list.Contains(item)) list.Add(item);
        }

        /// <summary>
        /// Runs for every unequipped item, not only master rings. Removing an item that was never
        /// recorded does nothing, but the cache is still invalidated.
        /// </summary>
        internal static void RecordUnequipped(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return;
            MasterRingsPlugin.InvalidateLocalEquipmentCache(player);
            if (KnownEquipped.TryGetValue(player.GetInstanceID(), out var list)) list.Remove(item);
        }

        /// <summary>
        /// Repairs a state where more than one master ring is equipped, choosing which ring to keep
        /// the same way FindEquippedRing does. Example: candidates [A, B, C] with LastRequested = B
        /// unequips A and C; with no valid request, C is kept.
        /// </summary>
        internal static void Enforce(Player player)
        {
            if (changing || player == null || player.GetInventory() == null) return;
            var candidates = GetCandidates(player);
            // Zero or one candidate is already valid, so nothing is unequipped.
            if (candidates.Count <= 1) return;
            ItemDrop.ItemData keep = null;
            if (!LastRequested.TryGetValue(player.GetInstanceID(), out keep) || !candidates.Contains(keep))
                keep = candidates[candidates.Count - 1];
            changing = true;
            try
            {
                foreach (var candidate in candidates)
                {
                    if (candidate == keep) continue;
                    player.UnequipItem(candidate, false);
                    MasterRingsPlugin.DiagnosticLog("MasterRing invalid state repaired: unequipped " + MasterRingsPlugin.RingPrefabOf(candidate));
                }
            }
            finally { changing = false; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class MasterRingEquipPatch
    {
        /// <summary>
        /// Only players are handled; other humanoids equip items without any ring logic.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is Player player)
                MasterRingExclusivity.PrepareEquip(player, item);
        }

        /// <summary>
        /// __result is EquipItem's return value, and RecordEquipped uses it to tell whether the
        /// equip took effect.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__instance is Player player)
                MasterRingExclusivity.RecordEquipped(player, item, __result);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class MasterRingUnequipPatch
    {
        /// <summary>
        /// This postfix runs after every UnequipItem call on a player, including the calls
        /// PrepareEquip and Enforce make themselves.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is Player player)
                MasterRingExclusivity.RecordUnequipped(player, item);
        }
    }

    /// <summary>
    /// Writes at most one line per action name every 2 seconds. The multiplier text is a fixed
    /// string and is not computed from baseCost or finalCost.
    /// </summary>
    internal static class StaminaDiagnostics
    {
        private static readonly Dictionary<string, float> NextLog = new Dictionary<string, float>();
        internal static void Log(string action, float baseCost, float finalCost, Player player)
        {
            if (player == null || MasterRingsPlugin.Instance == null) return;
            // Example: a log at time 10 sets the next allowed time to 12, so a call at 11 returns
            // early and a call at 12 logs again.
            if (NextLog.TryGetValue(action, out float next) && Time.time < next) return;
            NextLog[action] = Time.time + 2f;
            string ring = MasterRingsPlugin.EquippedBiomeRing(player);
            MasterRingsPlugin.DiagnosticLog("[DIAG] STAMINA action=" + action +
                " baseCost=" + baseCost.ToString("0.###") +
                " finalCost=" + finalCost.ToString("0.###") +
                " ring=" + (ring ?? "none") +
                " biome=" + MasterRingsPlugin.Biome(player).ToString() +
                " multiplier=0.90");
        }
    }

    /// <summary>
    /// Resolves Player.GetJogSpeedFactor by name at patch time. The postfix raises the returned
    /// factor by 10% while EquippedBiomeRing is non-null and OnConstructedOrPath is false. Example:
    /// 1.0 becomes 1.1. The diagnostic timer is one static value shared by every player.
    /// </summary>
    [HarmonyPatch]
    internal static class JogSpeedPatch
    {
        private static float nextDiag;
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
        private static void Postfix(Player __instance, ref float __result)
        {
            if (MasterRingsPlugin.EquippedBiomeRing(__instance) != null && !MasterRingsPlugin.OnConstructedOrPath(__instance))
            {
                float before = __result;
                __result *= 1.10f;
                if (Time.time >= nextDiag && MasterRingsPlugin.Instance != null)
                {
                    nextDiag = Time.time + 2f;
                    MasterRingsPlugin.DiagnosticLog("[DIAG] Jog speed factor " + before.ToString("0.###") + " -> " + __result.ToString("0.###") + " (x1.10)");
                }
            }
        }
    }

    /// <summary>
    /// Applies the same 10% rule to Player.GetRunSpeedFactor, with its own 2-second diagnostic
    /// timer. Example: 1.5 becomes 1.65.
    /// </summary>
    [HarmonyPatch]
    internal static class RunSpeedPatch
    {
        private static float nextDiag;
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
        private static void Postfix(Player __instance, ref float __result)
        {
            if (MasterRingsPlugin.EquippedBiomeRing(__instance) != null && !MasterRingsPlugin.OnConstructedOrPath(__instance))
            {
                float before = __result;
                __result *= 1.10f;
                if (Time.time >= nextDiag && MasterRingsPlugin.Instance != null)
                {
                    nextDiag = Time.time + 2f;
                    MasterRingsPlugin.DiagnosticLog("[DIAG] Run speed factor " + before.ToString("0.###") + " -> " + __result.ToString("0.###") + " (x1.10)");
                }
            }
        }
    }

    /// <summary>
    /// The bonus is decided from Player.m_localPlayer, whichever Skills instance is queried. It
    /// adds a flat 20 levels, with no clamp here. Example: Crafting 15 with the Meadows ring in the
    /// correct biome returns 35.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    internal static class SkillPatch
    {
        private static void Postfix(Skills.SkillType skillType, ref float __result)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (skillType == Skills.SkillType.Crafting && MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Meadows) && MasterRingsPlugin.CorrectBiome(player, MasterRingsPlugin.Meadows))
                __result += 20f;
            if (skillType == Skills.SkillType.Farming && MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Sylvian) && MasterRingsPlugin.CorrectBiome(player, MasterRingsPlugin.Sylvian))
                __result += 20f;
        }
    }

    /// <summary>
    /// Returning false skips Character.Damage entirely when PlayerAlliance refuses the hit. That
    /// check runs before any damage rewrite, so blocked hits are never modified.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DamagePatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;
            var attacker = hit.GetAttacker();
            if (!AllaRio.Common.PlayerAlliance.AllowCharacterDamage(__instance, hit))
                return false;
            // For a Lich skeleton attacker, every damage type is reset and a single value is
            // placed in the generic m_damage field. This only happens when LichSkeletonDamage
            // returns more than zero; otherwise the hit keeps its own damage.
            if (MasterRingsPlugin.IsLichSkeleton(attacker)) { float wanted=MasterRingsPlugin.LichSkeletonDamage(attacker); if (wanted > 0f) { hit.m_damage=default(HitData.DamageTypes); hit.m_damage.m_damage=wanted; } }
            // Example: a 50-damage hit on a Meadows animal, from a player wearing the Meadows ring
            // in the correct biome, becomes 60 after Modify(1.20).
            if (attacker is Player player && MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Meadows) && MasterRingsPlugin.CorrectBiome(player, MasterRingsPlugin.Meadows) && MasterRingsPlugin.IsMeadowsAnimal(__instance))
                hit.m_damage.Modify(1.20f);
            return true;
        }
    }

    /// <summary>
    /// Patches StatusEffect.ModifySpeed and SE_Stats.ModifySpeed, each only if AccessTools finds
    /// it. For a player with the Lich ring in its correct biome, a prefix returning false skips the
    /// original method for the tared effect, so that effect no longer changes speed.
    /// </summary>
    [HarmonyPatch]
    internal static class LichTarSlowdownPatch
    {
        private static float nextDiag;
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var a = AccessTools.Method(typeof(StatusEffect), "ModifySpeed");
            var b = AccessTools.Method(typeof(SE_Stats), "ModifySpeed");
            if (a != null) yield return a;
            if (b != null) yield return b;
        }

        private static bool Prefix(StatusEffect __instance)
        {
            var player = __instance.m_character as Player;
            if (player == null || !MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Lich) || !MasterRingsPlugin.CorrectBiome(player, MasterRingsPlugin.Lich))
                return true;
            string objectName = (__instance.name ?? string.Empty).ToLowerInvariant();
            string displayName = (__instance.m_name ?? string.Empty).ToLowerInvariant();
            // Matches by exact object name, by display token, or by the object name containing
            // "tared". The contains test also catches names with extra text around that word.
            bool tared = objectName == "tared" || displayName == "$se_tared" || objectName.Contains("tared");
            if (tared && Time.time >= nextDiag)
            {
                nextDiag = Time.time + 2f;
                // The biome and result in this message are fixed text, not read from the current
                // state.
                MasterRingsPlugin.DiagnosticLog("[DIAG] TARED attempt LichKing=true biome=Plains result=slowdown-neutralized");
            }
            return !tared;
        }
    }

    /// <summary>
    /// Keeps one DeathContext per victim instance ID. Each damage application overwrites it, and
    /// TryRaise consumes it at the death check. Records older than 30 seconds, or whose killer has
    /// been destroyed, are dropped by CleanupExpired.
    /// </summary>
    internal static class LichNecromancy
    {
        private sealed class DeathContext
        {
            internal Player Killer;
            internal float VictimMaxHealth;
            internal Vector3 DeathPoint;
            internal string VictimPrefab;
            internal float CapturedAt;
        }
        private static readonly Dictionary<int, DeathContext> LastDamage = new Dictionary<int, DeathContext>();
        /// <summary>
        /// A disqualifying hit removes any earlier record. Only the attacker of the most recent hit
        /// can therefore raise the victim.
        /// </summary>
        internal static void RecordDamage(Character victim, HitData hit)
        {
            if (victim == null || hit == null) return;
            int key = victim.GetInstanceID();
            string prefab = MasterRingsPlugin.PrefabNameOf(victim.gameObject);
            var killer = hit.GetAttacker() as Player;
            // Only a player wearing the published Lich ring qualifies. Bosses and player allies,
            // such as players and tamed creatures, are screened out by CanRaise.
            if (!RingCreatureRules.CanRaise(prefab, victim.IsBoss(), MasterRingsPlugin.IsPlayerAlly(victim))
                || killer == null || !MasterRingsPlugin.HasPublishedLichRing(killer))
            { LastDamage.Remove(key); return; }
            LastDamage[key] = new DeathContext {
                Killer = killer,
                VictimMaxHealth = victim.GetMaxHealth(),
                DeathPoint = victim.transform.position,
                VictimPrefab = prefab,
                CapturedAt = Time.time
            };
        }
        /// <summary>
        /// Expired keys are gathered first and removed afterwards, because removing entries while
        /// enumerating the Dictionary would throw.
        /// </summary>
        internal static void CleanupExpired()
        {
            if (LastDamage.Count == 0) return;
            var expired = new List<int>();
            foreach (var kv in LastDamage)
                if (Time.time - kv.Value.CapturedAt > 30f || kv.Value.Killer == null) expired.Add(kv.Key);
            for (int i = 0; i < expired.Count; i++) LastDamage.Remove(expired[i]);
        }
        private static bool AbsoluteExclusion(string prefab) => RingCreatureRules.IsExcluded(prefab);
        /// <summary>
        /// Maps the biome of the death point to skeleton damage. Example: a death in the Swamp
        /// gives 55. Meadows, Ocean and any biome not listed give 15.
        /// </summary>
        private static float DamageForBiome(Heightmap.Biome biome)
        {
            if (biome == Heightmap.Biome.BlackForest) return 35f;
            if (biome == Heightmap.Biome.Swamp) return 55f;
            if (biome == Heightmap.Biome.Mountain) return 75f;
            if (biome == Heightmap.Biome.Plains) return 95f;
            if (biome == Heightmap.Biome.Mistlands) return 115f;
            if (biome == Heightmap.Biome.AshLands) return 135f;
            return 15f;
        }
        /// <summary>
        /// Runs in the CheckDeath prefix. It acts only on characters this client owns that have no
        /// health left, and the record is removed first so each death gets one attempt.
        /// </summary>
        internal static void TryRaise(Character victim)
        {
            if (victim == null || victim.GetHealth() > 0f || !victim.IsOwner()) return;
            if (!LastDamage.TryGetValue(victim.GetInstanceID(), out var damaged)) return;
            LastDamage.Remove(victim.GetInstanceID());
            bool absolute = AbsoluteExclusion(damaged.VictimPrefab);
            // The whitelist and ring checks are repeated here because the victim or killer may
            // have changed since the damage was recorded. The exclusion result is only written to
            // the log.
            bool whitelistAllowed = RingCreatureRules.CanRaise(damaged.VictimPrefab, victim.IsBoss(), MasterRingsPlugin.IsPlayerAlly(victim));
            string killerName = damaged.Killer == null ? "none" : damaged.Killer.GetPlayerName();
            bool ringEligible = damaged.Killer != null && MasterRingsPlugin.HasPublishedLichRing(damaged.Killer);
            MasterRingsPlugin.DiagnosticLog("Lich King death: victim=" + damaged.VictimPrefab + ", whitelist=" + whitelistAllowed + ", excluded=" + absolute + ", killer=" + killerName + ", ring=" + ringEligible);
            if (!whitelistAllowed || !ringEligible) return;
            var zdo = MasterRingsPlugin.CharacterZdo(victim);
            // The MR_LichRaised flag on the character's ZDO stops repeated CheckDeath calls from
            // raising the same victim twice. It is set before spawning, so a failed spawn is not
            // retried.
            if (zdo == null || MasterRingsPlugin.GetZdoBool(zdo, "MR_LichRaised", false)) return;
            MasterRingsPlugin.SetZdo(zdo, "MR_LichRaised", true);
            var biome = Heightmap.FindBiome(damaged.DeathPoint);
            float skeletonDamage = DamageForBiome(biome);
            var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("Skeleton");
            if (prefab == null) { MasterRingsPlugin.DiagnosticLog("Lich King spawn failed: vanilla prefab Skeleton was not found."); return; }
            // Spawns 0.1 above the death point.
            var spawned = UnityEngine.Object.Instantiate(prefab, damaged.DeathPoint + Vector3.up * 0.1f, Quaternion.identity);
            var skeleton = spawned == null ? null : spawned.GetComponent<Character>();
            if (skeleton == null) { MasterRingsPlugin.DiagnosticLog("Lich King spawn failed: spawned Skeleton has no Character component."); return; }
            // Gives the skeleton the victim's max health, with a floor of 1. Example: a victim
            // with max health 0 yields a skeleton with 1 HP.
            float maxHealth = Mathf.Max(1f, damaged.VictimMaxHealth);
            skeleton.SetMaxHealth(maxHealth);
            skeleton.SetHealth(maxHealth);
            MasterRingsPlugin.BindSkeleton(skeleton, damaged.Killer, 30f, true, skeletonDamage);
            MasterRingsPlugin.DiagnosticLog("Lich King raised Skeleton: victim=" + damaged.VictimPrefab + ", biome=" + biome.ToString() + ", maxHP=" + maxHealth.ToString("0.##") + ", damage=" + skeletonDamage.ToString("0.##") + ", duration=30s");
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class LichFatalHitCapturePatch
    {
        /// <summary>
        /// Recording in the ApplyDamage prefix captures the attacker before health drops and
        /// CheckDeath runs.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit) { LichNecromancy.RecordDamage(__instance, hit); }
    }

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    internal static class LichDeathPatch
    {
        private static void Prefix(Character __instance) { LichNecromancy.TryRaise(__instance); }
    }

    /// <summary>
    /// Is applied by calling Install, not through a HarmonyPatch attribute. Install patches every
    /// SEMan instance method named AddStatusEffect that returns StatusEffect and takes a string or
    /// int first. Each overload is patched separately, so one failure is logged and the others
    /// still get the prefix.
    /// </summary>
    internal static class DreadfulWetImmunityPatch
    {
        private static readonly Dictionary<int, float> NextDiagnostic = new Dictionary<int, float>();

        internal static void Install(Harmony harmony)
        {
            var prefix = typeof(DreadfulWetImmunityPatch).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
            int installed = 0;
            foreach (var method in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "AddStatusEffect" || method.ReturnType != typeof(StatusEffect)) continue;
                var parameters = method.GetParameters();
                if (parameters.Length == 0) continue;
                Type first = parameters[0].ParameterType;
                if (first != typeof(string) && first != typeof(int)) continue;
                try { harmony.Patch(method, prefix: new HarmonyMethod(prefix)); installed++; }
                catch (Exception ex) { MasterRingsPlugin.DiagnosticLog("Dreadful Wet immunity skipped incompatible overload: " + ex.Message); }
            }
            MasterRingsPlugin.DiagnosticLog("Dreadful Wet immunity installed on " + installed + " AddStatusEffect overload(s).");
        }

        /// <summary>
        /// Reading the arguments through __args lets this one prefix serve overloads with different
        /// signatures. An int argument is compared with the Wet hash, a string with "Wet" using an
        /// ordinal comparison; null or any other type lets the call through.
        /// </summary>
        private static bool Prefix(object[] __args, Character ___m_character, ref StatusEffect __result)
        {
            if (__args == null || __args.Length == 0) return true;
            object requested = __args[0];
            if (requested is int hash ? hash != SEMan.s_statusEffectWet : !string.Equals(requested as string, "Wet", StringComparison.Ordinal))
                return true;
            if (!(___m_character is Player player) || !MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Dreadful)) return true;
            // Returning false with __result set to null skips the original method, so the caller
            // gets no status effect.
            __result = null;
            int key = player.GetInstanceID();
            // Logs at most once every 10 seconds for each player.
            if (!NextDiagnostic.TryGetValue(key, out float next) || Time.time >= next)
            {
                NextDiagnostic[key] = Time.time + 10f;
                MasterRingsPlugin.DiagnosticLog("[DIAG] WET attempt Dreadful=true result=blocked");
            }
            return false;
        }
    }

    /// <summary>
    /// TargetMethod picks the first BaseAI method named IsEnemy that returns bool and takes two
    /// Character parameters, static or instance. The postfix only turns an existing true into
    /// false, when PlayerAlliance.AreAllies says the two are allies.
    /// </summary>
    [HarmonyPatch]
    internal static class GreydwarfPeacePatch
    {
        private const float AuraRadius = 100f;
        /// <summary>
        /// Equals AuraRadius squared. Comparing sqrMagnitude against it avoids a square root.
        /// </summary>
        private const float AuraRadiusSqr = 10000f;

        private static MethodBase TargetMethod()
        {
            foreach (var method in typeof(BaseAI).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != "IsEnemy" || method.ReturnType != typeof(bool)) continue;
                var p = method.GetParameters();
                if (p.Length == 2 && p[0].ParameterType == typeof(Character) && p[1].ParameterType == typeof(Character))
                    return method;
            }
            return null;
        }

        /// <summary>
        /// True when any player with HasPublishedSylvianAura is within 100 units. Example: a player
        /// 80 units away gives 6400, which is at most 10000, so the greydwarf is covered.
        /// </summary>
        internal static bool SylvianAuraCovers(Character greydwarf)
        {
            if (greydwarf == null) return false;
            var players = Player.GetAllPlayers();
            if (players == null) return false;
            var point = greydwarf.transform.position;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || !MasterRingsPlugin.HasPublishedSylvianAura(player)) continue;
                if ((player.transform.position - point).sqrMagnitude <= AuraRadiusSqr) return true;
            }
            return false;
        }

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null) return;
            if (AllaRio.Common.PlayerAlliance.AreAllies(a, b))
                __result = false;
        }
    }

    internal static class AlliedBuildingPeace
    {
        /// <summary>
        /// Players themselves are excluded, so only non-player characters that PlayerAlliance
        /// counts as player allies qualify.
        /// </summary>
        internal static bool IsAlly(Character character)
        {
            return character != null && !character.IsPlayer() && AllaRio.Common.PlayerAlliance.IsPlayerAlly(character);
        }

        /// <summary>
        /// Searches the component and its parents for a Piece, so a collider on a child object
        /// still resolves to its building piece.
        /// </summary>
        internal static bool IsPlayerBuilding(Component component)
        {
            if (component == null) return false;
            var piece = component.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        internal static bool AllowDamage(Component building, HitData hit)
        {
            return AllaRio.Common.PlayerAlliance.AllowBuildingDamage(building, hit);
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new Type[] { typeof(StaticTarget) })]
    internal static class AlliedBuildingSelectionPatch
    {
        // __0 is the StaticTarget argument. Allied AI reports that it cannot see player-placed
        // buildings, so it never picks them as targets.
        private static bool Prefix(BaseAI __instance, StaticTarget __0, ref bool __result)
        {
            if (!AlliedBuildingPeace.IsAlly(__instance.GetComponent<Character>()) ||
                !AlliedBuildingPeace.IsPlayerBuilding(__0))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class AlliedBuildingTargetPatch
    {
        /// <summary>
        /// Clears a player building that an allied monster already holds as its target before
        /// UpdateTarget runs, so the AI drops it.
        /// </summary>
        private static void Prefix(MonsterAI __instance, ref StaticTarget ___m_targetStatic)
        {
            if (AlliedBuildingPeace.IsAlly(__instance.GetComponent<Character>()) &&
                AlliedBuildingPeace.IsPlayerBuilding(___m_targetStatic))
                ___m_targetStatic = null;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class AlliedBuildingDamagePatch
    {
        /// <summary>
        /// Returning false skips WearNTear.Damage when PlayerAlliance refuses the hit.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return AlliedBuildingPeace.AllowDamage(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class AlliedBuildingNetworkDamagePatch
    {
        /// <summary>
        /// RPC_Damage applies the same check, so damage arriving through the network handler is
        /// gated as well as direct Damage calls.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return AlliedBuildingPeace.AllowDamage(__instance, hit);
        }
    }

    /// <summary>
    /// Pending maps a tree's instance ID to a seed prefab. An entry exists only between the
    /// RPC_Damage prefix and postfix, so only a SpawnLog reached inside that window receives a
    /// seed.
    /// </summary>
    internal static class SylvianTreeGift
    {
        private static readonly Dictionary<int, string> Pending = new Dictionary<int, string>();
        /// <summary>
        /// Tests the lowercased prefab name in a fixed order, and the first substring that matches
        /// wins. A tree with no match returns null and gives no gift.
        /// </summary>
        internal static string WantedSeedPrefab(TreeBase tree)
        {
            if (tree == null) return null;
            string p = MasterRingsPlugin.PrefabNameOf(tree.gameObject).ToLowerInvariant();
            if (p.Contains("beech")) return "BeechSeeds";
            if (p.Contains("birch")) return "BirchSeeds";
            if (p.Contains("oak")) return "Acorn";
            if (p.Contains("fir")) return "FirCone";
            if (p.Contains("pine")) return "PineCone";
            return null;
        }
        internal static void BeginHit(TreeBase tree, HitData hit)
        {
            if (tree == null) return;
            int key = tree.GetInstanceID();
            // Clears any earlier pending entry first, so a hit by a player without the aura cannot
            // inherit a seed from an earlier hit.
            Pending.Remove(key);
            if (hit == null) return;
            string seed = WantedSeedPrefab(tree);
            if (seed == null) return;
            var player = hit.GetAttacker() as Player;
            if (player == null || !MasterRingsPlugin.HasPublishedSylvianAura(player)) return;
            Pending[key] = seed;
        }
        internal static void EndHit(TreeBase tree) { if (tree != null) Pending.Remove(tree.GetInstanceID()); }
        /// <summary>
        /// Removing the entry before spawning means later SpawnLog calls during the same hit get no
        /// further seed. The seed appears 0.5 above the tree's position. Exceptions are caught so
        /// that a failed gift does not escape into the original SpawnLog.
        /// </summary>
        internal static void OnSpawnLog(TreeBase tree)
        {
            if (tree == null) return;
            int key = tree.GetInstanceID();
            if (!Pending.TryGetValue(key, out string seedPrefab)) return;
            Pending.Remove(key); // spawn exactly one replacement for one actual log spawn
            try
            {
                if (ZNetScene.instance == null) return;
                var prefab = ZNetScene.instance.GetPrefab(seedPrefab);
                if (prefab == null)
                {
                    MasterRingsPlugin.DiagnosticLog("Sylvian seed prefab not found: " + seedPrefab);
                    return;
                }
                var point = tree.transform.position + Vector3.up * 0.5f;
                UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                MasterRingsPlugin.DiagnosticLog("Sylvian tree gift on SpawnLog: " + seedPrefab + " from " + MasterRingsPlugin.PrefabNameOf(tree.gameObject));
            }
            catch (Exception ex) { MasterRingsPlugin.DiagnosticLog("Sylvian SpawnLog gift: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class SylvianTreeHitPatch
    {
        /// <summary>
        /// __1 is RPC_Damage's second parameter, taken by position, which carries the HitData.
        /// </summary>
        private static void Prefix(TreeBase __instance, HitData __1) { SylvianTreeGift.BeginHit(__instance, __1); }
        private static void Postfix(TreeBase __instance) { SylvianTreeGift.EndHit(__instance); }
    }

    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    internal static class SylvianTreeSpawnLogPatch
    {
        private static void Prefix(TreeBase __instance) { SylvianTreeGift.OnSpawnLog(__instance); }
    }

    /// <summary>
    /// While the local player wears the Wind ring and controls a ship, the wind direction is
    /// replaced by the ship's flattened forward vector, turned by a wobble of at most ±30 degrees.
    /// The result is a unit vector.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
    internal static class WindPatch
    {
        private static void Postfix(ref Vector3 __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || !MasterRingsPlugin.HasRing(player, MasterRingsPlugin.Wind)) return;
            var ship = player.GetControlledShip();
            if (ship == null) return;
            Vector3 forward = ship.transform.forward; forward.y = 0f;
            // Skips ships whose flattened forward vector is shorter than 0.1 (squared length below
            // 0.01), so that a near-zero vector is never normalized.
            if (forward.sqrMagnitude < .01f) return;
            // Two sine waves with periods of about 52 and 134 seconds and amplitudes of 20 and 10
            // degrees. Example: at Time.time = 0 the wobble is 0, so the wind points straight
            // along the bow.
            float wobble = Mathf.Sin(Time.time * 0.12f) * 20f + Mathf.Sin(Time.time * 0.047f) * 10f;
            __result = Quaternion.Euler(0f, wobble, 0f) * forward.normalized;
        }
    }
}
