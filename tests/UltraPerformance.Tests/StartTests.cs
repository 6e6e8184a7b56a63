using System;
using System.IO;
using Xunit;

namespace UltraPerformance.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        private static string ConfigFile => Path.Combine(Host.ConfigDir, "dralevia.ultraperformance.cfg");

        [Fact]
        public void Every_patch_group_applies_and_the_keys_and_config_path_are_logged()
        {
            string log = Host.Since(0);
            Assert.Contains("[Info   :UltraPerformance] UltraPerformance ready. all patches applied.", log);
            Assert.Contains($"overlay=F10  dump=F11  config={ConfigFile}", log);
        }

        [Fact]
        public void Edited_settings_take_effect_at_start_and_every_entry_is_written_back()
        {
            Assert.True(Cfg.Measure.Value);
            Assert.Equal(1000f, Cfg.ReportInterval.Value);
            Assert.Contains("player loop instrumented", Host.Since(0));

            string file = File.ReadAllText(ConfigFile);
            Assert.Contains("[Portal render]", file);
            Assert.Contains("## Seconds between reports. Counters reset each report.\nReportInterval = 1000\n", file);
            Assert.Contains("MaxVisionDistance = 120", file);
        }

        [Fact]
        public void A_different_stored_game_build_is_reported_then_replaced()
        {
            string build = typeof(EnemyIdentifier).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            Assert.Contains($"[Warning:UltraPerformance] GAME UPDATED since this plugin last ran (build 0123 -> {build}). Every patch group still applied", Host.Since(0));
            Assert.Equal(build, Cfg.KnownGameBuild.Value);
            Assert.Contains($"KnownGameBuild = {build}", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Example_records_the_build_on_first_start_and_reports_with_the_profiler_enabled_next_time()
        {
            string dir = Directory.CreateTempSubdirectory("up-example-").FullName;
            string first = Host.RunExample(dir, "5");
            Assert.Contains("UltraPerformance ready. all patches applied.", first);
            Assert.Contains("recorded.", first);
            Assert.DoesNotContain("UltraPerformance  ", first);

            string cfg = Path.Combine(dir, "BepInEx", "config", "dralevia.ultraperformance.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Enabled = false", "Enabled = true"));
            string second = Host.RunExample(dir, "10 F11@3");
            Assert.DoesNotContain("GAME UPDATED", second);
            Assert.Contains("UltraPerformance  2 frames", second);
            Assert.Contains("engine counters (per frame avg | peak):", second);
        }
    }
}
