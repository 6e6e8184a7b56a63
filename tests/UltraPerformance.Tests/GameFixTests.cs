/*
 * Drives the plug-in's game-side changes against a freshly built example level, and checks both
 * the changed behaviour and the game's own behaviour by turning each Cfg entry off through
 * Host.Set. Profiler totals are read back from Prof's exported per-frame averages, so each check
 * resets Prof before the call it measures. Host.NewLevel unloads the scene and builds a level
 * without its per-frame driver unless driven is passed. Without the driver, game methods run only
 * when a test calls them or advances frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using ULTRAKILL.Enemy;
using UnityEngine;
using Xunit;

namespace UltraPerformance.Tests
{
    /// <summary>
    /// Joins the collection that shares one Host, so the plug-in starts once and these tests run
    /// one at a time against the same global config.
    /// </summary>
    [Collection("plugin")]
    public class GameFixTests
    {
        /// <summary>
        /// Turns a timer's calls-per-frame average back into a total by multiplying by the frame
        /// count. The count is floored at one so a reading with zero frames counted is not wiped
        /// out; for example, 0.5 calls/f over 2 frames gives 1. A missing timer yields 0.
        /// </summary>
        private static double Calls(string timer) =>
            Prof.ExportTimers().Where(t => t.Name == timer).Select(t => t.CallsPerFrame * Math.Max(Prof.Frames, 1)).FirstOrDefault();

        /// <summary>
        /// Recovers a total from a counter's per-frame average the same way; an absent counter
        /// gives 0.
        /// </summary>
        private static double Counted(string counter) =>
            Prof.ExportCounters().Where(c => c.Name == counter).Select(c => c.PerFrame * Math.Max(Prof.Frames, 1)).FirstOrDefault();

        [Fact]
        public void Vision_filter_is_one_cached_instance_chosen_by_the_game_s_rules()
        {
            var enemy = Host.NewLevel().Enemies.enemies[0].GetComponent<Enemy>();
            var eid = enemy.eid;
            var playerOnly = enemy.GetVisionFilter();
            Assert.Equal(new[] { TargetType.Player }, playerOnly.types);
            // A second call with nothing changed must return the very same filter object, not an
            // equal copy.
            Assert.Same(playerOnly, enemy.GetVisionFilter());

            eid.attackEnemies = true;
            // Letting the enemy attack enemies widens the filter to player and enemy; an enemy
            // target then narrows it to enemies only.
            Assert.Equal(new[] { TargetType.Player, TargetType.Enemy }, enemy.GetVisionFilter().types);
            eid.target = new EnemyTarget { isEnemy = true };
            Assert.Equal(new[] { TargetType.Enemy }, enemy.GetVisionFilter().types);
            eid.target = new EnemyTarget { isPlayer = true };
            // A player target brings back the cached player-only instance itself.
            Assert.Same(playerOnly, enemy.GetVisionFilter());
            eid.enemyType = EnemyType.Drone;
            // The Drone type gives player-and-enemy even while the target is the player.
            Assert.Equal(new[] { TargetType.Player, TargetType.Enemy }, enemy.GetVisionFilter().types);

            // With FixVisionFilterAlloc off, every call builds a new filter.
            using (Host.Set(Cfg.FixVisionFilterAlloc, false))
                Assert.NotSame(enemy.GetVisionFilter(), enemy.GetVisionFilter());
            // Without an identifier there is no filter, and the call returns null instead of
            // throwing.
            enemy.eid = null;
            Assert.Null(enemy.GetVisionFilter());
        }

        [Fact]
        public void Idol_picks_the_highest_rank_band_with_one_vision_query()
        {
            var level = Host.NewLevel();
            var idol = level.Idol;
            var stray = level.Enemies.enemies[1];
            var cerberus = level.Enemies.enemies[3];
            Prof.Reset();
            // On the fresh level, PickNewTarget(true) settles on the cerberus (enemy 3) with
            // exactly one vision query.
            idol.PickNewTarget(true);
            Assert.Same(cerberus, idol.target);
            Assert.Equal(1, Calls("Vision_TrySee"));

            stray.enemyType = EnemyType.Ferryman;
            Prof.Reset();
            // After the stray becomes a Ferryman, this call keeps the cerberus already targeted
            // and makes no vision query. PickNewTarget(false) switches to the stray.
            idol.PickNewTarget(true);
            Assert.Same(cerberus, idol.target);
            Assert.Equal(0, Calls("Vision_TrySee"));
            idol.PickNewTarget(false);
            Assert.Same(stray, idol.target);

            idol.target = null;
            Prof.Reset();
            // With the target cleared and FixIdolTrySeeHoist off, the game's own path picks the
            // stray and queries vision more than once.
            using (Host.Set(Cfg.FixIdolTrySeeHoist, false)) idol.PickNewTarget(true);
            Assert.Same(stray, idol.target);
            Assert.True(Calls("Vision_TrySee") > 1);
        }

        [Fact]
        public void Enemy_list_is_built_once_a_frame_without_dead_destroyed_or_inactive_enemies()
        {
            var tracker = Host.NewLevel().Enemies;
            var (filth, stray, drone, cerberus) = (tracker.enemies[0], tracker.enemies[1], tracker.enemies[2], tracker.enemies[3]);
            using (Host.Set(Cfg.FixEnemyTrackerListAlloc, true))
            {
                // Advances a frame first so that any list cached on an earlier frame is stale and
                // the next call rebuilds it.
                Host.Frames(1);
                filth.dead = true;
                UnityEngine.Object.Destroy(stray.gameObject);
                drone.gameObject.SetActive(false);
                var current = tracker.GetCurrentEnemies();
                Assert.Equal(new[] { cerberus }, current);
                // Dead and destroyed enemies leave the tracker's own list while the inactive drone
                // stays; only the current-enemies view drops it. Ordering by type keeps the
                // comparison independent of where the tracker kept them.
                Assert.Equal(new[] { drone, cerberus }, tracker.enemies.OrderBy(e => e.enemyType));

                drone.gameObject.SetActive(true);
                // Within the same frame the cached list is handed back unchanged, so the
                // reactivated drone appears only after the next frame.
                Assert.Same(current, tracker.GetCurrentEnemies());
                Assert.DoesNotContain(drone, current);
                Host.Frames(1);
                var drones = tracker.GetEnemiesOfType(EnemyType.Drone);
                Assert.Equal(new[] { drone }, drones);
                // By-type lookups are not cached: each call returns a fresh list.
                Assert.NotSame(drones, tracker.GetEnemiesOfType(EnemyType.Drone));
            }
        }

        /// <summary>
        /// Advances a frame, refreshes the target data and runs one vision query with default
        /// arguments. This fills the vision's candidate arrays for StillCounted to read.
        /// </summary>
        private static void LookOnce(Level level)
        {
            Host.Frames(1);
            level.Targets.UpdateData();
            TargetDataRef seen = default;
            level.Vision.TrySee(default, ref seen);
        }

        /// <summary>
        /// Reads the target index of each of the first counts[0] candidate slots, in slot order.
        /// </summary>
        private static int[] StillCounted(Vision v) => Enumerable.Range(0, v.counts[0]).Select(i => v.targetsArray[i].index).ToArray();

        [Fact]
        public void Vision_candidates_are_cut_by_distance_and_by_culled_sequence_in_order()
        {
            var level = Host.NewLevel();
            var vision = level.Vision;
            using (Host.Set(Cfg.CullByMaxDistance, true))
            using (Host.Set(Cfg.MaxVisionDistance, 100f))
                LookOnce(level);
            // With a 100-unit limit, four of the eight slots survive, kept in the order 0, 4, 1,
            // 5.
            Assert.Equal(new[] { 0, 4, 1, 5 }, StillCounted(vision));

            // Restores the count to all eight slots before the second look.
            vision.counts[0] = 8;
            using (Host.Set(Cfg.CullCulledSequences, true))
                LookOnce(level);
            // Culling by culled sequence instead leaves slots 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, StillCounted(vision));
        }

        [Fact]
        public void Measured_cut_potential_and_workload_scale_are_reported_without_cutting()
        {
            var level = Host.NewLevel();
            Prof.Reset();
            using (Host.Set(Cfg.MeasureCullPotential, true))
                LookOnce(level);
            // Measuring alone cuts nothing: all eight slots remain.
            Assert.Equal(8, level.Vision.counts[0]);
            string report = Prof.BuildReport(compact: false);
            // The job array size is the product of the scale figures: 1 vision x 4 targets x 2
            // portal sequences = 8.
            Assert.Contains("  scale: visions 1 (peak 1)  targets 4 (peak 4)  portalSequences 2 (peak 2)  -> job array 8 elems", report);
            // Both cut percentages are against the 8 slots walked: 4 left is a 50% cut and 2 left
            // is a 75% cut.
            Assert.Contains("  candidate slots walked: 8/f  ->  after maxDistance 4/f (50% cut)  ->  after seq-cull 2/f (75% cut)", report);
        }

        [Fact]
        public void Mannequin_clings_to_a_ceiling_or_when_moving_fast_to_the_nearest_wall()
        {
            var mannequin = Host.NewLevel().Mannequin;
            // The first check from rest clings to the wall facing +X and clears firstClingCheck.
            mannequin.CheckClings();
            Assert.Equal(new Vector3(1f, 0f, 0f), mannequin.clingNormal);
            Assert.False(mannequin.firstClingCheck);

            mannequin.clingNormal = Vector3.zero;
            // Later checks at rest leave a zeroed normal alone; a speed of 4 along Z makes the
            // check find the same wall again.
            mannequin.CheckClings();
            Assert.Equal(Vector3.zero, mannequin.clingNormal);
            mannequin.rb.velocity = new Vector3(0f, 0f, 4f);
            mannequin.CheckClings();
            Assert.Equal(new Vector3(1f, 0f, 0f), mannequin.clingNormal);

            // Spawns a 4x1x4 box centred at (0, 6, 12); the next check prefers it and the normal
            // turns downward.
            Level.Spawn<BoxCollider>("Ceiling", new Vector3(0f, 6f, 12f), Level.Environment).size = new Vector3(4f, 1f, 4f);
            mannequin.CheckClings();
            Assert.Equal(new Vector3(0f, -1f, 0f), mannequin.clingNormal);
        }

        [Fact]
        public void Cling_walk_steps_at_the_configured_size_to_the_wall_s_end_and_counts_its_rays()
        {
            var mannequin = Host.NewLevel().Mannequin;
            mannequin.clingNormal = new Vector3(1f, 0f, 0f);
            var origin = new Vector3(-0.5f, 0f, 12f);
            var along = new Vector3(0f, 0f, 1f);
            var toWall = new Vector3(-1f, 0f, 0f);
            // With the game's own step, the walk from origin along +Z, probing toward -X,
            // evaluates to 17.25.
            float game = mannequin.EvaluateMaxClingWalkDistance(origin, along, toWall, 40f, 1.5f);
            Assert.Equal(17.25f, game);

            Prof.Reset();
            // A step of 3 coarsens the result to 16.5 and casts 15 rays. Because Prof was reset
            // just before, the report shows that as 15.0 per frame.
            using (Host.Set(Cfg.MannequinClingIncrement, 3f))
                Assert.Equal(16.5f, mannequin.EvaluateMaxClingWalkDistance(origin, along, toWall, 40f, 1.5f));
            Assert.Equal(15, Counted("ClingRays"));
            Assert.Contains("  mannequin cling raycasts: 15.0/f", Prof.BuildReport(compact: false));

            // A step of 1 gives back the same 17.25 as the game.
            using (Host.Set(Cfg.MannequinClingIncrement, 1f))
                Assert.Equal(game, mannequin.EvaluateMaxClingWalkDistance(origin, along, toWall, 40f, 1.5f));
        }

        [Fact]
        public void Fades_and_explosions_missing_their_data_are_skipped_instead_of_throwing()
        {
            Host.NewLevel();
            var fade = Level.Spawn<FadeOut>("Fade", Vector3.zero);
            var explosion = Level.Spawn<Explosion>("Explosion", Vector3.zero);
            // Freshly spawned components have none of their data set; the first Update and
            // FixedUpdate must return without throwing.
            fade.Update();
            explosion.FixedUpdate();

            var source = fade.gameObject.AddComponent<AudioSource>();
            fade.auds = new[] { source };
            fade.origVol = new List<float>();
            // An audio source with an empty original-volume list is still skipped. Once a volume
            // is added, the fade runs and leaves the source at 0.5.
            fade.Update();
            fade.origVol.Add(0.5f);
            fade.Update();
            Assert.Equal(0.5f, source.volume);

            fade.auds = null;
            // With FixExceptionSpam off, both calls throw NullReferenceException.
            using (Host.Set(Cfg.FixExceptionSpam, false))
            {
                Assert.Throws<NullReferenceException>(() => fade.Update());
                Assert.Throws<NullReferenceException>(() => explosion.FixedUpdate());
            }
        }

        [Fact]
        public void Game_methods_the_game_calls_each_frame_get_their_rows_in_the_full_report()
        {
            Host.NewLevel(driven: true);
            Prof.Reset();
            // Runs three driven frames with cull measuring on; each of the first four rows must
            // read exactly 1.0 calls/f.
            using (Host.Set(Cfg.MeasureCullPotential, true)) Host.Frames(3);
            string report = Prof.BuildReport(compact: false);
            foreach (var row in new[] { "TargetTracker_UpdateData", "EnemyScanner_Tick", "TargetData_IsObstructed", "Mannequin_RelocateClinging" })
                Assert.Matches($@"  {row} +[\d.]+ ms/f +[\d.]+% +1\.0 calls/f", report);
            // The vision rows are checked for timing only, with no fixed call rate.
            foreach (var row in new[] { "Vision_TrySee", "Vision_TrySee_JobStall", "Vision_TrySee_Cull" })
                Assert.Matches($@"  {row} +[\d.]+ ms/f", report);
            Assert.Contains("  obstruction tests: 1.0/f", report);
        }
    }
}
