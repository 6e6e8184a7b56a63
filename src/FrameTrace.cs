/*
 * Records one row of per-frame measurements into a flat float buffer for a limited time, then
 * writes the rows to a CSV file. Start fixes the column layout and snapshots the cumulative tick
 * totals of the timers and player-loop phases. Record runs at the end of each player loop and
 * turns each cumulative total into this frame's share by subtracting the previous snapshot. It
 * calls Stop once the row capacity or the time limit is reached. NoteFixedStep counts fixed steps
 * between Records, and Stop serializes the rows and releases the buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltraPerformance;

// Per-frame columns instead of the per-second report, for telling spikes apart from steady
// cost.
public static class FrameTrace
{
    /// <summary>
    /// The number of T timers; Record reads exactly this many from Prof and Start names this many
    /// columns.
    /// </summary>
    private const int TimerCount = (int)T._Count;

    private static float[] _data;       // rows*stride, floats are plenty for these magnitudes
    private static string[] _columns;
    /// <summary>
    /// Cells per row, equal to the column count; row r starts at r * _stride in _data.
    /// </summary>
    private static int _stride;
    private static int _capacity;
    private static int _rows;
    private static bool _running;
    private static float _endTime;
    /// <summary>
    /// Cumulative tick totals seen at the previous Record (or at Start), so each row stores only
    /// the ticks spent since then.
    /// </summary>
    private static long[] _prevTimerTicks;
    private static long[] _prevPhaseTicks;
    private static int _fixedStepsThisFrame;

    // Called from the FixedUpdate phase Begin delegate, so the trace can show how many fixed
    // steps fell inside a frame.
    public static void NoteFixedStep()
    {
        // Counted only while tracing; Record writes the count into the row and clears it, so each
        // row holds that frame's steps.
        if (_running) _fixedStepsThisFrame++;
    }

    public static bool Running => _running;
    public static int Rows => _rows;

    public static void Start(float seconds, int maxFrames = 40000)
    {
        // A second Start during a trace is ignored, so the running trace keeps its columns and
        // buffer.
        if (_running) return;
        var cols = new List<string> { "frame", "dtMs" };
        for (int t = 0; t < TimerCount; t++) cols.Add("t." + (T)t);
        var phases = PlayerLoopProf.Installed ? PlayerLoopProf.PhaseNames() : Array.Empty<string>();
        for (int i = 0; i < phases.Length; i++) cols.Add("pl." + phases[i]);
        var counterNames = EngineStats.CounterNames();
        for (int i = 0; i < counterNames.Length; i++) cols.Add("ec." + counterNames[i].Replace(' ', '_'));
        cols.Add("timeScale"); cols.Add("fixedSteps");
        // Per-frame gauges captured by the patches.
        cols.Add("portalPasses"); cols.Add("onscreenPortals"); cols.Add("visions"); cols.Add("targets");
        _columns = cols.ToArray();
        _stride = _columns.Length;
        _capacity = maxFrames;
        long cells = (long)_capacity * _stride;
        // Buffer size is rows times columns: the default 40000 frames with 60 columns gives
        // 2,400,000 floats.
        _data = new float[cells <= int.MaxValue ? _capacity * _stride : 1];
        _rows = 0;
        _fixedStepsThisFrame = 0;
        _prevTimerTicks = new long[TimerCount];
        _prevPhaseTicks = new long[phases.Length];
        // Seeding the previous totals with the current ones makes the first row show only time
        // since Start, not everything accumulated before it.
        Prof.SnapshotTicks(_prevTimerTicks);
        if (phases.Length > 0) PlayerLoopProf.SnapshotTicks(_prevPhaseTicks);
        _endTime = Time.realtimeSinceStartup + seconds;
        _running = true;
        Plugin.Log.LogInfo($"frame trace started: {seconds:F1}s, {_stride} columns, capacity {_capacity} frames");
    }

    public static void Record()
    {
        if (!_running) return;
        // The limit check runs before writing, so the frame that crosses the limit is not
        // recorded, and Stop writes the rows gathered so far.
        if (_rows >= _capacity || Time.realtimeSinceStartup >= _endTime) { Stop(); return; }

        // Row offset: with a stride of 60, row 3 starts at index 180; c then advances once per
        // write, in the same order the header was built in Start.
        int o = _rows * _stride;
        int c = 0;
        _data[o + c++] = Time.frameCount;
        _data[o + c++] = Time.unscaledDeltaTime * 1000f;
        for (int t = 0; t < TimerCount; t++)
        {
            long now = Prof.TicksOf(t);
            long was = _prevTimerTicks[t];
            if (now < was) was = 0; // Reset() zeroed it mid-frame
            // Ticks become milliseconds through Prof.TickToMs: a timer now at 12000 ticks that was
            // at 10000 last frame stores 2000 * TickToMs.
            _data[o + c++] = (float)((now - was) * Prof.TickToMs);
            _prevTimerTicks[t] = now;
        }
        if (_prevPhaseTicks.Length > 0)
        {
            for (int i = 0; i < _prevPhaseTicks.Length; i++)
            {
                long now = PlayerLoopProf.TicksOf(i);
                long was = _prevPhaseTicks[i];
                // Same handling as the timers: a total that went backwards is taken as counting
                // from zero.
                if (now < was) was = 0;
                _data[o + c++] = (float)((now - was) * Prof.TickToMs);
                _prevPhaseTicks[i] = now;
            }
        }
        // WriteLastValues fills the engine-counter cells from the current position and returns how
        // many it wrote, which moves c past them.
        c += EngineStats.WriteLastValues(_data, o + c);
        _data[o + c++] = Time.timeScale;
        _data[o + c++] = _fixedStepsThisFrame;
        // Cleared so the next row counts only the next frame's fixed steps.
        _fixedStepsThisFrame = 0;
        _data[o + c++] = Prof.GaugePasses;
        _data[o + c++] = Prof.GaugeOnscreenPortals;
        _data[o + c++] = Prof.GaugeVisions;
        _data[o + c++] = Prof.GaugeTargets;
        _rows++;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Also writes a capture next to the trace.
    public static string Stop()
    {
        // Returns null when no trace is running; otherwise returns the path of the CSV it wrote.
        if (!_running) return null;
        // Cleared first, so any Record call made after this point returns at once.
        _running = false;
        string dir = Paths.Resolve(Cfg.CaptureDir.Value);
        Paths.Ensure(dir);
        // The file name carries the frame count at stop time, e.g. trace-18342.csv.
        string path = Paths.Join(dir, $"trace-{Time.frameCount}.csv");
        // Initial capacity allows about eight characters per cell plus room for the header.
        var sb = new StringBuilder(_rows * _stride * 8 + 1024);
        for (int i = 0; i < _columns.Length; i++) { if (i > 0) sb.Append(','); sb.Append(_columns[i]); }
        sb.Append('\n');
        for (int r = 0; r < _rows; r++)
        {
            int o = r * _stride;
            for (int c = 0; c < _stride; c++)
            {
                if (c > 0) sb.Append(',');
                float v = _data[o + c];
                // whole for the frame column, enough digits for ticks-derived ms values
                sb.Append(v.ToString(c < 1 ? "F0" : "G6", Inv));
            }
            sb.Append('\n');
        }
        File.WriteAllText(path, sb.ToString());
        Plugin.Log.LogInfo($"frame trace written: {path} ({_rows} frames x {_stride} columns)");
        // A failed capture is only logged as a warning; the trace path is still returned.
        try { Plugin.Log.LogInfo("capture written: " + Capture.Write(Paths.Resolve(Cfg.CaptureDir.Value))); }
        catch (Exception e) { Plugin.Log.LogWarning("capture alongside trace failed: " + e.Message); }
        // Drops the buffer; the next Start allocates a new one.
        _data = null;
        return path;
    }
}
