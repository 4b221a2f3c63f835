/*
 * Decides whether a hit may land, so that the player's side (players, tames, player factions,
 * flagged companions or bound skeletons, and Greydwarfs or Greylings near a player with the aura
 * flag) cannot hurt each other or player-built pieces. Harmony prefixes on the damage methods of
 * Character and Destructible call the Allow methods. Those methods rely on IsPlayerAlly. A false
 * result drops the hit.
 */
using HarmonyLib;
using AllaRio.Common;
using UnityEngine;

namespace AllaRio.Common
{
    internal static class PlayerAlliance
    {
        /// <summary>
        /// The cheap checks come first and the scan over all players comes last. A Greydwarf's ally
        /// status is not stored, so it can change as players move or die.
        /// </summary>
        internal static bool IsPlayerAlly(Character character)
        {
            if (!character)
            {
                return false;
            }

            if (character.IsPlayer() || character.IsTamed() || character.GetFaction() == Character.Faction.Players || character.GetFaction() == Character.Faction.PlayerSpawned)
            {
                return true;
            }

            // The override view, when set, is preferred, so the flags are read from the ZDO that
            // actually backs this character.
            ZNetView view = character.m_nViewOverride ? character.m_nViewOverride : character.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null && (zdo.GetBool("AllaRio.Companion.Alpha") || zdo.GetBool("MR_BoundSkeleton")))
            {
                return true;
            }

            // The prefix test ignores case. For example, "Greydwarf_Elite" goes on to the player
            // scan, while "Troll" returns false here.
            string prefabName = Utils.GetPrefabName(character.gameObject);
            if (!prefabName.StartsWith("Greydwarf", System.StringComparison.OrdinalIgnoreCase)
                && !prefabName.StartsWith("Greyling", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead())
                {
                    continue;
                }

                // Comparing the squared distance with 10000 means a 100-unit radius without a
                // square root. A player 120 units away gives 14400 and is skipped.
                if ((player.transform.position - character.transform.position).sqrMagnitude > 10000f)
                {
                    continue;
                }

                ZNetView playerView = player.GetComponent<ZNetView>();
                if (playerView && playerView.IsValid() && playerView.GetZDO().GetBool("MR_SylvianAura"))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool AreAllies(Character a, Character b)
        {
            // Both sides must qualify. A player hitting their tame matches, but a wild creature
            // hitting anything does not.
            return IsPlayerAlly(a) && IsPlayerAlly(b);
        }

        /// <summary>
        /// True lets the hit through. A hit with no attacker, no target, or player against player
        /// is never blocked here.
        /// </summary>
        internal static bool AllowCharacterDamage(Character target, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (!attacker || !target || attacker.IsPlayer() && target.IsPlayer())
            {
                return true;
            }

            // A player can still break a tame one by intentionally using a tamed-only weapon.
            if (attacker.IsPlayer() && target.IsTamed() && attacker is Humanoid player && player.GetCurrentWeapon()?.m_shared?.m_tamedOnly == true)
            {
                return true;
            }

            // This blocks, for example, a tamed wolf biting a player or a bound skeleton hitting a
            // tame.
            return !AreAllies(attacker, target);
        }

        internal static bool IsPlayerBuilding(Component component)
        {
            // The search walks up the parents, so a Destructible on a child object still finds its
            // Piece.
            Piece piece = component ? component.GetComponentInParent<Piece>() : null;
            return piece && piece.IsPlacedByPlayer();
        }

        internal static bool AllowBuildingDamage(Component building, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            // A hit is blocked only when a non-player ally strikes a player-placed piece. Players,
            // wild creatures and hits with no attacker always pass.
            return !attacker || attacker.IsPlayer() || !IsPlayerAlly(attacker) || !IsPlayerBuilding(building);
        }
    }
}

namespace AllaRio.MasterRings
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class AlliedCharacterNetworkDamagePatch
    {
        /// <summary>
        /// When a Harmony prefix returns false, the original method is skipped, so the damage is
        /// never applied.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, HitData hit)
        {
            return PlayerAlliance.AllowCharacterDamage(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    internal static class AlliedDestructibleDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            return PlayerAlliance.AllowBuildingDamage(__instance, hit);
        }
    }

    /// <summary>
    /// The same building rule covers the RPC entry point as well as the direct Damage call.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    internal static class AlliedDestructibleNetworkDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            return PlayerAlliance.AllowBuildingDamage(__instance, hit);
        }
    }

    /// <summary>
    /// Each pair of a bool and a float time holds one cached answer together with the time until
    /// which it counts.
    /// </summary>
    internal sealed class MasterRingRuntimeCache : MonoBehaviour
    {
        internal bool KindInitialized;
        internal bool Greydwarf;
        internal bool Skeleton;
        internal float BoundValidUntil;
        internal bool Bound;
        internal float AuraValidUntil;
        internal bool Aura;
        internal float LichRingValidUntil;
        internal bool LichRing;
    }
}
