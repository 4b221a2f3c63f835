/*
 * Decides from a creature's prefab name and two flags whether that creature may be raised,
 * combining a fixed name set with prefix and substring tests. CanRaise rejects bosses, player
 * allies and any name that IsExcluded flags before it tries the set or the prefixes.
 */
using System;
using System.Collections.Generic;

namespace AllaRio.MasterRings
{
    internal static class RingCreatureRules
    {
        /// <summary>
        /// Lookups ignore case, so "draugr" is a member.
        /// </summary>
        private static readonly HashSet<string> Humanoids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Greyling","Greydwarf","Greydwarf_Elite","Greydwarf_Shaman",
            "Draugr","Draugr_Ranged","Draugr_Elite","Draugr_Ranged_Elite",
            "Fenring","Fenring_Cultist","Goblin","GoblinArcher","GoblinShaman",
            "Dverger","Dvergr","DvergerMage","DvergerMageFire","DvergerMageIce","DvergerMageSupport",
            "Skeleton","Skeleton_NoArcher","Skeleton_Poison","Skeleton_NoArcher_NoLoot",
            "Charred_Melee","Charred_Ranged","Charred_Mage","Charred_Twitcher","Charred_Twitcher_Summoned"
        };
        internal static bool IsGreydwarf(string prefab) => !string.IsNullOrEmpty(prefab) && (prefab.StartsWith("Greydwarf", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("Greyling", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// The "Skeleton" prefix alone is not enough; for example, "Skeleton_Charred" fails the
        /// Charred check.
        /// </summary>
        internal static bool IsDreadfulSkeleton(string prefab) => !string.IsNullOrEmpty(prefab) && prefab.StartsWith("Skeleton", StringComparison.OrdinalIgnoreCase) && !IsExcluded(prefab) && prefab.IndexOf("Charred", StringComparison.OrdinalIgnoreCase) < 0 && prefab.IndexOf("Scorched", StringComparison.OrdinalIgnoreCase) < 0;
        /// <summary>
        /// Null or empty names count as excluded, so CanRaise returns false before StartsWith could
        /// run on null; "Troll_Summoned" is excluded by substring.
        /// </summary>
        internal static bool IsExcluded(string prefab) => string.IsNullOrEmpty(prefab) || prefab.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("Brenna", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("Troll", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("GoblinBrute", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// The prefixes admit names outside the set, for example "Charred_Archer" or
        /// "DvergerMageStorm".
        /// </summary>
        internal static bool CanRaise(string prefab, bool boss, bool playerAlly) => !boss && !playerAlly && !IsExcluded(prefab) && (Humanoids.Contains(prefab) || IsDreadfulSkeleton(prefab) || prefab.StartsWith("Charred_", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("DvergerMage", StringComparison.OrdinalIgnoreCase));
    }
}
