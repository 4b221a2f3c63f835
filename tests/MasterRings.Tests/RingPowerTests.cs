/*
 * Covers the Dreadful, Wind and Lich rings and how the plugin treats players other than the local
 * one. Most tests issue Game commands and read status lines. Several instead write ZDO keys such
 * as MR_BoundSkeleton or MR_SylvianAura directly, giving a creature or player the networked state
 * another client would have published, then wait so the periodic updates act on it. The last test
 * calls RingCreatureRules by itself, checking by prefab name which kills can rise and which
 * skeletons the Dreadful ring may bind.
 */
using System;
using System.Linq;
using AllaRio.MasterRings;
using UnityEngine;
using Xunit;

namespace MasterRings.Tests
{
    // Jobs 13 to 17: the Dreadful, Wind and Lich rings, and rings worn by other players.
    public class RingPowerTests
    {
        public RingPowerTests() { Game.Fresh(); }

        [Fact]
        public void DreadfulRingKeepsWetOffAndResistsPoison()
        {
            // Without the ring, Wet applies normally.
            Assert.Equal("Wet added", Game.Do("effect Wet"));
            Game.Do("equip MR_DreadfulRing");
            // Equipping the ring removes the Wet already present and refuses any new Wet.
            Assert.DoesNotContain("Wet", Game.Line("effects"));
            Assert.Equal("Wet refused", Game.Do("effect Wet"));
            Game.Do("spawn Greydwarf 5");
            // Worked numbers: 20 poison takes only 5 (a quarter), while 10 blunt takes the full
            // 10, so only poison is resisted.
            Assert.Equal("Greydwarf hit Player: health 25 -> 20", Game.Do("attack Greydwarf player 20 poison"));
            Assert.Equal("Greydwarf hit Player: health 20 -> 10", Game.Do("attack Greydwarf player 10 blunt"));
        }

        [Fact]
        public void DreadfulRingBindsNearSkeletonsForThirtySeconds()
        {
            // The skeleton at 10 m is bound, so the binding reach lies between 10 m and 30 m.
            Game.Do("equip MR_DreadfulRing", "spawn Skeleton 10", "spawn Skeleton 30", "wait 1");
            // A bound skeleton joins the Players faction, follows the player and targets the
            // other, unbound skeleton.
            Assert.EndsWith("faction Players, tamed no, target Skeleton, follow Player", Game.Line("creature Skeleton at 10 m"));
            Assert.Contains("faction Undead", Game.Line("creature Skeleton at 30 m"));
            // After 31 s the bound skeleton is gone from the status, while the unbound one is
            // still listed.
            Game.Do("wait 31");
            Assert.DoesNotContain("creature Skeleton at 10 m", Game.Status());
            Assert.Contains("creature Skeleton at 30 m", Game.Status());
        }

        [Fact]
        public void BossSkeletonsAreNeverBound()
        {
            Game.Do("equip MR_DreadfulRing");
            // The skeleton is spawned directly so m_boss can be set before the wait lets the ring
            // act on it at 5 m.
            Character boss = Game.Spawn("Skeleton", new Vector3(5f, 0f, 0f)).GetComponent<Character>();
            boss.m_boss = true;
            Game.Do("wait 1");
            Assert.Equal(Character.Faction.Undead, boss.GetFaction());
        }

        [Fact]
        public void SkeletonsBoundElsewhereExpireByNetworkTime()
        {
            // No ring is worn, and the skeleton is 60 m away. Its ZDO is marked bound with an
            // expiry 3 s ahead in network time, as another client would write it.
            Character skeleton = Game.Spawn("Skeleton", new Vector3(60f, 0f, 0f)).GetComponent<Character>();
            ZDO zdo = skeleton.GetComponent<ZNetView>().GetZDO();
            zdo.Set("MR_BoundSkeleton", true);
            zdo.Set("MR_BoundSkeletonExpiry", ZNet.instance.GetTime().AddSeconds(3).Ticks);
            // Still alive at 2 s and dead at 4 s, so the expiry is read from the ZDO against
            // network time.
            Game.Do("wait 2");
            Assert.False(skeleton.IsDead());
            Game.Do("wait 2");
            Assert.True(skeleton.IsDead());
        }

