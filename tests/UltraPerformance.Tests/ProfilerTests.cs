/*
 * Exercises the profiler's outputs through the shared Host: periodic and on-demand reports, the
 * on-screen overlay, the batch audit, frame traces, JSON captures and tuning keys. It also covers
 * script sweep, player-loop, camera and engine-counter timing. Host.Frames presses its key before
 * the first frame, and log text is read from a mark taken just before, so each check sees only
 * what its own frames wrote. Host's start config turns on script sweep, player-loop profiling,
 * camera render timing and the full counter dump, which several tests here rely on.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using Xunit;

namespace UltraPerformance.Tests
{
    [Collection("plugin")]
    public class ProfilerTests
    {
        /// <summary>
        /// Counts literal occurrences of part in text, with regex characters escaped.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void Periodic_full_report_comes_at_most_every_half_second_and_resets_the_window()
        {
            float frameSeconds = Engine.FrameSeconds;
            try
            {
                // Frame length is global for every later test, so the finally block puts it back.
                Engine.FrameSeconds = 0.1f;
                using (Host.Set(Cfg.ReportInterval, 0.1f))
                {
                    // Six frames run first, outside the counted log. Then 20 frames of 0.1 s make
                    // 2 s, which hold four reports of 5 frames each: one per half second, although
                    // the interval asks for 0.1 s.
                    Host.Frames(6);
                    int mark = Host.Mark;
                    Host.Frames(20);
                    string log = Host.Since(mark);
                    Assert.Equal(4, Count(log, "UltraPerformance  5 frames"));
                    Assert.Equal(4, Count(log, "engine counters (per frame avg | peak):"));
                    // Each report resets the window, so at most 4 frames are pending afterwards.
                    Assert.InRange(Prof.Frames, 0, 4);
                }
            }
            finally { Engine.FrameSeconds = frameSeconds; }
        }

        [Fact]
        public void Overlay_key_toggles_the_compact_report_on_screen()
        {
            int mark = Host.Mark;
            // F10 turns the overlay on, then 31 more frames run with a 0.5 s report interval.
            Host.Frames(1, KeyCode.F10);
            using (Host.Set(Cfg.ReportInterval, 0.5f)) Host.Frames(31);
            Assert.Contains("overlay on", Host.Since(mark));
            // The overlay first draws a 780x220 background at (8, 8), then the compact report
            // text, which omits the engine-counter block.
            Assert.Equal("[white texture at (8, 8, 780x220)]", GUI.Drawn[0]);
            Assert.StartsWith("UltraPerformance  ", GUI.Drawn[1]);
            Assert.Contains("  portal render: ", GUI.Drawn[1]);
            Assert.DoesNotContain("engine counters", GUI.Drawn[1]);

            Host.Frames(1, KeyCode.F10);
            Assert.Contains("overlay off", Host.Since(mark));
            // Toggling off leaves nothing drawn.
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void Dump_key_logs_the_full_report_at_once()
        {
            Host.NewLevel(driven: true);
            Host.Frames(3);
            // F11 logs the full report within the pressed frame, including the knobs line and
            // timer rows.
            string log = Host.Press(KeyCode.F11);
            Assert.Contains("  knobs: recursion=", log);
            Assert.Contains("  TargetTracker_UpdateData ", log);
        }

        [Fact]
        public void Batch_audit_key_logs_the_settings_and_the_renderers_sharing_meshes_and_materials()
        {
            Host.NewLevel();
            string log = Host.Press(KeyCode.F2);
            Assert.Contains("PROJECT / QUALITY SETTINGS (live)", log);
            // There are six enabled renderers with two materials: 4 crates plus 2 lamps. Two
            // unique mesh+material pairs leave 6 − 2 = 4 redundant submissions.
            Assert.Contains("  renderers enabled            6\n", log);
            Assert.Contains("  distinct materials           2\n", log);
            Assert.Contains("  materials WITH instancing    1\n", log);
            Assert.Contains("  shaders WITH INSTANCING_ON   1 ", log);
            Assert.Contains("  unique mesh+material pairs   2 ", log);
            Assert.Contains("  redundant submissions        4 ", log);
            // Each group is listed with its count, and only the crate material is marked as
            // lacking instancing.
            Assert.Contains("        4 x  crate / wood   [instancing OFF]\n", log);
            Assert.Contains("        2 x  lamp / glass\n", log);
        }

        /// <summary>
        /// Finds the "frame trace written" line and returns the file's lines and the frame count it
        /// states. Path.Combine applies dir only when the logged path is relative.
        /// </summary>
        private static string[] WrittenTrace(string log, out int rows, string dir = "")
        {
            var m = Regex.Match(log, @"frame trace written: (\S+) \((\d+) frames x \d+ columns\)");
            Assert.True(m.Success, log);
            rows = int.Parse(m.Groups[2].Value);
            return File.ReadAllLines(Path.Combine(dir, m.Groups[1].Value));
        }

        [Fact]
        public void Trace_key_records_a_row_a_frame_with_player_loop_and_engine_columns_until_pressed_again()
        {
            Host.NewLevel(driven: true);
            int mark = Host.Mark;
            // F9 before the first of ten frames starts the trace and F9 on the next frame stops
            // it, giving ten rows plus a header line.
            Host.Frames(10, KeyCode.F9);
            Host.Frames(1, KeyCode.F9);
            string log = Host.Since(mark);
            var lines = WrittenTrace(log, out int rows);
            Assert.Equal(10, rows);
            Assert.Equal(11, lines.Length);
            // The header lists frame and dt, then t. timers, pl. player-loop phases, ec. engine
            // counters, and scene counts at the end.
            Assert.StartsWith("frame,dtMs,t.TargetTracker_UpdateData,", lines[0]);
            Assert.Contains(",pl.FixedUpdate,", lines[0]);
            Assert.Contains(",ec.GC_Used_Memory,", lines[0]);
            Assert.EndsWith(",timeScale,fixedSteps,portalPasses,onscreenPortals,visions,targets", lines[0]);
            // A mid-trace row carries timeScale 1, one fixed step, 4 portal passes, 3 onscreen
            // portals, 1 vision and 4 targets, the figures other tests also see.
            Assert.EndsWith(",1,1,4,3,1,4", lines[5]);
            // Stopping a trace also writes a capture.
            Assert.Contains("capture written: ", log);
        }

        [Fact]
        public void Trace_without_the_player_loop_profile_stops_after_trace_seconds()
        {
            // Gives the separate example process its own BepInEx config with only the profiler and
            // a 0.25 s trace length, so there is no player-loop profile.
            string dir = Directory.CreateTempSubdirectory("up-trace-").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "dralevia.ultraperformance.cfg"),
                "[Profiler]\nEnabled = true\nTraceSeconds = 0.25\n");
            // Runs 60 frames with the key given as "F9@5". The start message rounds 0.25 to 0.2s,
            // and the trace stops by itself after 15 rows.
            string log = Host.RunExample(dir, "60 F9@5");
            Assert.Contains("frame trace started: 0.2s", log);
            var lines = WrittenTrace(log, out int rows, dir);
            Assert.Equal(15, rows);
            Assert.Equal(rows + 1, lines.Length);
            // Without the player-loop profile, the header has no pl. columns.
            Assert.DoesNotContain(",pl.", lines[0]);
        }

        [Fact]
        public void Capture_key_writes_numbered_json_and_a_memory_snapshot_beside_it()
        {
            Host.NewLevel(driven: true);
            int mark = Host.Mark;
            using (Host.Set(Cfg.CaptureMemorySnapshot, true))
            {
                // F3 before the first of two frames and again before a third writes two captures,
                // numbered one apart with three digits.
                Host.Frames(2, KeyCode.F3);
                Host.Frames(1, KeyCode.F3);
            }
            var written = Regex.Matches(Host.Since(mark), @"CAPTURE written: (\S+capture-(\d{3})\.json)");
            Assert.Equal(2, written.Count);
            Assert.Equal(int.Parse(written[0].Groups[2].Value) + 1, int.Parse(written[1].Groups[2].Value));

            using var json = JsonDocument.Parse(File.ReadAllText(written[1].Groups[1].Value));
            // The capture holds the knobs string, the timers, the player-loop phases and all three
            // engine counters.
            Assert.StartsWith("knobs: ", json.RootElement.GetProperty("knobs").GetString());
            Assert.True(json.RootElement.GetProperty("timers").GetArrayLength() > 0);
            Assert.True(json.RootElement.GetProperty("playerLoop").GetArrayLength() > 0);
            Assert.Equal(3, json.RootElement.GetProperty("engineCounters").GetArrayLength());

            // The memory snapshot uses the capture's path with .snap in place of .json.
            string snap = Path.ChangeExtension(written[1].Groups[1].Value, ".snap");
            Assert.Contains($"memory snapshot written: {snap}", Host.Since(mark));
            Assert.True(File.Exists(snap));
        }

        [Fact]
        public void Tuning_keys_cycle_recursion_workers_and_sort_logging_the_knobs_with_a_fresh_window()
        {
            // Wraps Host.Press and checks that every tuning key also resets the profiler window to
            // the single frame it ran.
            string Press(KeyCode key)
            {
                string log = Host.Press(key);
                Assert.Equal(1, Prof.Frames);
                return log;
            }

            // F6 cycles recursion through adaptive, flat 2, flat 1 and back to the game's 3,
            // ending where it started.
            Assert.Contains("recursion=adaptive 3/1 @near>0.25", Press(KeyCode.F6));
            Assert.Contains("recursion=flat 2", Press(KeyCode.F6));
            Assert.Contains("recursion=flat 1", Press(KeyCode.F6));
            Assert.Contains("recursion=game(3)", Press(KeyCode.F6));

            // F7 steps the worker count through 6, 4 and 2, then back to the game's original,
            // applying each to the engine.
            foreach (int workers in new[] { 6, 4, 2 })
            {
                Assert.Contains($"workers={workers} ", Press(KeyCode.F7));
                Assert.Equal(workers, JobsUtility.JobWorkerCount);
            }
            Assert.Contains($"workers=game({JobWorkers.Original})", Press(KeyCode.F7));
            Assert.Equal(JobWorkers.Original, JobsUtility.JobWorkerCount);

            // F8 toggles between no-distance sort and the game's own sort.
            Assert.Contains("sort=noDistance", Press(KeyCode.F8));
            Assert.Contains("sort=game", Press(KeyCode.F8));
        }

        [Fact]
        public void Script_sweep_times_the_game_scripts_and_logs_spikes_over_the_threshold()
        {
            // Reads the whole log from start: the sweep patched at least one method and none
            // failed.
            Assert.Matches(@"script sweep: patched [1-9]\d* MonoBehaviour methods \(0 failed\)", Host.Since(0));
            Host.NewLevel(driven: true);
            int mark = Host.Mark;
            // The logged 16.7 ms frame stays under a 20 ms threshold but passes 10 ms, so only the
            // second run logs a spike.
            using (Host.Set(Cfg.SpikeLogThresholdMs, 20f)) Host.Frames(40);
            Assert.DoesNotContain("SPIKE", Host.Since(mark));
            using (Host.Set(Cfg.SpikeLogThresholdMs, 10f)) Host.Frames(40);
            Assert.Contains("SPIKE 16.7 ms frame", Host.Since(mark));

            // The sweep export names each script as Type.Method.
            var scripts = ScriptSweep.Export(Prof.Frames).Select(s => s.Name).ToList();
            Assert.Contains("FadeOut.Update", scripts);
            Assert.Contains("Explosion.FixedUpdate", scripts);
            Assert.Contains("StatsManager.Update", scripts);
            Host.Frames(1, KeyCode.F11);
            Assert.Contains("  script sweep: ", Host.Since(mark));
        }

        [Fact]
        public void Player_loop_profile_times_every_phase_to_the_configured_depth()
        {
            Host.NewLevel(driven: true);
            PlayerLoopProf.Reset();
            Prof.Reset();
            Host.Frames(5);
            var phases = PlayerLoopProf.Export(Prof.Frames);
            // FixedUpdate is a top-level phase run once per frame; the script update phase sits
            // one level down with measured time.
            Assert.Contains(phases, p => p.Name == "FixedUpdate" && p.Depth == 0 && p.CallsPerFrame == 1.0);
            Assert.Contains(phases, p => p.Name == "Update.ScriptRunBehaviourUpdate" && p.Depth == 1 && p.MsPerFrame > 0);
            Assert.Contains(phases, p => p.Name == "PostLateUpdate.FinishFrameRendering");
            // The full report sums time across nine phases.
            Assert.Matches(@"  player loop: [\d.]+ ms/f across 9 phases", Host.Press(KeyCode.F11));
        }

        [Fact]
        public void Camera_render_calls_of_the_portal_render_passes_are_timed()
        {
            Host.NewLevel(driven: true);
            Prof.Reset();
            Host.Frames(2);
            // Four camera render calls per frame, matching the four portal passes in the report.
            Assert.Contains(Prof.ExportTimers(), t => t.Name == "Unity_CameraRender" && t.CallsPerFrame == 4.0);
        }

        [Fact]
        public void Each_rendering_camera_gets_its_cull_and_render_cost()
        {
            Host.NewLevel(driven: true);
            CameraProf.Reset();
            Prof.Reset();
            Host.Frames(4);
            // Only the main camera is profiled here, with five calls a frame.
            var main = Assert.Single(CameraProf.Export(Prof.Frames));
            Assert.Equal("Main Camera", main.Name);
            Assert.Equal(5.0, main.CallsPerFrame);
            Assert.Matches(@"  cameras: [\d.]+ ms/f on the main thread across 1 cameras", Host.Press(KeyCode.F11));
        }

        [Fact]
        public void Engine_counters_attach_at_start_and_report_averages_and_peaks()
        {
            string start = Host.Since(0);
            // The start log lists the counters with their units and attaches all three available.
            Assert.Contains("engine counters attached: 3 of 3 available (full list dumped above)", start);
            Assert.Contains("  [Memory] GC Used Memory  (Bytes)\n", start);
            Assert.Contains("  [Internal] Main Thread  (TimeNanoseconds)\n", start);

            Host.Frames(3);
            var used = Assert.Single(EngineStats.Export(), c => c.Name == "GC Used Memory");
            // The average is positive and the peak is at least the average; the report prints both
            // with a byte unit.
            Assert.True(used.Avg > 0 && used.Peak >= used.Avg);
            Assert.Equal("Bytes", used.Unit);
            Assert.Matches(@"    GC Used Memory +[\d.]+ [KM]?B \| [\d.]+ [KM]?B", Host.Press(KeyCode.F11));
        }
    }
}
