/*
 * Checks what a worn ring does for the local player: one ring at a time, the home-biome status
 * effect with its stamina and skill changes, and a speed bonus that depends on the ground. Most
 * tests wait so the periodic ring updates run before the status is read. The Ring helper only adds
 * a ring to the inventory, so one test can set m_equipped directly and put two rings on at once.
 */
using System.Linq;
using AllaRio.MasterRings;
using UnityEngine;
using Xunit;

namespace MasterRings.Tests
{
    // Jobs 5 to 8: what a ring does for the one who wears it.
    public class WearerTests
    {
        public WearerTests() { Game.Fresh(); }

        /// <summary>
        /// Adds one ring of the given prefab to the player's inventory and returns it, unequipped.
        /// </summary>
        private static ItemDrop.ItemData Ring(string prefab) => Game.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), 1);

        [Fact]
        public void EquippingARingTakesOffTheOtherButNotOtherItems()
        {
            // The second ring replaces the first.
            Game.Do("equip MR_SylvianRing", "equip MR_DreadfulRing");
            Assert.Equal("equipped MR_DreadfulRing", Game.Line("equipped"));
            // A one-handed weapon in another slot equips alongside the ring without taking it off.
            ItemDrop.ItemData sword = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon } };
            Game.Player.GetInventory().AddItem(sword);
            Assert.True(Game.Player.EquipItem(sword));
            Assert.True(MasterRingsPlugin.HasRing(Game.Player, "MR_DreadfulRing"));
        }

        [Fact]
        public void TwoRingsWornAtOnceAreRepairedKeepingTheLastRequested()
        {
            Game.Do("equip MR_SylvianRing");
            // Setting m_equipped directly puts on a second ring without the equip command.
            ItemDrop.ItemData lich = Ring("MR_LichKingRing");
            lich.m_equipped = true;
            Game.Do("wait 0.5");
            // After the update, the ring equipped through the command stays and the directly
            // flagged one is taken off.
            Assert.Equal("equipped MR_SylvianRing", Game.Line("equipped"));
            Assert.False(lich.m_equipped);
        }

        [Fact]
        public void BiomeRingCutsStaminaOnlyInItsHomeBiome()
        {
            Game.Do("equip MR_MeadowsLordRing", "wait 1");
            Assert.Equal("effects SE_MR_MeadowsLordRing_Biome", Game.Line("effects"));
            // Worked numbers: every stamina cost is 9 in the Meadows and 10 in the Swamp, a cut of
            // one tenth.
            Assert.Equal("stamina run 9, jump 9, attack 9, block 9, dodge 9, swim 9, homeitem 9, sneak 9", Game.Line("stamina"));
            Game.Do("biome Swamp", "wait 1");
            Assert.Equal("effects none", Game.Line("effects"));
            Assert.Equal("stamina run 10, jump 10, attack 10, block 10, dodge 10, swim 10, homeitem 10, sneak 10", Game.Line("stamina"));
            Game.Do("unequip MR_MeadowsLordRing", "equip MR_DreadfulRing", "wait 1");
            // In the Swamp, the Dreadful ring's effect does appear.
            Assert.Contains("SE_MR_DreadfulRing_Biome", Game.Line("effects"));
            Game.Do("unequip MR_DreadfulRing", "wait 1");
            Assert.Equal("effects none", Game.Line("effects"));
        }

        [Fact]
        public void BiomeRingSpeedsUpOnlyOnNaturalGround()
        {
            Game.Do("equip MR_MeadowsLordRing", "wait 1");
            // Natural Meadows ground gives jog and run 1.1.
            Assert.StartsWith("speed jog 1.1, run 1.1", Game.Line("speed"));
            foreach (string ground in new[] { "paved", "dirt", "built" })
            {
                Game.Do("ground " + ground, "wait 1");
                Assert.StartsWith("speed jog 1, run 1,", Game.Line("speed"));
            }
            // Natural ground outside the ring's home biome gives no bonus either.
            Game.Do("ground natural", "biome Plains", "wait 1");
            Assert.StartsWith("speed jog 1, run 1,", Game.Line("speed"));
        }

        [Fact]
        public void GroundCountsAsPathWhenMoreThanFourTenthsOfItIsPainted()
        {
            // The terrain under the player, whose painted cells the ground check reads.
            Heightmap terrain = Game.Player.GetLastGroundCollider().GetComponent<Heightmap>();
            Game.Do("equip MR_MeadowsLordRing");
            void Paint(int cells, Color color)
            {
                terrain.m_cells.Clear();
                // The cells fill a grid three wide starting at (-1, -1): three cells make the row
                // y = -1, and a fourth starts the next row at (-1, 0).
                for (int i = 0; i < cells; i++) { terrain.m_cells[(i % 3 - 1, i / 3 - 1)] = color; }
                Game.Do("wait 0.25");
            }
            Paint(3, new Color(0f, 0f, 1f));
            // Three painted cells keep the bonus, and four remove it; the second color counts as
            // painted too.
            Assert.Equal(1.1f, Game.Player.GetJogSpeedFactor(), 3);
            Paint(4, new Color(0f, 0f, 1f));
            Assert.Equal(1f, Game.Player.GetJogSpeedFactor(), 3);
            Paint(4, new Color(1f, 0f, 0f));
            Assert.Equal(1f, Game.Player.GetJogSpeedFactor(), 3);
        }

        [Fact]
        public void RingsRaiseSkillsInTheirHomeBiome()
        {
            Game.Do("equip MR_MeadowsLordRing");
            // The Meadows ring gives Crafting 20 in the Meadows.
            Assert.Equal("skills Crafting 20, Farming 0", Game.Line("skills"));
            Game.Do("equip MR_SylvianRing");
            // Switching to the Sylvian ring drops Crafting. Farming rises only in BlackForest, and
            // returns to 0 when the ring comes off.
            Assert.Equal("skills Crafting 0, Farming 0", Game.Line("skills"));
            Game.Do("biome BlackForest");
            Assert.Equal("skills Crafting 0, Farming 20", Game.Line("skills"));
            Game.Do("unequip MR_SylvianRing");
            Assert.Equal("skills Crafting 0, Farming 0", Game.Line("skills"));
        }
    }
}
