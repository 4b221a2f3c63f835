/*
 * Checks the rings' combat effects by driving the world through Game commands (equip, spawn, hit,
 * attack) and comparing the one-line reports or status lines that come back. A report reads
 * "attacker hit target: health before -> after", so an unchanged pair means the hit did nothing.
 * The last two tests build a building piece, a hit and a weapon by hand to reach the damage code
 * without going through commands.
 */
using UnityEngine;
using Xunit;

namespace MasterRings.Tests
{
    // Jobs 9 to 12: hunting, the Sylvian aura and gift, and allies sparing buildings.
    public class CombatTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so Game.Fresh runs before each one. It starts
        /// the world once per run and resets it on every later call.
        /// </summary>
        public CombatTests() { Game.Fresh(); }

        [Fact]
        public void MeadowsRingHitsMeadowsAnimalsHarderInTheMeadows()
        {
            Game.Do("equip MR_MeadowsLordRing", "spawn Boar 5", "spawn Greydwarf 5");
            // Worked numbers: the Boar loses 12 from a 10-point hit (1.2 times), while the
            // Greydwarf loses the plain 10.
            Assert.Equal("Player hit Boar: health 20 -> 8", Game.Do("hit Boar 10"));
            Assert.Equal("Player hit Greydwarf: health 40 -> 30", Game.Do("hit Greydwarf 10"));
            // After the move to BlackForest the Boar keeps its health of 8, and a 5-point hit
            // takes exactly 5, so the bonus applies only in the Meadows.
            Game.Do("biome BlackForest");
            Assert.Equal("Player hit Boar: health 8 -> 3", Game.Do("hit Boar 5"));
        }

        [Fact]
        public void SylvianAuraMakesNearGreydwarfsAllies()
        {
            // The wait lets the aura pass over the Greydwarf 50 m away before its status is read.
            Game.Do("equip MR_SylvianRing", "spawn Greydwarf 50", "wait 1");
            Assert.EndsWith("target none, follow none", Game.Line("creature Greydwarf at 50 m"));
            // Damage is blocked in both directions: the ally cannot hurt the player, and the
            // player cannot hurt the ally.
            Assert.Equal("Greydwarf hit Player: health 25 -> 25", Game.Do("attack Greydwarf player 10"));
            Assert.Equal("Player hit Greydwarf: health 40 -> 40", Game.Do("hit Greydwarf 10"));
            // A Greyling at 150 m is beyond the aura's reach, so it still targets the player and
            // deals the full 10.
            Game.Do("spawn Greyling 150", "wait 1");
            Assert.Contains("target Player", Game.Line("creature Greyling at 150 m"));
            Assert.Equal("Greyling hit Player: health 25 -> 15", Game.Do("attack Greyling player 10"));
        }

        [Fact]
        public void SylvianRingDropsEachTreesSeedWithItsLog()
        {
            // Each row pairs a tree prefab with the seed item expected among its drops.
            string[,] trees = { { "Beech1", "BeechSeeds" }, { "Birch1", "BirchSeeds" }, { "Oak1", "Acorn" }, { "FirTree", "FirCone" }, { "Pinetree_01", "PineCone" } };
            // Without the ring, felling the tree drops only the log.
            Game.Do("spawn Beech1 3", "hit Beech1 1000");
            Assert.Equal("dropped Beech_log", Game.Line("dropped"));
            for (int i = 0; i < trees.GetLength(0); i++)
            {
                Game.Fresh();
                // Every row starts from a reset world and equips the ring again before felling its
                // tree.
                Game.Do("equip MR_SylvianRing", "spawn " + trees[i, 0] + " 3", "hit " + trees[i, 0] + " 1000");
                Assert.Contains(trees[i, 1], Game.Line("dropped"));
                Assert.Contains("_log", Game.Line("dropped"));
            }
        }

        [Fact]
        public void AlliesNeitherTargetNorDamagePlayerBuildings()
        {
            // The Greydwarf is near enough to be an aura ally, and the Boar is spawned tamed; the
            // wall is a player building.
            Game.Do("equip MR_SylvianRing", "build wood_wall", "spawn Greydwarf 20", "spawn Boar 30 tamed", "wait 1");
            Assert.EndsWith("target none, follow none", Game.Line("creature Greydwarf"));
            Assert.EndsWith("target none, follow none", Game.Line("creature Boar"));
            Assert.Equal("Greydwarf hit wood_wall: health 400 -> 400", Game.Do("attack Greydwarf wood_wall 50"));
            Assert.Equal("Boar hit wood_wall: health 400 -> 400", Game.Do("attack Boar wood_wall 50"));
            // Only the allies are blocked; the player's own hit still takes 50 off the wall.
            Assert.Equal("Player hit wood_wall: health 400 -> 350", Game.Do("hit wood_wall 50"));

            // A building piece made by hand: the creator is this peer's UID, and the Destructible
            // receives the hit directly rather than through a command.
            GameObject stones = new GameObject("stone_pile");
            stones.AddComponent<Piece>().SetCreator(ZNet.instance.GetUID());
            stones.AddComponent<Destructible>();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 5f;
            hit.SetAttacker(Game.Creature("Boar"));
            stones.GetComponent<Destructible>().Damage(hit);
            // The Boar's 5 blunt does nothing. The player's later hit proves the pile started at
            // 20.
            Assert.Equal(20f, stones.GetComponent<Destructible>().GetHealth());
            // The same HitData is reused with only the attacker changed, so the attacker alone
            // decides whether damage lands.
            hit.SetAttacker(Game.Player);
            stones.GetComponent<Destructible>().Damage(hit);
            Assert.Equal(15f, stones.GetComponent<Destructible>().GetHealth());
        }

        [Fact]
        public void OnlyATamedOnlyWeaponHurtsTheTamed()
        {
            Game.Do("spawn Boar 5 tamed");
            // A plain hit leaves the tamed Boar untouched.
            Assert.Equal("Player hit Boar: health 20 -> 20", Game.Do("hit Boar 5"));
            // A weapon flagged m_tamedOnly, equipped directly from the inventory, is the one thing
            // that gets 5 damage through.
            ItemDrop.ItemData knife = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_tamedOnly = true } };
            Game.Player.GetInventory().AddItem(knife);
            Game.Player.EquipItem(knife);
            Assert.Equal("Player hit Boar: health 20 -> 15", Game.Do("hit Boar 5"));
        }
    }
}
