/*
 * A status effect that scales eight stamina costs through the game's per-action Modify hooks. Each
 * hook multiplies the running value by 0.9 and passes the base and adjusted figures, with the
 * bearer as a Player, to StaminaDiagnostics.
 */
using UnityEngine;

namespace AllaRio.MasterRings
{
    /// <summary>Master Ring of the Biome: makes running, jumping, attacking, blocking, dodging, swimming, home item use and sneaking cost 10% less stamina.</summary>
    public class SE_MasterRingBiome : StatusEffect
    {
        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            // The drain is passed by ref and may already have been changed by other effects, so
            // the multiplication stacks. A drain of 10 that is already 8 becomes 7.2.
            drain *= 0.9f;
            // The "as" cast yields null when the bearer is not a Player.
            StaminaDiagnostics.Log("Run", baseDrain, drain, m_character as Player);
        }

        public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // For example, a jump costing 10 becomes 9, unless earlier effects changed it first.
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Jump", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // The attack value is scaled before logging, so the log shows the post-ring cost next
            // to the base cost.
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Attack", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Block", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // A dodge costing 15 becomes 13.5.
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Dodge", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Swim", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // The label string tells the hooks apart in the shared diagnostics log.
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("HomeItem", baseStaminaUse, staminaUse, m_character as Player);
        }

        public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // Sneak is handled by the same pattern as the other hooks: multiply, then log.
            staminaUse *= 0.9f;
            StaminaDiagnostics.Log("Sneak", baseStaminaUse, staminaUse, m_character as Player);
        }
    }
}
