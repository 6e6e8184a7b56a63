/*
 * Checks, through Harmony's patch records and the host's log, how the plugin handles FraudTweaks.
 * The first test checks that FraudTweaks' Explosion.CheckPortalOverlaps prefix is gone, then runs
 * a spawned explosion's FixedUpdate. The second checks that FraudTweaks' StatsManager.Update
 * bounds runner is gone and follows one OopsBlocker across several updates. Both tests are in the
 * xUnit collection "plugin", so they never run in parallel with each other.
 */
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
            var blocker = Mod.OutofboundsParents[0].gameObject;
            StatsManager.Instance.Update();
            Assert.True(blocker.activeSelf);
            Assert.Contains("compat: FraudTweaks is tracking 1 OopsBlockers in this level.", Host.Since(0));

            // A box parented to the blocker at the player's position covers the player, so the
            // next Update deactivates the blocker, and a second Update leaves it off.
            Level.Spawn<BoxCollider>("Cover", level.Player.transform.position).transform.parent = blocker.transform;
            StatsManager.Instance.Update();
            Assert.False(blocker.activeSelf);
            StatsManager.Instance.Update();
            Assert.False(blocker.activeSelf);

            // Once the blocker is reactivated and the player moved to (50, 0, 0), Update turns it
            // off again.
            blocker.SetActive(true);
            level.Player.transform.position = new Vector3(50f, 0f, 0f);
            StatsManager.Instance.Update();
            Assert.False(blocker.activeSelf);
        }
    }
}
