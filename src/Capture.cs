/*
 * Writes one capture as hand-built JSON: rendering context, frame stats, gauges, timers, counters,
 * player-loop, script and engine-counter tables, saved as capture-NNN.json. Strings pass through
 * Esc and numbers through N, with invariant culture, so the output stays valid JSON under any
 * locale. Each array element adds a trailing comma except the last. WriteMemorySnapshot reuses the
 * number of the most recent JSON, so calling Write first pairs each .snap with its JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Profiling.Memory;

namespace UltraPerformance;

// Two outputs per capture window:
//   - a JSON file with the custom timers/gauges/watcher counters, a snapshot of whatever the PlayerLoop
//     and sampled-method hooks are tracking right now, and the rendering context;
//   - an Unity Memory Profiler snapshot (.snap) with everything else - native and managed bytes, GC,
//     textures, meshes - openable in the standalone Memory Profiler package.
public static class Capture
{
    private static int _seq;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    // Remaining control characters are not allowed raw in JSON strings.
                    if (c < 0x20) sb.AppendFormat(Inv, "\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    private static string N(double v)
    {
        // JSON has no NaN/Infinity literal.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "null";
        // G9 keeps enough digits to tell floats apart, for example 16.666666666 is written as
        // 16.6666667.
        return v.ToString("G9", Inv);
    }

    public static string Write(string directory)
    {
        // Clamped only for the per-frame exports below. The "frames" field still writes the raw
        // count.
        int frames = Math.Max(Prof.Frames, 1);
        var sb = new StringBuilder(64 * 1024);
        sb.Append("{\n");
        sb.AppendFormat(Inv, "  \"captureIndex\": {0},\n", _seq);
        sb.AppendFormat(Inv, "  \"realtimeSinceStartup\": {0},\n", N(Time.realtimeSinceStartup));
        sb.AppendFormat(Inv, "  \"frameCount\": {0},\n", Time.frameCount);

        string scene = "";
        // If the active scene cannot be read, the empty name is kept so the capture is still
        // written.
        try { scene = SceneManager.GetActiveScene().name; } catch { }
        sb.Append("  \"context\": {\n");
        sb.AppendFormat(Inv, "    \"scene\": \"{0}\",\n", Esc(scene));
        sb.AppendFormat(Inv, "    \"resolution\": \"{0}x{1}\",\n", Screen.width, Screen.height);
        sb.AppendFormat(Inv, "    \"fullScreen\": {0},\n", Screen.fullScreen ? "true" : "false");
        sb.AppendFormat(Inv, "    \"targetFrameRate\": {0},\n", Application.targetFrameRate);
        sb.AppendFormat(Inv, "    \"vSyncCount\": {0},\n", QualitySettings.vSyncCount);
        sb.AppendFormat(Inv, "    \"cpu\": \"{0}\",\n", Esc(SystemInfo.processorType));
        sb.AppendFormat(Inv, "    \"cpuCores\": {0},\n", SystemInfo.processorCount);
        sb.AppendFormat(Inv, "    \"gpu\": \"{0}\",\n", Esc(SystemInfo.graphicsDeviceName));
        sb.AppendFormat(Inv, "    \"gfxApi\": \"{0}\",\n", Esc(SystemInfo.graphicsDeviceType.ToString()));
        sb.AppendFormat(Inv, "    \"gfxMultiThreaded\": {0},\n",
            SystemInfo.graphicsMultiThreaded ? "true" : "false");
        sb.AppendFormat(Inv, "    \"systemMemoryMB\": {0}\n", SystemInfo.systemMemorySize);
        sb.Append("  },\n");

        sb.Append("  \"frame\": {\n");
        sb.AppendFormat(Inv, "    \"frames\": {0},\n", Prof.Frames);
        sb.AppendFormat(Inv, "    \"avgMs\": {0},\n", N(Prof.AvgFrameMs));
        sb.AppendFormat(Inv, "    \"worstMs\": {0},\n", N(Prof.WorstFrameMs));
        // An average of 16.67 ms gives about 60 fps. A zero average writes 0 instead of dividing
        // by zero.
        sb.AppendFormat(Inv, "    \"fps\": {0}\n", N(Prof.AvgFrameMs > 0 ? 1000.0 / Prof.AvgFrameMs : 0));
        sb.Append("  },\n");

        sb.AppendFormat(Inv, "  \"knobs\": \"{0}\",\n", Esc(Plugin.KnobLine()));

        sb.Append("  \"gauges\": {\n");
        sb.AppendFormat(Inv, "    \"visions\": {0}, \"visionsPeak\": {1},\n",
            Prof.GaugeVisions, Prof.GaugePeakVisions);
        sb.AppendFormat(Inv, "    \"targets\": {0}, \"targetsPeak\": {1},\n",
            Prof.GaugeTargets, Prof.GaugePeakTargets);
        sb.AppendFormat(Inv, "    \"portalSequences\": {0}, \"portalSequencesPeak\": {1},\n",
            Prof.GaugeSequences, Prof.GaugePeakSequences);
        sb.AppendFormat(Inv, "    \"portalPasses\": {0}, \"portalPassesPeak\": {1},\n",
            Prof.GaugePasses, Prof.GaugePeakPasses);
        sb.AppendFormat(Inv, "    \"onscreenPortals\": {0}, \"renderPortals\": {1}\n",
            Prof.GaugeOnscreenPortals, Prof.GaugeRenderPortals);
        sb.Append("  },\n");

        sb.Append("  \"timers\": [\n");
        var timers = Prof.ExportTimers();
        for (int i = 0; i < timers.Count; i++)
        {
            var t = timers[i];
            // The doubled braces are literal JSON braces in a format string.
            sb.AppendFormat(Inv, "    {{\"name\": \"{0}\", \"msPerFrame\": {1}, \"callsPerFrame\": {2}, \"usPerCall\": {3}}}{4}\n",
                Esc(t.Name), N(t.MsPerFrame), N(t.CallsPerFrame), N(t.UsPerCall),
                i < timers.Count - 1 ? "," : "");
        }
        sb.Append("  ],\n");

        sb.Append("  \"counters\": [\n");
        var counters = Prof.ExportCounters();
        for (int i = 0; i < counters.Count; i++)
        {
            var c = counters[i];
            sb.AppendFormat(Inv, "    {{\"name\": \"{0}\", \"perFrame\": {1}}}{2}\n",
                Esc(c.Name), N(c.PerFrame), i < counters.Count - 1 ? "," : "");
        }
        sb.Append("  ],\n");

        sb.Append("  \"playerLoop\": [\n");
        // When a source is not active, an empty list keeps the key present as an empty array.
        var loop = PlayerLoopProf.Installed
            ? PlayerLoopProf.Export(frames)
            : new List<(string Name, int Depth, double MsPerFrame, double CallsPerFrame)>();
        for (int i = 0; i < loop.Count; i++)
        {
            var e = loop[i];
            sb.AppendFormat(Inv, "    {{\"name\": \"{0}\", \"depth\": {1}, \"msPerFrame\": {2}, \"callsPerFrame\": {3}}}{4}\n",
                Esc(e.Name), e.Depth, N(e.MsPerFrame), N(e.CallsPerFrame), i < loop.Count - 1 ? "," : "");
        }
        sb.Append("  ],\n");

        sb.Append("  \"scripts\": [\n");
        var scripts = ScriptSweep.Active
            ? ScriptSweep.Export(frames)
            : new List<(string Name, double Ms, double Calls)>();
        for (int i = 0; i < scripts.Count; i++)
        {
            var s = scripts[i];
            sb.AppendFormat(Inv, "    {{\"name\": \"{0}\", \"msPerFrame\": {1}, \"callsPerFrame\": {2}}}{3}\n",
                Esc(s.Name), N(s.Ms), N(s.Calls), i < scripts.Count - 1 ? "," : "");
        }
        sb.Append("  ],\n");

        sb.Append("  \"engineCounters\": [\n");
        var eng = EngineStats.Export();
        for (int i = 0; i < eng.Count; i++)
        {
            var e = eng[i];
            sb.AppendFormat(Inv, "    {{\"name\": \"{0}\", \"avg\": {1}, \"peak\": {2}, \"unit\": \"{3}\"}}{4}\n",
                Esc(e.Name), N(e.Avg), N(e.Peak), Esc(e.Unit), i < eng.Count - 1 ? "," : "");
        }
        sb.Append("  ]\n");

        sb.Append("}\n");

        Paths.Ensure(directory);
        // The index is zero-padded, so _seq 7 writes capture-007.json.
        string jsonPath = Paths.Join(directory, string.Format(Inv, "capture-{0:000}.json", _seq));
        System.IO.File.WriteAllText(jsonPath, sb.ToString());
        // The index is incremented only after the file is written, so a failed write reuses the
        // same number next time.
        _seq++;
        return jsonPath;
    }

    // done(path, ok) is called once the snapshot has finished.
    public static void WriteMemorySnapshot(string directory, Action<string, bool> done)
    {
        try
        {
            Paths.Ensure(directory);
            // Points at the last JSON written. If none has been written yet it uses 000, which the
            // next Write also uses.
            string path = Paths.Join(directory, string.Format(Inv, "capture-{0:000}.snap", Math.Max(_seq - 1, 0)));
            // Only managed and native objects are requested. If setup throws, the exception is
            // logged as a warning and done is not called here.
            MemoryProfiler.TakeSnapshot(path, (p, ok) => done(p, ok), CaptureFlags.ManagedObjects | CaptureFlags.NativeObjects);
        }
        catch (Exception e) { Plugin.Log.LogWarning("memory snapshot failed: " + e.Message); }
    }
}
