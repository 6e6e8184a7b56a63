/*
 * Attaches Unity ProfilerRecorders to a fixed list of engine counter names and turns their values
 * into per-report averages and peaks and per-frame trace rows. Initialize must run first: it
 * enumerates every recorder the player exposes and keeps the numeric ones whose names appear in
 * Wanted. It then starts a one-sample recorder for each and stores them in _counters. Each Sample
 * call adds every counter's latest value to its running sum, count and peak. Export and
 * AppendReport turn these into averages, and Reset clears them between reports. CounterNames and
 * WriteLastValues walk the same list in the same order, so trace columns line up with their
 * values, and Dispose releases the recorders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;

namespace UltraPerformance
{
    // Engine-side counters read through ProfilerRecorder: frame timing, rendering, memory, physics
    // and a few other engine systems. Names the running build does not expose are skipped.
    public static class EngineStats
    {
        /// <summary>
        /// Accum divided by Samples is the average since the last Reset. Peak starts at 0 and only
        /// rises, so it reflects the largest positive value seen.
        /// </summary>
        private class Counter
        {
            public string Name;
            public ProfilerRecorder Rec;
            public ProfilerMarkerDataUnit Unit;
            public double Accum;
            public long Samples;
            public double Peak;
        }

        private static readonly List<Counter> _counters = new List<Counter>();
        /// <summary>
        /// This is set only by the outer catch in Initialize. Afterwards Sample and AppendReport do
        /// nothing, and Available reports false.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Available is also false when Initialize succeeded but none of the Wanted names exist in
        /// this build.
        /// </summary>
        public static bool Available => !_failed && _counters.Count > 0;

        // A broad list; any name the current build does not have is skipped at startup.
        // Re-check these when UnityEngine.CoreModule changes.
        private static readonly string[] Wanted =
        {
            // frame time
            "Main Thread", "Render Thread", "CPU Main Thread Frame Time", "CPU Render Thread Frame Time",
            "CPU Total Frame Time", "GPU Frame Time", "FrameTime.GPU", "Gfx.WaitForPresentOnGfxThread",
            "WaitForTargetFPS",
            // rendering
            "Draw Calls Count", "SetPass Calls Count", "Batches Count", "Dynamic Batched Draw Calls Count",
            "Static Batched Draw Calls Count", "Instanced Batched Draw Calls Count", "Triangles Count",
            "Vertices Count", "Shadow Casters Count", "Used Textures Count", "Render Textures Count",
            "Visible Skinned Meshes Count",
            // memory (per frame, to catch allocation)
            "GC Allocated In Frame", "GC Used Memory", "GC Reserved Memory", "System Used Memory", "Total Reserved Memory",
            // physics
            "Physics.Simulate", "Active Dynamic Bodies", "Active Kinematic Bodies",
            // other engine systems
            "Animators Count", "Playable Directors Count", "Particle Systems Count", "AudioSources Count",
        };

        /// <summary>
        /// When dumpAll is true, the full sorted list is logged before filtering, so the log shows
        /// names that could be added to Wanted.
        /// </summary>
        public static void Initialize(bool dumpAll)
        {
            try
            {
                var all = new List<ProfilerRecorderHandle>();
                ProfilerRecorderHandle.GetAvailable(all);

                if (dumpAll) DumpAvailable(all);

                // Matching is ordinal, so a name in Wanted must match the engine's spelling and
                // case exactly, or it is silently skipped.
                var want = new HashSet<string>(Wanted, StringComparer.Ordinal);
                for (int i = 0; i < all.Count; i++)
                {
                    ProfilerRecorderHandle handle = all[i];
                    // An invalid handle, or one whose description throws, is skipped rather than
                    // aborting the whole attach.
                    if (!handle.Valid) continue;
                    ProfilerRecorderDescription desc;
                    try { desc = ProfilerRecorderHandle.GetDescription(handle); }
                    catch { continue; }
                    string name = desc.Name;
                    if (!want.Contains(name)) continue;
                    // Numeric counters only.
                    if (desc.DataType != ProfilerMarkerDataType.Int32 && desc.DataType != ProfilerMarkerDataType.Int64
                        && desc.DataType != ProfilerMarkerDataType.UInt32 && desc.DataType != ProfilerMarkerDataType.UInt64
                        && desc.DataType != ProfilerMarkerDataType.Float && desc.DataType != ProfilerMarkerDataType.Double) continue;
                    // A capacity of 1 keeps only the latest sample, which is all LastValueAsDouble
                    // needs.
                    var recorder = new ProfilerRecorder(handle, 1, ProfilerRecorderOptions.Default);
                    recorder.Start();
                    _counters.Add(new Counter { Name = name, Rec = recorder, Unit = desc.UnitType });
                }
                // Example: if 14 of the wanted names exist among 900 exposed recorders, this logs
                // "14 of 900".
                Plugin.Log.LogInfo($"engine counters attached: {_counters.Count} of {all.Count} available" +
                                   (dumpAll ? " (full list dumped above)" : ""));
            }
            catch (Exception ex)
            {
                // Counters added before the exception stay in the list, but the flag makes Sample
                // return early, so they never gather samples.
                _failed = true;
                Plugin.Log.LogWarning("engine counters unavailable in this build: " + ex.Message);
            }
        }

        private static void DumpAvailable(List<ProfilerRecorderHandle> handles)
        {
            var sb = new StringBuilder(8192);
            sb.Append("all profiler counters exposed by this player build:\n");
            var lines = new List<string>();
            for (int i = 0; i < handles.Count; i++)
            {
                if (!handles[i].Valid) continue;
                try
                {
                    var d = ProfilerRecorderHandle.GetDescription(handles[i]);
                    lines.Add($"  [{d.Category.Name}] {d.Name}  ({d.UnitType})");
                }
                catch { }
            }
            // Every line starts with "  [Category]", so the ordinal sort groups counters by
            // category name first.
            lines.Sort(StringComparer.Ordinal);
            foreach (var l in lines) sb.Append(l).Append('\n');
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// A recorder that has become invalid is skipped without counting a sample, so its average
        /// covers only the frames where it was valid.
        /// </summary>
        public static void Sample()
        {
            if (_failed) return;
            for (int i = 0; i < _counters.Count; i++)
            {
                Counter c = _counters[i];
                if (!c.Rec.Valid) continue;
                double v = c.Rec.LastValueAsDouble;
                c.Accum += v;
                c.Samples++;
                if (v > c.Peak) c.Peak = v;
            }
        }

        public static List<(string Name, double Avg, double Peak, string Unit)> Export()
        {
            var list = new List<(string, double, double, string)>();
            for (int i = 0; i < _counters.Count; i++)
            {
                Counter c = _counters[i];
                if (c.Samples == 0) continue;
                // The average and peak are in the recorder's raw unit (nanoseconds for time), with
                // the unit name passed as text. Converting for display is left to the caller.
                list.Add((c.Name, c.Accum / c.Samples, c.Peak, c.Unit.ToString()));
            }
            return list;
        }

        // Same order as WriteLastValues(), so a trace CSV can name its columns.
        public static string[] CounterNames()
        {
            var names = new string[_counters.Count];
            for (int i = 0; i < _counters.Count; i++) names[i] = _counters[i].Name;
            return names;
        }

        // Per-frame snapshot for Trace: the LAST SAMPLED VALUE of each counter, in CounterNames()
        // order, ns -> ms for time counters. Unlike Export() this is the raw per-frame figure,
        // not the average, so a frame's spike is not smeared away across samples.
        public static int WriteLastValues(float[] dest, int offset)
        {
            for (int i = 0; i < _counters.Count; i++)
            {
                double v = 0;
                Counter c = _counters[i];
                if (c.Rec.Valid) v = c.Rec.LastValueAsDouble;
                // Only time counters are converted. For example, 16,666,667 ns becomes 16.67 ms,
                // while byte and count values are written raw. An invalid recorder writes 0, so
                // its column keeps its position.
                if (c.Unit == ProfilerMarkerDataUnit.TimeNanoseconds) v /= 1_000_000.0;
                dest[offset + i] = (float)v;
            }
            // The returned count lets the caller advance its offset. dest needs room for offset
            // plus this count.
            return _counters.Count;
        }

        /// <summary>
        /// The recorders keep running; only the accumulated figures go back to zero.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < _counters.Count; i++)
            {
                _counters[i].Accum = 0;
                _counters[i].Samples = 0;
                _counters[i].Peak = 0;
            }
        }

        private static string Format(double v, ProfilerMarkerDataUnit unit)
        {
            switch (unit)
            {
                case ProfilerMarkerDataUnit.TimeNanoseconds: return (v / 1_000_000.0).ToString("F2") + " ms";
                case ProfilerMarkerDataUnit.Bytes:
                    // Binary thresholds are used. For example, 1,572,864 bytes prints as "1.5 MB",
                    // 2048 as "2.0 KB", and 1023 as "1023 B".
                    if (v >= 1048576) return (v / 1048576.0).ToString("F1") + " MB";
                    if (v >= 1024) return (v / 1024.0).ToString("F1") + " KB";
                    return v.ToString("F0") + " B";
                case ProfilerMarkerDataUnit.Percent: return v.ToString("F1") + " %";
                case ProfilerMarkerDataUnit.FrequencyHz: return v.ToString("F0") + " Hz";
                default: return v.ToString("F0");
            }
        }

        public static void AppendReport(StringBuilder sb)
        {
            if (_failed || _counters.Count == 0) return;
            sb.Append("  engine counters (per frame avg | peak):\n");
            for (int i = 0; i < _counters.Count; i++)
            {
                Counter c = _counters[i];
                if (c.Samples == 0) continue;
                double avg = c.Accum / c.Samples;
                // Counters that stayed at zero for the whole interval are left out to keep the
                // report short.
                if (avg == 0 && c.Peak == 0) continue;
                // The name is left-aligned in 34 characters and the average right-aligned in 12,
                // so the peak values form a column.
                sb.AppendFormat("    {0,-34} {1,12} | {2}\n", c.Name, Format(avg, c.Unit), Format(c.Peak, c.Unit));
            }
        }

        public static void Dispose()
        {
            // Each recorder is disposed inside its own try, so one failure does not stop the rest.
            // After Clear, Available is false until Initialize runs again.
            for (int i = 0; i < _counters.Count; i++) { try { _counters[i].Rec.Dispose(); } catch { } }
            _counters.Clear();
        }
    }
}
