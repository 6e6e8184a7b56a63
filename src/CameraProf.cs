/*
 * Times each camera's main-thread cull and render phases by hooking the static Camera.onPreCull,
 * onPreRender and onPostRender events, keeping one Row per camera instance ID in _rows. Cull time
 * runs from preCull to preRender and render time from preRender to postRender, and postRender
 * clears both timestamps so each frame starts fresh. Each preCull also applies or undoes the
 * opaque sort override. Install must run before anything is recorded, Reset zeroes the totals but
 * keeps rows and names, and Export divides the totals by a frame count for AppendReport.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UltraPerformance;

// Per-camera cost on the main thread, per frame.
public static class CameraProf
{
    private class Row
    {
        public string Name;
        public long PreCull, PreRender, CullTicks, RenderTicks;
        public int Calls;
    }
    private static readonly Dictionary<int, Row> _rows = new(8);

    private static bool _installed;
    private static bool _sortApplied;
    // Original sort mode per camera, restored once NoDistanceSort is turned off again.
    private static readonly Dictionary<int, UnityEngine.Rendering.OpaqueSortMode> _sortOriginals = new(8);

    /// <summary>
    /// Runs on every preCull, so the override follows the config live. The first sort mode seen per
    /// camera is kept as the original. Turning the option off restores that original the next time
    /// the camera culls, and only while the hooks are installed.
    /// </summary>
    private static void ApplySortMode(Camera cam)
    {
        int id = cam.GetInstanceID();
        if (Cfg.NoDistanceSort.Value)
        {
            if (cam.opaqueSortMode != UnityEngine.Rendering.OpaqueSortMode.NoDistanceSort)
            {
                if (!_sortOriginals.ContainsKey(id)) _sortOriginals[id] = cam.opaqueSortMode;
                cam.opaqueSortMode = UnityEngine.Rendering.OpaqueSortMode.NoDistanceSort;
            }
            _sortApplied = true;
            return;
        }
        if (_sortApplied && _sortOriginals.TryGetValue(id, out var orig) && cam.opaqueSortMode != orig)
            cam.opaqueSortMode = orig;
    }

    public static bool Installed => _installed;

    public static void Install()
    {
        if (_installed) return;
        // Hook both preCull and preRender so the report can put cull and render in separate columns.
        Camera.onPreCull += OnPreCull;
        Camera.onPreRender += OnPreRender;
        Camera.onPostRender += OnPostRender;
        _installed = true;
    }

    public static void Uninstall()
    {
        if (!_installed) return;
        Camera.onPreCull -= OnPreCull;
        Camera.onPreRender -= OnPreRender;
        Camera.onPostRender -= OnPostRender;
        _installed = false;
    }

    private static Row Get(Camera cam)
    {
        int id = cam.GetInstanceID();
        if (!_rows.TryGetValue(id, out var row))
        {
            // The name is captured once, so a later rename of the camera does not show in reports.
            row = new Row { Name = string.IsNullOrEmpty(cam.name) ? "(unnamed)" : cam.name };
            _rows[id] = row;
        }
        return row;
    }

    private static void OnPreCull(Camera cam)
    {
        if (cam == null) return;
        // The sort mode is applied before the Measure check, so the override works even when
        // timing is off.
        ApplySortMode(cam);
        if (!Cfg.Measure.Value) return;
        Get(cam).PreCull = Prof.Now;
    }

    private static void OnPreRender(Camera cam)
    {
        if (!Cfg.Measure.Value || cam == null) return;
        var r = Get(cam);
        r.PreRender = Prof.Now;
        // A zero PreCull means no matching preCull was seen, for example when Measure was switched
        // on mid-frame. In that case cull time is skipped rather than measured from zero.
        if (r.PreCull != 0) r.CullTicks += r.PreRender - r.PreCull;
    }

    private static void OnPostRender(Camera cam)
    {
        if (!Cfg.Measure.Value || cam == null) return;
        var r = Get(cam);
        // A callback firing with no preRender timestamp pending is counted but not timed.
        if (r.PreRender != 0) r.RenderTicks += Prof.Now - r.PreRender;
        r.Calls++;
        r.PreCull = 0;
        r.PreRender = 0;
    }

    public static void Reset()
    {
        foreach (var kv in _rows)
        {
            kv.Value.CullTicks = 0;
            kv.Value.RenderTicks = 0;
            kv.Value.Calls = 0;
        }
    }

    // (name, callsPerFrame, msPerFrame cull, msPerFrame render). Sorted by total descending.
    public static List<(string Name, double CallsPerFrame, double CullMs, double RenderMs)> Export(int frames)
    {
        // Clamping to 1 avoids dividing by zero. For example, 120 calls over 60 frames gives 2.0
        // calls per frame.
        int f = Math.Max(frames, 1);
        var list = new List<(string, double, double, double)>();
        foreach (var kv in _rows)
        {
            var r = kv.Value;
            // Cameras that have not rendered since the last Reset are left out.
            if (r.Calls == 0) continue;
            list.Add((r.Name,
                (double)r.Calls / f,
                r.CullTicks * Prof.TickToMs / f,
                r.RenderTicks * Prof.TickToMs / f));
        }
        list.Sort((a, b) => (b.Item3 + b.Item4).CompareTo(a.Item3 + a.Item4));
        return list;
    }

    public static void AppendReport(StringBuilder sb, int frames, double avgFrameMs)
    {
        if (!_installed || _rows.Count == 0) return;
        var list = Export(frames);
        if (list.Count == 0) return;
        double totalMs = 0;
        foreach (var e in list) totalMs += e.CullMs + e.RenderMs;
        // There is no newline here, so the legend appended next shares this header line.
        sb.AppendFormat("  cameras: {0:F2} ms/f on the main thread across {1} cameras",
            totalMs, list.Count);
        sb.Append("  (cull = preCull->preRender, render = preRender->postRender; main camera includes portal passes)\n");
        foreach (var e in list)
        {
            // Rows under 0.01 ms/f are hidden but still counted in the total and camera count
            // above.
            if (e.CullMs + e.RenderMs < 0.01) continue;
            sb.AppendFormat("    {0,-30} {1,6:F1}/f  cull {2,7:F3} ms/f  render {3,7:F3} ms/f  {4,5:F1}%\n",
                e.Name, e.CallsPerFrame, e.CullMs, e.RenderMs,
                avgFrameMs > 0 ? 100.0 * (e.CullMs + e.RenderMs) / avgFrameMs : 0);
        }
    }
}
