/*
 * Checks how the plug-in limits portal rendering. It pushes render limits into the renderer before
 * Setup, clamps recursion depths during Scene.Sync and puts them back when the limit is lifted. It
 * also covers snapshot fallback textures for limited portals and their release, plus camera sort
 * mode and job worker count. Host.Set restores the old value on disposal, so a Sync after its
 * using block sees the limit gone.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Geometry;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

namespace UltraPerformance.Tests
{
    [Collection("plugin")]
    public class PortalTests
    {
        /// <summary>
        /// Current recursion depth of each portal, in list order.
        /// </summary>
        private static int[] Depths(List<Portal> portals) => portals.Select(p => p.maxRecursions).ToArray();

        [Fact]
        public void Render_limits_are_set_before_setup_and_its_passes_are_gauged()
        {
            var level = Host.NewLevel();
            var render = level.PortalRender;
            level.Scene.Sync(level.Portals);
            Prof.Reset();
            // With default settings, Setup leaves a 2-pixel minimum area and no distance limit.
            // The compact report shows 4 passes and 3 onscreen portals.
            render.Setup();
            Assert.Equal(2f, render.minPortalPixelArea);
            Assert.Equal(float.MaxValue, render.maxDistance);
            Assert.Contains("  portal render: 4.0 passes/f (peak 4)  onscreen 3 (peak 3)  renderPortals 3  |", Prof.BuildReport(compact: true));

            using (Host.Set(Cfg.PortalMinPixelArea, 50f))
            {
                // Fixed pixel-area and distance settings are copied in as given.
                using (Host.Set(Cfg.PortalMaxDistance, 80f)) render.Setup();
                Assert.Equal(50f, render.minPortalPixelArea);
                Assert.Equal(80f, render.maxDistance);
                // The fraction setting replaces the fixed 50; the one-pixel band around 20736
                // allows for float rounding.
                using (Host.Set(Cfg.PortalMinPixelAreaFraction, 0.01f)) render.Setup();
                Assert.InRange(render.minPortalPixelArea, 20735f, 20737f);
            }
        }

        [Fact]
        public void Recursion_is_clamped_flat_or_by_apparent_size_and_restored()
        {
            var level = Host.NewLevel();
            var portals = level.Portals;
            portals[2].maxRecursions = 1;
            // Turns off periodic raising, so no portal is lifted a level during these syncs and
            // the depths stay predictable.
            using var noRefresh = Host.Set(Cfg.PortalFallbackRefreshFrames, 0);
            using (Host.Set(Cfg.PortalMaxRecursions, 1)) level.Scene.Sync(portals);
            // A limit of 2 caps the 3s at 2 while portal 2 keeps its own 1. The depths are clamped
            // from the stored originals, not from the 1s left by the previous Sync.
            using (Host.Set(Cfg.PortalMaxRecursions, 2)) level.Scene.Sync(portals);
            Assert.Equal(new[] { 2, 2, 1 }, Depths(portals));
            level.Scene.Sync(portals);
            // Lifting the limit restores the stored originals, not the clamped values.
            Assert.Equal(new[] { 3, 3, 1 }, Depths(portals));

            portals[0].maxRecursions = 2;
            portals[2].maxRecursions = 3;
            // Adaptive recursion gives 2, 2 and 1 here. Lifting it returns 2, 3, 3, the values
            // written just before this limited period.
            using (Host.Set(Cfg.PortalAdaptiveRecursion, true)) level.Scene.Sync(portals);
            Assert.Equal(new[] { 2, 2, 1 }, Depths(portals));
            level.Scene.Sync(portals);
            Assert.Equal(new[] { 2, 3, 3 }, Depths(portals));
        }

        [Fact]
        public void Limited_portals_get_infinite_recursion_and_snapshots_shaped_like_them_until_the_limit_goes()
        {
            var level = Host.NewLevel();
            var portals = level.Portals;
            using (Host.Set(Cfg.PortalMaxRecursions, 2))
            {
                level.Scene.Sync(portals);
                Assert.All(portals, p => Assert.True(p.supportInfiniteRecursion));
                // Snapshot sizes differ per portal, 512x256 for the first and 512x512 for the
                // third.
                Assert.Equal((512, 256), (portals[0].fakeEnterTex.width, portals[0].fakeEnterTex.height));
                Assert.Equal((512, 512), (portals[2].fakeExitTex.width, portals[2].fakeExitTex.height));
                Assert.Equal("all(3 portals, 512px, refresh 1/8f)", PortalFallback.Describe());

                var small = Level.Spawn<Portal>("Small portal", Vector3.zero);
                small.shape = new PlaneShape { width = 4f, height = 2f };
                portals.Add(small);
                using (Host.Set(Cfg.PortalFallbackTexSize, 10)) level.Scene.Sync(portals);
                // A 4x2 portal gets a 2:1 snapshot of 64x32, even though the size setting asks for
                // 10.
                Assert.Equal((64, 32), (small.fakeEnterTex.width, small.fakeEnterTex.height));
            }
            // With the limit gone, the flag is cleared on every portal and the mode reads "game".
            level.Scene.Sync(portals);
            Assert.All(portals, p => Assert.False(p.supportInfiniteRecursion));
            Assert.Equal("game", PortalFallback.Describe());
        }

        [Fact]
        public void One_limited_portal_at_a_time_is_raised_a_level_every_refresh_interval()
        {
            var level = Host.NewLevel();
            var portals = level.Portals;
            var raised = new List<Portal>();
            using (Host.Set(Cfg.PortalMaxRecursions, 1))
            using (Host.Set(Cfg.PortalFallbackRefreshFrames, 2))
            {
                // Each step advances a frame before Sync. With a 2-frame interval, exactly one
                // portal sits at depth 2 on even frames and none on odd ones.
                for (int i = 0; i < 6; i++)
                {
                    Host.Frames(1);
                    level.Scene.Sync(portals);
                    var up = portals.Where(p => p.maxRecursions == 2).ToList();
                    Assert.Equal(Time.frameCount % 2 == 0 ? 1 : 0, up.Count);
                    raised.AddRange(up);
                }
            }
            level.Scene.Sync(portals);
            // The three raises went to three different portals, so each limited portal had a turn.
            Assert.Equal(3, raised.Distinct().Count());
        }

        [Fact]
        public void Snapshots_of_portals_gone_with_an_unloaded_level_are_released()
        {
            var level = Host.NewLevel();
            using (Host.Set(Cfg.PortalMaxRecursions, 2)) level.Scene.Sync(level.Portals);
            var snapshot = level.Portals[0].fakeEnterTex;
            int mark = Host.Mark;
            SceneManager.UnloadScene(SceneManager.GetActiveScene());
            level.Scene.Sync(level.Portals);
            // Six textures means an enter and an exit snapshot for each of the three portals. Once
            // released, the Unity object compares equal to null.
            Assert.Contains("portal fallback: released 6 snapshot textures from an unloaded level", Host.Since(mark));
            Assert.True(snapshot == null);
        }

        [Fact]
        public void No_distance_sort_switches_rendering_cameras_and_gives_back_their_own_mode()
        {
            var camera = Host.NewLevel().PortalManager.mainCamera;
            // Starts from a mode other than the target so the restore is visible.
            camera.opaqueSortMode = OpaqueSortMode.FrontToBack;
            using (Host.Set(Cfg.NoDistanceSort, true))
            {
                Host.Frames(1);
                Assert.Equal(OpaqueSortMode.NoDistanceSort, camera.opaqueSortMode);
            }
            Host.Frames(1);
            // One frame after the setting is restored, the camera is back to its own FrontToBack
            // mode.
            Assert.Equal(OpaqueSortMode.FrontToBack, camera.opaqueSortMode);
        }

        [Fact]
        public void Job_worker_count_is_clamped_to_the_engine_s_maximum()
        {
            int mark = Host.Mark;
            using (Host.Set(Cfg.JobWorkerCount, 1000))
            {
                JobWorkers.Apply();
                // An out-of-range 1000 is clamped; the log also keeps the game's original count.
                Assert.Equal(JobsUtility.JobWorkerMaximumCount, JobsUtility.JobWorkerCount);
            }
            Assert.Contains($"job workers: {JobsUtility.JobWorkerMaximumCount} (game default {JobWorkers.Original}", Host.Since(mark));
        }
    }
}
