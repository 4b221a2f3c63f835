/*
 * Checks start-up: the config file with its Diagnostics section, the load message, the Harmony
 * patch on the int overload of SEMan.AddStatusEffect, ring and recipe registration, localization,
 * and diagnostics output. Game.Log collects console output from the first world start, so the load
 * lines can be found whichever test runs first. Two tests use Game.Play to run the game program as
 * a separate process in a new folder, the only way to start it with other settings because the
 * shared world starts once per run.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace MasterRings.Tests
{
    // Jobs 1 to 4: loading, registration, localization and diagnostics.
    public class StartTests
    {
        public StartTests() { Game.Fresh(); }

        [Fact]
        public void LoadBindsDiagnosticsWritesConfigAndPatchesTheGame()
        {
            // The config is read from the shared folder that Game.Fresh made the working
            // directory; by default diagnostics are off.
            string config = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", "allario.masterrings.cfg"));
            Assert.Contains("[Diagnostics]", config);
            Assert.Contains("Enabled = false", config);
            Assert.Contains("[Info:Master Rings] Master Rings 1.2.2 loaded", Game.Log.ToString());
            // SEMan has more than one AddStatusEffect, and the patched one is picked by its int
            // first parameter.
            MethodInfo addByHash = typeof(SEMan).GetMethods().First(m => m.Name == "AddStatusEffect" && m.GetParameters()[0].ParameterType == typeof(int));
            Assert.Contains("allario.masterrings", Harmony.GetPatchInfo(addByHash).Owners);
            Assert.Equal("equipped MR_MeadowsLordRing", Game.Do("equip MR_MeadowsLordRing"));
            // Equipping the Meadows ring in the Meadows at once gives Crafting 20.
            Assert.Equal(20f, Game.Player.GetSkills().GetSkillLevel(Skills.SkillType.Crafting));
        }

        [Fact]
        public void RegistrationMakesFiveRingsWithRecipesAndLeavesThePearlAlone()
        {
            // The items output alternates between a ring line and its recipe line, so ring i is at
            // 2*i and its recipe at 2*i+1, with workbench level i+1.
            string[] items = Game.Do("items").Split('\n');
            string[] rings = { "MR_MeadowsLordRing", "MR_SylvianRing", "MR_DreadfulRing", "MR_WindMasterRing", "MR_LichKingRing" };
            for (int i = 0; i < rings.Length; i++)
            {
                Assert.StartsWith(rings[i] + ": ", items[2 * i]);
                Assert.Contains("type Utility, value 0, weight 0.1, stack 1, icon ", items[2 * i]);
                Assert.DoesNotContain("icon none", items[2 * i]);
                Assert.StartsWith("  recipe piece_workbench level " + (i + 1) + ": ", items[2 * i + 1]);
                // Each ring has a status effect named SE_<ring>_Biome, registered under its stable
                // hash.
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(("SE_" + rings[i] + "_Biome").GetStableHashCode()));
            }
            // Expected per ring: the Meadows ring has no equip effect, the Sylvian ring has no
            // damage modifiers, and the Dreadful, Wind and Lich rings each resist one damage type
            // strongly.
            Assert.Contains("equip effect none", items[0]);
            Assert.Contains("(no damage modifiers)", items[2]);
            Assert.Contains("(Poison VeryResistant)", items[4]);
            Assert.Contains("(Frost VeryResistant)", items[6]);
            Assert.Contains("(Fire VeryResistant)", items[8]);
            Assert.Equal("  recipe piece_workbench level 4: TrophyDragonQueen x1, AmberPearl x1, SerpentScale x12", items[7]);
            // The AmberPearl used in the Wind ring's recipe keeps its own name and value of 10,
            // and the log records that check.
            ItemDrop pearl = ZNetScene.instance.GetPrefab("AmberPearl").GetComponent<ItemDrop>();
            Assert.Equal("$item_amberpearl", pearl.m_itemData.m_shared.m_name);
            Assert.Equal(10, pearl.m_itemData.m_shared.m_value);
            Assert.Contains("Trade invariant: vanilla AmberPearl value=10", Game.Log.ToString());
        }

        [Fact]
        public void TextsFollowTheGamesLanguageWhilePlaying()
        {
            Assert.StartsWith("MR_MeadowsLordRing: Meadows Lord Ring - He ruled the Meadows without equal", Game.Do("items"));
            // A language change shows in the item texts after a wait. For German the English text
            // is expected.
            Game.Do("language French", "wait 1");
            Assert.StartsWith("MR_MeadowsLordRing: Anneau du Seigneur des Prairies", Game.Do("items"));
            Game.Do("language German", "wait 1");
            Assert.StartsWith("MR_MeadowsLordRing: Meadows Lord Ring", Game.Do("items"));
        }

        [Fact]
        public void DiagnosticsAppearOnlyWhenTheConfigEnablesThem()
        {
            // With the default config, running and waiting produce no [DIAG] lines.
            Game.Do("equip MR_MeadowsLordRing", "wait 3");
            Assert.DoesNotContain("[DIAG]", Game.Log.ToString());
            string folder = Game.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The config enabling diagnostics is written before the new process starts, so that
            // process reads it at load.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "allario.masterrings.cfg"), "[Diagnostics]\nEnabled = true\n");
            string output = Game.Play(folder, "", "wait 1", "equip MR_MeadowsLordRing", "wait 1", "quit");
            // A diagnostics line is printed before any ring is worn, with the ground detection
            // reported as Natural. The file keeps Enabled = true rather than being rewritten.
            Assert.Contains(" ring=none biome=Meadows", output);
            Assert.Contains("[Info:Master Rings] [DIAG] GroundDetection surface=Natural", output);
            Assert.Contains("Enabled = true", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "allario.masterrings.cfg")));
        }

        [Fact]
        public void BatchModeRegistersTheRingsWithoutIcons()
        {
            // In batch mode all five ring lines still appear, each reporting icon none.
            string output = Game.Play(Game.NewFolder(), "-batchmode", "items");
            Assert.Equal(5, output.Split('\n').Count(l => l.StartsWith("MR_") && l.Contains("icon none")));
        }
    }
}