        [Fact]
        public void WindRingBringsTheWindFromAstern()
        {
            // Every 7 s over 70 s, the wind value (the status line without its "wind " prefix)
            // stays within 30 of the 90 given to sail.
            Game.Do("equip MR_WindMasterRing", "sail 90");
            for (int i = 0; i < 10; i++)
            {
                Game.Do("wait 7");
                Assert.InRange(int.Parse(Game.Line("wind").Substring(5)), 60, 120);
            }
            Game.Do("sail off");
            // Once sailing stops, the wind is no longer held near the heading and reads 200.
            Assert.Equal("wind 200", Game.Line("wind"));
            Game.Do("spawn Greydwarf 5");
            // 20 frost takes 5: the same quarter the Dreadful ring gives for poison.
            Assert.Equal("Greydwarf hit Player: health 25 -> 20", Game.Do("attack Greydwarf player 20 frost"));
        }

        [Fact]
        public void LichRingResistsFireAndTarInThePlains()
        {
            Game.Do("equip MR_LichKingRing", "effect Tared");
            // Outside the Plains, Tared still halves walking speed.
            Assert.EndsWith("walk 0.5", Game.Line("speed"));
            Game.Do("biome Plains", "wait 1");
            // In the Plains, after a wait, the tar slowdown is gone.
            Assert.EndsWith("walk 1", Game.Line("speed"));
            Game.Do("spawn Goblin 5");
            // 20 fire takes 5, a quarter.
            Assert.Equal("Goblin hit Player: health 25 -> 20", Game.Do("attack Goblin player 20 fire"));
        }

        [Fact]
        public void LichRingRaisesKilledHumanoidsAsSkeletons()
        {
            Game.Do("equip MR_LichKingRing", "biome Plains", "spawn Goblin 5", "spawn Troll 8");
            Assert.Equal("Player hit Goblin: health 70 -> dead", Game.Do("hit Goblin 1000"));
            // The killed Goblin rises as a full-health skeleton in the Players faction that
            // follows the player.
            Assert.EndsWith(": health 70/70, faction Players, tamed no, target none, follow Player", Game.Line("creature Skeleton"));
            // A 1-point attack takes 95 off the Troll, the Plains value in the next test's table.
            Assert.Equal("Skeleton hit Troll: health 600 -> 505", Game.Do("attack Skeleton Troll 1"));
            Game.Do("hit Troll 1000");
            // The dead Troll does not rise, so the skeleton is the only non-player left.
            Assert.Single(Character.GetAllCharacters(), c => !c.IsPlayer());
        }

        [Fact]
        public void RaisedSkeletonsHitAsHardAsTheBiomeTheyRoseIn()
        {
            // Each biome is paired with its raised skeleton's damage, 20 more per step from 15;
            // for example, Plains gives 600 - 95 = 505.
            var table = new[] { ("Meadows", 15), ("BlackForest", 35), ("Swamp", 55), ("Mountain", 75), ("Plains", 95), ("Mistlands", 115), ("AshLands", 135) };
            Game.Do("equip MR_LichKingRing", "spawn Troll 20");
            foreach (var (biome, damage) in table)
            {
                Game.Do("biome " + biome, "spawn Goblin 5", "hit Goblin 1000");
                Character troll = Game.Creature("Troll");
                // The Troll's health is reset every round, so the difference is exactly this
                // round's damage.
                troll.SetHealth(600f);
                Game.Do("attack Skeleton Troll 1");
                Assert.Equal(600f - damage, troll.GetHealth());
                // This round's skeleton is removed before the next biome raises another.
                UnityEngine.Object.Destroy(Game.Creature("Skeleton").gameObject);
            }
        }

