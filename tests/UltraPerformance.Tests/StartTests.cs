/*
 * Reads what the single shared plug-in start wrote and left behind: the ready line, the logged
 * keys and config path, settings taken from the edited file, and the stored game build replaced by
 * the running one. A last test runs the example twice in a fresh directory to see the build
 * recorded once and then found unchanged.
 */
using System.IO;
using Xunit;

namespace UltraPerformance.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        /// <summary>
        /// Same file that Host wrote before starting the plug-in.
        /// </summary>
        private static string ConfigFile => Path.Combine(Host.ConfigDir, "dralevia.ultraperformance.cfg");

        [Fact]
        public void Every_patch_group_applies_and_the_keys_and_config_path_are_logged()
        {
            string log = Host.Since(0);
            Assert.Contains("[Info   :UltraPerformance] UltraPerformance ready. all patches applied.", log);
            Assert.Contains($"overlay=F10  dump=F11  config={ConfigFile}", log);
        }

        [Fact]
        public void Edited_settings_take_effect_at_start()
        {
            Assert.True(Cfg.Measure.Value);
            Assert.Equal(1000f, Cfg.ReportInterval.Value);
            Assert.Contains("player loop instrumented", Host.Since(0));
        }

        [Fact]
        public void A_different_stored_game_build_is_reported_then_replaced()
        {
            // The build id is the module version GUID of the game assembly, formatted without
            // dashes.
            string build = typeof(EnemyIdentifier).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            Assert.Contains($"[Warning:UltraPerformance] GAME UPDATED since this plugin last ran (build 0123 -> {build}). Every patch group still applied", Host.Since(0));
            // The new id is kept in memory and written back to the config file.
            Assert.Equal(build, Cfg.KnownGameBuild.Value);
            Assert.Contains($"KnownGameBuild = {build}", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Example_records_the_build_on_first_start_and_finds_it_unchanged_next_time()
        {
            string dir = Directory.CreateTempSubdirectory("up-example-").FullName;
            string first = Host.RunExample(dir, "5");
            Assert.Contains("UltraPerformance ready. all patches applied.", first);
            Assert.Contains("recorded.", first);
            // The two-space title is the report header; five frames in a fresh directory print no
            // report.
            Assert.DoesNotContain("UltraPerformance  ", first);

            string second = Host.RunExample(dir, "1");
            Assert.Contains("all patches applied.", second);
            // The second run finds the build already stored: nothing is recorded and there is no
            // warning.
            Assert.DoesNotContain("recorded.", second);
            Assert.DoesNotContain("GAME UPDATED", second);
        }
    }
}
