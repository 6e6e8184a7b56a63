/*
 * Instruments Unity's player loop by placing a timing system before and after each system, down to
 * the configured depth. Each wrapped system gets one Phase record holding accumulated ticks and a
 * call count. Install swaps in the modified loop and appends a final system that calls
 * FrameTrace.Record, and Uninstall restores the loop saved at install. Export and AppendReport
 * turn the totals into per-frame averages, and Reset zeroes them. The phase index captured by each
 * delegate is also the index the frame trace uses for its columns.
 */
using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace UltraPerformance;

// Wraps every system in the current player loop with a stopwatch so the report
// shows where frame time actually goes, down to the configured nesting depth.
public static partial class PlayerLoopProf
{
    /// <summary>
    /// The unmodified loop, kept so Uninstall can put it back.
    /// </summary>
    private static PlayerLoopSystem _original;
    private static bool _installed;
    private static readonly List<Phase> _phases = new List<Phase>();

    public static bool Installed => _installed;

    public static void Install()
    {
        if (_installed) return;
        _original = PlayerLoop.GetCurrentPlayerLoop();
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        var subs = loop.subSystemList;
        // Returns without setting _installed, so Install can be tried again later.
        if (subs == null || subs.Length == 0)
        {
            Plugin.Log.LogWarning("player loop is empty; not instrumenting");
            return;
        }
        // Only the subsystems are wrapped; the root loop system itself is not timed.
        loop.subSystemList = Wrap(subs, "", Cfg.PlayerLoopDepth.Value);
        var list = new List<PlayerLoopSystem>(loop.subSystemList);
        // Close out the frame's measurement window so its timers can be diffed per frame
        // by the trace.
        list.Add(new PlayerLoopSystem { type = typeof(End<FrameEnd>), updateDelegate = FrameTrace.Record });
        loop.subSystemList = list.ToArray();
        PlayerLoop.SetPlayerLoop(loop);
        _installed = true;
        Plugin.Log.LogInfo($"player loop instrumented: {_phases.Count} top-level phases wrapped");
    }

    private static PlayerLoopSystem[] Wrap(PlayerLoopSystem[] systems, string prefix, int depth)
    {
        // Each timed system becomes three entries (begin marker, the system, end marker), hence
        // the triple capacity.
        var result = new List<PlayerLoopSystem>(systems.Length * 3);
        for (int i = 0; i < systems.Length; i++)
        {
            var sys = systems[i];
            // Systems with no type are kept unwrapped, since the marker types are built from
            // sys.type.
            if (sys.type == null) { result.Add(sys); continue; }
            // Children are wrapped first, so their Phase records get lower indices than their
            // parent: at depth 2, Update.ScriptRunBehaviourUpdate is added before Update.
            if (depth > 1 && sys.subSystemList != null && sys.subSystemList.Length > 0)
                sys.subSystemList = Wrap(sys.subSystemList, prefix + sys.type.Name + ".", depth - 1);

            int idx = _phases.Count;
            // Depth is 0 for top-level systems and 1 for any nested one, however deep; the name is
            // the dotted path from the top.
            _phases.Add(new Phase { Name = prefix + sys.type.Name, Depth = prefix.Length > 0 ? 1 : 0 });
            // The top-level FixedUpdate phase can run several times per rendered frame; its
            // Begin delegate also tells the frame trace how many steps that frame ran.
            bool fixedUpdate = sys.type.Name == "FixedUpdate" && prefix.Length == 0;
            result.Add(new PlayerLoopSystem
            {
                type = typeof(Begin<>).MakeGenericType(sys.type),
                updateDelegate = fixedUpdate ? (PlayerLoopSystem.UpdateFunction)(() =>
                {
                    _phases[idx].Start = Prof.Now;
                    FrameTrace.NoteFixedStep();
                }) : (PlayerLoopSystem.UpdateFunction)(() => { _phases[idx].Start = Prof.Now; }),
            });
            result.Add(sys);
            result.Add(new PlayerLoopSystem
            {
                type = typeof(End<>).MakeGenericType(sys.type),
                updateDelegate = () =>
                {
                    var p = _phases[idx];
                    // Adds this run's elapsed ticks, so a phase that runs several times in a
                    // frame, like FixedUpdate, adds every run and counts every call.
                    p.Ticks += Prof.Now - p.Start;
                    p.Calls++;
                },
            });
        }
        return result.ToArray();
    }

    public static void Uninstall()
    {
        if (!_installed) return;
        // Restoring the saved loop also removes the trace's Record system.
        PlayerLoop.SetPlayerLoop(_original);
        _installed = false;
    }

    public static List<(string Name, int Depth, double MsPerFrame, double CallsPerFrame)> Export(int frames)
    {
        var rows = new List<(string, int, double, double)>();
        for (int i = 0; i < _phases.Count; i++)
        {
            var p = _phases[i];
            // Dividing by at least one frame avoids division by zero when frames is 0.
            rows.Add((p.Name, p.Depth, p.Ticks * Prof.TickToMs / Math.Max(frames, 1), (double)p.Calls / Math.Max(frames, 1)));
        }
        return rows;
    }

    // Stable column/index mapping for the frame trace (these only grow, never reorder).
    public static string[] PhaseNames()
    {
        var names = new string[_phases.Count];
        for (int i = 0; i < _phases.Count; i++) names[i] = _phases[i].Name;
        return names;
    }
    public static long TicksOf(int i) => _phases[i].Ticks;
    public static void SnapshotTicks(long[] dest)
    {
        // Copies only as many totals as both sides hold, so an array sized before later phases
        // were added is filled without overrun.
        int n = Math.Min(dest.Length, _phases.Count);
        for (int i = 0; i < n; i++) dest[i] = _phases[i].Ticks;
    }

    public static void Reset()
    {
        for (int i = 0; i < _phases.Count; i++) { _phases[i].Ticks = 0; _phases[i].Calls = 0; }
    }

    public static void AppendReport(System.Text.StringBuilder sb, int frames, double avgFrameMs)
    {
        if (!_installed || _phases.Count == 0) return;
        double loopMs = 0;
        // Only top-level phases are summed, because nested phase time is already inside their
        // parents.
        for (int i = 0; i < _phases.Count; i++) if (_phases[i].Depth == 0) loopMs += _phases[i].Ticks * Prof.TickToMs;
        loopMs /= Math.Max(frames, 1);
        sb.AppendFormat("  player loop: {0:F2} ms/f across {1} phases (frame is {2:F2} ms)\n", loopMs, _phases.Count, avgFrameMs);
        var sorted = new List<Phase>(_phases);
        sorted.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
        for (int i = 0; i < sorted.Count; i++)
        {
            var p = sorted[i];
            double msf = p.Ticks * Prof.TickToMs / Math.Max(frames, 1);
            // Phases under 0.02 ms per frame are left out of the listing but still count in the
            // total above; 1.5 ms/f in a 16.6 ms frame prints 9.0%.
            if (msf < 0.02) continue;
            sb.AppendFormat("    {0}{1,-40} {2,7:F3} ms/f  {3,5:F1}%  {4,6:F1} calls/f\n",
                p.Depth == 0 ? "" : "  ", p.Name, msf, avgFrameMs > 0 ? 100.0 * msf / avgFrameMs : 0, (double)p.Calls / Math.Max(frames, 1));
        }
    }

    private sealed class Phase
    {
        public string Name; public int Depth;
        public long Start, Ticks; public int Calls;
    }
}