        [Fact]
        public void OtherPlayersAreJudgedByTheFlagsTheyPublish()
        {
            // The other player is 500 m from the local player and its ZDO has owner 2. Its ring
            // flags exist only as ZDO values.
            Player other = Game.Spawn("Player", new Vector3(500f, 0f, 0f)).GetComponent<Player>();
            other.m_playerName = "Other";
            ZDO zdo = other.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(2L);
            zdo.Set("MR_SylvianAura", true);
            zdo.Set("MR_DreadfulEquipped", true);
            zdo.Set("MR_LichEquipped", true);
            // The creatures are 10 m, 40 m and 5 m from the other player, all within the reach the
            // earlier tests show.
            Character skeleton = Game.Spawn("Skeleton", new Vector3(510f, 0f, 0f)).GetComponent<Character>();
            Character greydwarf = Game.Spawn("Greydwarf", new Vector3(540f, 0f, 0f)).GetComponent<Character>();
            Character goblin = Game.Spawn("Goblin", new Vector3(505f, 0f, 0f)).GetComponent<Character>();
            Game.Do("wait 1");
            Assert.Equal(Character.Faction.Players, skeleton.GetFaction());
            // The skeleton is bound to the other player and follows it, not the local one.
            Assert.Same(other.gameObject, ((MonsterAI)skeleton.GetBaseAI()).GetFollowTarget());
            Assert.False(BaseAI.IsEnemy(greydwarf, other));
            HitData hit = new HitData();
            hit.m_damage.m_slash = 1000f;
            hit.SetAttacker(other);
            // A killing blow credited to the other player raises the Goblin, and the newest
            // character is a new skeleton that follows that player.
            goblin.Damage(hit);
            Character risen = Character.GetAllCharacters().Last();
            Assert.NotSame(skeleton, risen);
            Assert.Equal("Skeleton", Utils.GetPrefabName(risen.gameObject));
            Assert.Same(other.gameObject, ((MonsterAI)risen.GetBaseAI()).GetFollowTarget());
            // Clearing the published aura flag makes the Greydwarf hostile to that player again
            // after the next update.
            zdo.Set("MR_SylvianAura", false);
            Game.Do("wait 1");
            Assert.True(BaseAI.IsEnemy(greydwarf, other));
        }

        [Fact]
        public void CreatureRulesDecideWhoRisesAndWhoIsBound()
        {
            // CanRaise is true for these three names when both flags are false. It is false if
            // either flag is true, for Troll, GoblinBrute or Boar, and for null.
            Assert.True(RingCreatureRules.CanRaise("Goblin", false, false));
            Assert.True(RingCreatureRules.CanRaise("Charred_Archer", false, false));
            Assert.True(RingCreatureRules.CanRaise("DvergerMageStorm", false, false));
            Assert.False(RingCreatureRules.CanRaise("Goblin", true, false));
            Assert.False(RingCreatureRules.CanRaise("Goblin", false, true));
            Assert.False(RingCreatureRules.CanRaise("Troll", false, false));
            Assert.False(RingCreatureRules.CanRaise("GoblinBrute", false, false));
            Assert.False(RingCreatureRules.CanRaise("Boar", false, false));
            Assert.False(RingCreatureRules.CanRaise(null, false, false));
            // IsDreadfulSkeleton ignores letter case here ("skeleton_poison"), but rejects the
            // charred and scorched skeleton names and Draugr.
            Assert.True(RingCreatureRules.IsDreadfulSkeleton("Skeleton_Hildur_x"));
            Assert.True(RingCreatureRules.IsDreadfulSkeleton("skeleton_poison"));
            Assert.False(RingCreatureRules.IsDreadfulSkeleton("Skeleton_Charred"));
            Assert.False(RingCreatureRules.IsDreadfulSkeleton("SkeletonScorched"));
            Assert.False(RingCreatureRules.IsDreadfulSkeleton("Draugr"));
        }
    }
}
