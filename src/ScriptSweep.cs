using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltraPerformance
{
    // Diagnostic: split the per-instance MonoBehaviour update work into named rows.
    //
    // This wraps every Update/FixedUpdate/LateUpdate declared by a MonoBehaviour in the game or in a
    // mod, accumulates wall time per method, and the report shows the top N instead of one opaque bucket.
    //
    // NOT free. Every patched call costs a timestamp pair and a dictionary lookup, so read it as
    // "these are the ones worth looking at", not as a replacement for the full-frame timers.
    public static class ScriptSweep
    {
        /// <summary>
        /// False until Initialize patches at least one method; EndFrame and AppendReport do nothing
        /// while it is false.
        /// </summary>
        public static bool Active { get { return _active; } }
        private static bool _active;
        private static float _lastSpikeLog;

        /// <summary>
        /// Keyed by the patched method, so every instance of one script type adds into the same
        /// row.
        /// </summary>
        private static readonly Dictionary<MethodBase, Slot> _slots = new Dictionary<MethodBase, Slot>(1024);
        private static readonly List<Slot> _spikeScratch = new List<Slot>(1024);

        private class Slot
        {
            public string Name;
            public long Ticks;
            public int Calls;
            // Time spent in the current frame only. Drained by EndFrame.
            public long FrameTicks;
        }

        public static int PatchedCount { get; private set; }
        private static readonly string[] Methods = { "Update", "LateUpdate", "FixedUpdate" };

        public static void Initialize(Harmony harmony)
        {
            var sw = Stopwatch.StartNew();
            // First prefix and last postfix, so the time measured includes every other patch on
            // the same method.
            var pre  = new HarmonyMethod(AccessTools.Method(typeof(ScriptSweep), nameof(SweepPrefix)))  { priority = Priority.First };
            var post = new HarmonyMethod(AccessTools.Method(typeof(ScriptSweep), nameof(SweepPostfix))) { priority = Priority.Last };

            // The game lives in Assembly-CSharp; everything else swept here is another mod.
            Assembly gameAsm = typeof(EnemyIdentifier).Assembly;

            List<Type> types = new List<Type>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only game code and mod assemblies are walked; Unity and system assemblies are
                // never patched.
                if (asm != gameAsm && !IsModAssembly(asm)) continue;
                try { types.AddRange(asm.GetTypes()); }
                // A partly loadable assembly still yields the types that did load.
                catch (ReflectionTypeLoadException ex) { types.AddRange(ex.Types); }
            }

            int bad = 0;
            foreach (var t in types)
            {
                // Open generic types can't be patched as they are. Abstract types are kept: an
                // Update written there runs for every subclass that inherits it.
                if (t is null || t.IsGenericTypeDefinition) continue;
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;

                foreach (var name in Methods)
                {
                    MethodInfo m;
                    // DeclaredOnly: only patch where the method is actually written, or every subclass
                    // would share one slot and the report could not say which object was slow.
                    // Public ones too: `public void Update()` is a real thing.
                    try { m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); }
                    catch { continue; }
                    // A method with no IL body, such as an extern one, has nothing for Harmony to
                    // wrap.
                    if (m == null || m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null)
                        continue;
                    try
                    {
                        harmony.Patch(m, prefix: pre, postfix: post);
                        // Mod scripts carry their assembly name so they can be told apart from game code.
                        string modTag = t.Assembly == gameAsm ? "" : "[" + t.Assembly.GetName().Name + "] ";
                        // The slot is added only once the patch succeeds, so every slot belongs to
                        // a method that is really wrapped.
                        _slots[m] = new Slot { Name = modTag + t.Name + "." + name };
                    }
                    catch { bad++; }
                }
            }

            PatchedCount = _slots.Count;
            _active = _slots.Count > 0;
            sw.Stop();
            Plugin.Log.LogInfo($"script sweep: patched {_slots.Count} MonoBehaviour methods " +
                               $"({bad} failed) in {sw.ElapsedMilliseconds} ms. " +
                               "This adds real overhead - turn ScriptSweep off after the diagnostic run.");
        }

        // A mod assembly is one loaded from under BepInEx/, but not from BepInEx/core/ (the loader's own
        // machinery), not from the game's data folder, and never this plugin itself.
        private static bool IsModAssembly(Assembly asm)
        {
            // This plugin is left out so the sweep never times its own hooks.
            if (asm.IsDynamic || asm == typeof(ScriptSweep).Assembly) return false;
            string loc;
            try { loc = asm.Location; } catch { return false; }
            if (string.IsNullOrEmpty(loc)) return false;
            // Paths use forward slashes from here on, so the folder checks match Windows paths
            // too.
            loc = loc.Replace('\\', '/');
            if (loc.IndexOf("/ULTRAKILL_Data/", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (loc.IndexOf("/BepInEx/core/",   StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return loc.IndexOf("/BepInEx/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SweepPrefix(out long __state)
        {
            __state = Prof.Now;
        }

        private static void SweepPostfix(MethodBase __originalMethod, long __state)
        {
            Slot s;
            // Postfix is shared by every patched method; a method with no slot is ignored.
            if (_slots.TryGetValue(__originalMethod, out s))
            {
                long dt = Prof.Now - __state;
                s.Ticks += dt;
                s.FrameTicks += dt;
                s.Calls++;
            }
        }

        // Called once per frame with the frame time in ms. A frame at or over the spike threshold logs
        // the scripts that took the most of it (at most twice a second). Per-frame ticks are drained
        // either way.
        public static void EndFrame(float dtMs)
        {
            if (!_active) return;
            float thr = Cfg.SpikeLogThresholdMs.Value;
            // The threshold is the config value, and 0 or less turns spike logging off.
            if (thr > 0f && dtMs >= thr && Time.realtimeSinceStartup - _lastSpikeLog >= 0.5f)
            {
                _spikeScratch.Clear();
                foreach (var kv in _slots)
                    if (kv.Value.FrameTicks > 0) _spikeScratch.Add(kv.Value);
                _spikeScratch.Sort((a, b) => b.FrameTicks.CompareTo(a.FrameTicks));

                double sweepMs = 0;
                for (int i = 0; i < _spikeScratch.Count; i++) sweepMs += _spikeScratch[i].FrameTicks * Prof.TickToMs;

                var sb = new StringBuilder(512);
                sb.AppendFormat("SPIKE {0:F1} ms frame, {1:F1} ms of it in swept scripts. top:", dtMs, sweepMs);
                int n = Math.Min(5, _spikeScratch.Count);
                for (int i = 0; i < n; i++)
                {
                    double ms = _spikeScratch[i].FrameTicks * Prof.TickToMs;
                    // The list is sorted in descending order, so the first entry under 0.2 ms ends
                    // the list.
                    if (ms < 0.2) break;
                    sb.AppendFormat("  {0} {1:F2} ms", _spikeScratch[i].Name, ms);
                }
                Plugin.Log.LogInfo(sb.ToString());
                _lastSpikeLog = Time.realtimeSinceStartup;
            }

            // This runs whether or not a spike was logged, so per-frame ticks never carry over
            // into the next frame.
            foreach (var kv in _slots) kv.Value.FrameTicks = 0;
        }

        public static List<(string Name, double Ms, double Calls)> Export(int frames)
        {
            var rows = new List<(string, double, double)>();
            foreach (var kv in _slots)
                if (kv.Value.Calls != 0)
                    rows.Add((kv.Value.Name, kv.Value.Ticks * Prof.TickToMs / Math.Max(frames, 1),
                              (double)kv.Value.Calls / Math.Max(frames, 1)));
            // Sorted by ms per frame, highest first.
            rows.Sort((a, b) => b.Item2.CompareTo(a.Item2));
            return rows;
        }

        public static void Reset()
        {
            // Only lifetime totals are cleared; per-frame ticks are already drained by EndFrame.
            foreach (var kv in _slots) { kv.Value.Ticks = 0; kv.Value.Calls = 0; }
        }

        // Called from Prof.BuildReport after the player loop section, so the script table reads as one
        // contiguous block.
        public static void AppendReport(StringBuilder sb, int frames, double avgFrameMs, int top = 20)
        {
            if (!_active) return;

            var rows = new List<Slot>(_slots.Count);
            foreach (var kv in _slots) if (kv.Value.Calls > 0) rows.Add(kv.Value);
            if (rows.Count == 0) return;

            rows.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));

            long total = 0;
            for (int i = 0; i < rows.Count; i++) total += rows[i].Ticks;
            // The total covers every live method, including those below the top cut.
            double totalMs = total * Prof.TickToMs / Math.Max(frames, 1);

            sb.AppendFormat("  script sweep: {0} live methods, {1:F2} ms/f total across all of them\n",
                            rows.Count, totalMs);
            int n = Math.Min(top, rows.Count);
            for (int i = 0; i < n; i++)
            {
                var s = rows[i];
                double ms = s.Ticks * Prof.TickToMs / Math.Max(frames, 1);
                // Rows are in descending order, so the first under 0.005 ms/f ends the table even
                // before the top count is reached.
                if (ms < 0.005) break;
                sb.AppendFormat("    {0,-40} {1,7:F3} ms/f  {2,5:F1}%  {3,8:F1} calls/f\n",
                                s.Name, ms,
                                avgFrameMs > 0 ? 100.0 * ms / avgFrameMs : 0,
                                (double)s.Calls / Math.Max(frames, 1));
            }
        }
    }
}
