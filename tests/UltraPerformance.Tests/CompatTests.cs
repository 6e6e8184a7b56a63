using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Mod = FraudTweaks.FraudTweaks;

namespace UltraPerformance.Tests
{
    [Collection("plugin")]
    public class CompatTests
    {
        [Fact]
        public void FraudTweaks_explosion_prefix_is_removed_so_explosions_run_the_game_s_check()
        {
            Assert.Contains("compat: removed FraudTweaks' Explosion.CheckPortalOverlaps prefix", Host.Since(0));
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Explosion), "CheckPortalOverlaps"));
            Assert.DoesNotContain(info.Prefixes, p => p.owner == "FraudTweaks");

            Host.NewLevel();
            var explosion = Level.Spawn<Explosion>("Explosion", Vector3.zero);
            explosion.scol = explosion.gameObject.AddComponent<BoxCollider>();
            explosion.FixedUpdate();
        }

        [Fact]
        public void FraudTweaks_bounds_runner_is_replaced_by_one_that_shows_blockers_only_around_an_uncovered_player()
        {
            Assert.Contains("compat: replaced FraudTweaks' OopsBlocker BoundsRunner", Host.Since(0));
            var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(StatsManager), "Update")).Prefixes;
            Assert.DoesNotContain(prefixes, p => p.PatchMethod.Name == "BoundsRunner");

            var level = Host.NewLevel();
            var blocker = new GameObject("OopsBlocker");
            var safeZone = Level.Spawn<BoxCollider>("Safe zone", level.Player.transform.position);
            safeZone.transform.parent = blocker.transform;
            safeZone.size = new Vector3(3f, 3f, 3f);
            try
            {
                Mod.OutofboundsList.Add(new Bounds(level.Player.transform.position, new Vector3(10f, 10f, 10f)));
                Mod.OutofboundsParents.Add(blocker.transform);
                Mod.OutofboundsActive[blocker] = true;
                int mark = Host.Mark;
                StatsManager.Instance.Update();
                Assert.False(blocker.activeSelf);
                Assert.Contains("compat: FraudTweaks is tracking 1 OopsBlockers in this level.", Host.Since(mark));

                Object.Destroy(safeZone.gameObject);
                StatsManager.Instance.Update();
                Assert.True(blocker.activeSelf);

                level.Player.transform.position = new Vector3(50f, 0f, 0f);
                StatsManager.Instance.Update();
                Assert.False(blocker.activeSelf);
            }
            finally
            {
                Mod.OutofboundsList.Clear();
                Mod.OutofboundsParents.Clear();
                Mod.OutofboundsActive.Clear();
            }
        }
    }
}
