/*
 * Accumulates Stopwatch ticks and call counts per timer slot, plain counts per counter slot,
 * workload gauges and frame-time totals in fixed arrays sized by the enums' _Count members. A
 * caller takes a timestamp from Now, does the work, then passes that timestamp to Add. FrameTick
 * runs once per frame so every total can be divided by the frame count. Reset opens a new window
 * by zeroing accumulators and peaks. ExportTimers, ExportCounters and BuildReport read the same
 * arrays and turn them into per-frame figures, with frames floored at 1 so an empty window never
 * divides by zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace UltraPerformance
{
    // One flat table of buckets so the hot loops stay allocation-free: a slot is just an index into two
    // arrays. Names only get attached when something actually formats the report.
    public static class Prof
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
        /// second one tick is 0.0001 ms.
        /// </summary>
        public static readonly double TickToMs = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Indexed by the integer value of a T slot; a slot's ticks and calls sit at the same index
        /// in both arrays.
        /// </summary>
        private static readonly long[] _ticks = new long[(int)T._Count];
        private static readonly int[]  _calls = new int[(int)T._Count];

        // Non-time quantities that explain WHY a timer is what it is: a timer shows what a method costs,
        // not how many times it ran.
        private static readonly long[] _counters = new long[(int)C._Count];

        /// <summary>
        /// A raw Stopwatch timestamp in ticks, not ms; this is the value Add expects as its start.
        /// </summary>
        public static long Now
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Stopwatch.GetTimestamp(); }
        }

        /// <summary>
        /// Adds the ticks elapsed since startTicks plus one call, so startTicks must come from Now
        /// or the difference is meaningless.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Add(T slot, long startTicks)
        {
            _ticks[(int)slot] += Stopwatch.GetTimestamp() - startTicks;
            _calls[(int)slot]++;
        }

        // For callers that already hold an elapsed figure.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddRaw(T slot, long elapsedTicks, int calls = 1)
        {
            // Calls can be above one, so a batch timed as a whole still gives a per-item us/call
            // in the report.
            _ticks[(int)slot] += elapsedTicks;
            _calls[(int)slot] += calls;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Count(C c, long n = 1)
        {
            _counters[(int)c] += n;
        }

        // ---- scale of the current workload (refreshed after every TargetTracker.UpdateData) ----
        public static int GaugeVisions, GaugeTargets, GaugeSequences;
        public static int GaugePeakVisions, GaugePeakTargets, GaugePeakSequences;

        /// <summary>
        /// Stores the latest values and raises each peak only when exceeded, so peaks hold the
        /// largest value since the last Reset.
        /// </summary>
        public static void Gauge(int visions, int targets, int sequences)
        {
            GaugeVisions = visions; GaugeTargets = targets; GaugeSequences = sequences;
            if (visions   > GaugePeakVisions)   GaugePeakVisions   = visions;
            if (targets   > GaugePeakTargets)   GaugePeakTargets   = targets;
            if (sequences > GaugePeakSequences) GaugePeakSequences = sequences;
        }

        // ---- portal render shape ----
        // The ms in a pass is fixed cost and the pass count is how many times the scene is drawn, so
        // ms/pass cannot be told apart from pass count without these.
        public static int  GaugePasses, GaugePeakPasses;
        public static int  GaugeOnscreenPortals, GaugePeakOnscreenPortals;
        public static int  GaugeRenderPortals;
        public static long GaugePassAccum;
        public static int  GaugePassSamples;

        /// <summary>
        /// Besides latest and peak values, sums passes and counts samples so BuildReport can
        /// average passes per call: samples of 2, 4 and 6 passes give 4.
        /// </summary>
        public static void GaugeRender(int passes, int onscreen, int renderPortals)
        {
            GaugePasses = passes; GaugeOnscreenPortals = onscreen; GaugeRenderPortals = renderPortals;
            if (passes   > GaugePeakPasses)            GaugePeakPasses            = passes;
            if (onscreen > GaugePeakOnscreenPortals)   GaugePeakOnscreenPortals   = onscreen;
            GaugePassAccum += passes;
            GaugePassSamples++;
        }

        private static int    _frames;
        private static long   _windowStart;
        private static double _worstFrameMs;
        private static double _frameMsAccum;

        // Counts frames and accumulates frame time, so the timers can be read per frame and as a share
        // of the frame.
        public static void FrameTick(float unscaledDeltaTime)
        {
            _frames++;
            // unscaledDeltaTime is in seconds, so 0.016 becomes 16 ms; it is kept as the worst
            // frame only if larger than any frame since Reset.
            double ms = unscaledDeltaTime * 1000.0;
            _frameMsAccum += ms;
            if (ms > _worstFrameMs) _worstFrameMs = ms;
        }

        public static int Frames { get { return _frames; } }

        /// <summary>
        /// Zeroes totals, frame data and peaks but leaves the latest gauge values, which stay as
        /// they are until the next Gauge or GaugeRender call.
        /// </summary>
        public static void Reset()
        {
            Array.Clear(_ticks, 0, _ticks.Length);
            Array.Clear(_calls, 0, _calls.Length);
            Array.Clear(_counters, 0, _counters.Length);
            _frames = 0;
            _worstFrameMs = 0;
            _frameMsAccum = 0;
            GaugePeakVisions = GaugePeakTargets = GaugePeakSequences = 0;
            GaugePeakPasses = GaugePeakOnscreenPortals = 0;
            GaugePassAccum = 0; GaugePassSamples = 0;
            _windowStart = Stopwatch.GetTimestamp();
        }

        // Same figures as BuildReport but as numbers.
        public static List<(string Name, double MsPerFrame, double CallsPerFrame, double UsPerCall)> ExportTimers()
        {
            // Floored at 1 so a window with no frames yields raw totals instead of dividing by
            // zero.
            int frames = Math.Max(_frames, 1);
            var rows = new List<(string, double, double, double)>();
            for (int i = 0; i < (int)T._Count; i++)
            {
                if (_calls[i] == 0) continue;
                double ms = _ticks[i] * TickToMs;
                // Worked through: 250 ms over 500 frames and 1000 calls gives 0.5 ms per frame, 2
                // calls per frame and 250 us per call.
                rows.Add((((T)i).ToString(), ms / frames, (double)_calls[i] / frames,
                          ms / _calls[i] * 1000.0));
            }
            return rows;
        }

        public static List<(string Name, double PerFrame)> ExportCounters()
        {
            int frames = Math.Max(_frames, 1);
            var rows = new List<(string, double)>();
            for (int i = 0; i < (int)C._Count; i++)
                if (_counters[i] != 0) rows.Add((((C)i).ToString(), (double)_counters[i] / frames));
            return rows;
        }

        public static long TicksOf(int slot) { return _ticks[slot]; }

        /// <summary>
        /// Copies as many slots as both arrays hold: a shorter dest gets only the first slots, and
        /// extra entries of a longer one are left unchanged.
        /// </summary>
        public static void SnapshotTicks(long[] dest)
        {
            int n = Math.Min(dest.Length, _ticks.Length);
            for (int i = 0; i < n; i++) dest[i] = _ticks[i];
        }

        public static double WorstFrameMs { get { return _worstFrameMs; } }
        /// <summary>
        /// With no frames the accumulator is still 0, so this returns 0.
        /// </summary>
        public static double AvgFrameMs { get { return _frameMsAccum / Math.Max(_frames, 1); } }

        /// <summary>
        /// Formats one timer row; each ratio falls back to 0 when its divisor is zero.
        /// </summary>
        private static string Row(string name, long ticks, int calls, int frames, double frameMs)
        {
            double ms = ticks * TickToMs;
            double perFrame = frames > 0 ? ms / frames : 0;
            // Share of the average frame: 0.5 ms per frame against a 16.7 ms average frame is
            // about 3.0%.
            double pct = frameMs > 0 ? perFrame / frameMs * 100.0 : 0;
            double callsPerFrame = frames > 0 ? (double)calls / frames : 0;
            return string.Format("  {0,-34} {1,8:F3} ms/f  {2,6:F1}%  {3,9:F1} calls/f  {4,8:F1} us/call",
                                 name, perFrame, pct, callsPerFrame, calls > 0 ? ms / calls * 1000.0 : 0);
        }

        // compact == true: just the portal hot paths, no camera/loop/script detail.
        public static string BuildReport(bool compact)
        {
            var sb = new StringBuilder(2048);
            int frames = Math.Max(_frames, 1);
            double avgFrame = _frameMsAccum / frames;
            // fps is the inverse of the average frame: 16.7 ms gives about 59.9 fps.
            double fps = avgFrame > 0 ? 1000.0 / avgFrame : 0;

            sb.AppendFormat("UltraPerformance  {0} frames | avg {1:F2} ms ({2:F1} fps) | worst {3:F1} ms\n",
                            frames, avgFrame, fps, _worstFrameMs);
            // The job array size is the product of the two peaks, widened to long first so a large
            // product cannot overflow int.
            sb.AppendFormat("  scale: visions {0} (peak {1})  targets {2} (peak {3})  portalSequences {4} (peak {5})  -> job array {6} elems\n",
                            GaugeVisions, GaugePeakVisions, GaugeTargets, GaugePeakTargets,
                            GaugeSequences, GaugePeakSequences, (long)GaugePeakSequences * GaugePeakTargets);
            sb.Append("  ").Append(Plugin.KnobLine()).Append('\n');

            double passAvg = GaugePassSamples > 0 ? (double)GaugePassAccum / GaugePassSamples : 0;
            // Dividing it by the average passes gives ms per pass.
            double renderMsPerFrame = _ticks[(int)T.PortalRender_Render] * TickToMs / frames;
            // ms/pass divides Render time per frame by average passes, so 6 ms per frame over 3
            // passes is 2 ms per pass, and it is 0 when no passes were sampled.
            sb.AppendFormat("  portal render: {0:F1} passes/f (peak {1})  onscreen {2} (peak {3})  renderPortals {4}  |  {5:F2} ms/f in Render = {6:F2} ms/pass\n",
                            passAvg, GaugePeakPasses, GaugeOnscreenPortals, GaugePeakOnscreenPortals, GaugeRenderPortals,
                            renderMsPerFrame, passAvg > 0 ? renderMsPerFrame / passAvg : 0);

            if (!compact)
            {
                for (int i = 0; i < (int)T._Count; i++)
                {
                    if (_calls[i] == 0) continue;
                    sb.Append(Row(((T)i).ToString(), _ticks[i], _calls[i], frames, avgFrame)).Append('\n');
                }
            }
            else
            {
                // Compact mode prints only these slots, in this order, still skipping any with no
                // calls.
                T[] hot = { T.PortalRender_Render, T.PortalRender_Setup, T.PortalManager_UpdateAwareRenderers,
                            T.Vision_TrySee, T.TargetData_IsObstructed, T.TargetTracker_UpdateData };
                foreach (var t in hot)
                {
                    int i = (int)t;
                    if (_calls[i] == 0) continue;
                    sb.Append(Row(t.ToString(), _ticks[i], _calls[i], frames, avgFrame)).Append('\n');
                }
            }

            long cand = _counters[(int)C.CandidatesRaw], afterDistance = _counters[(int)C.CandidatesAfterDistance],
                 afterCull = _counters[(int)C.CandidatesAfterCull];
            // Skipped when nothing was walked, which also keeps the percentages below from
            // dividing by zero.
            if (cand > 0)
            {
                // The per-frame stage values use integer division and truncate, while the cut
                // percentages compare totals: 12000 raw and 3000 after distance is a 75% cut.
                sb.AppendFormat("  candidate slots walked: {0}/f  ->  after maxDistance {1}/f ({2:F0}% cut)  ->  after seq-cull {3}/f ({4:F0}% cut)\n",
                                cand / frames, afterDistance / frames, 100.0 * (cand - afterDistance) / cand,
                                afterCull / frames, 100.0 * (cand - afterCull) / cand);
            }
            if (_counters[(int)C.ObstructionTests] > 0)
                sb.AppendFormat("  obstruction tests: {0:F1}/f\n", (double)_counters[(int)C.ObstructionTests] / frames);
            if (_counters[(int)C.ClingRays] > 0)
                sb.AppendFormat("  mannequin cling raycasts: {0:F1}/f\n", (double)_counters[(int)C.ClingRays] / frames);

            // The camera, player loop, script and engine sections are appended only in full mode,
            // after the timer rows and counters.
            if (!compact)
            {
                CameraProf.AppendReport(sb, frames, avgFrame);
                PlayerLoopProf.AppendReport(sb, frames, avgFrame);
                ScriptSweep.AppendReport(sb, frames, avgFrame);
                EngineStats.AppendReport(sb);
            }
            return sb.ToString();
        }
    }
}
