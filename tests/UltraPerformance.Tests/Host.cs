using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltraPerformance.Tests
{
    /// <summary>
    /// The plug-in started once for the process, as example/ starts it, from a config file that a
    /// user edited after an earlier start: profiler and its start-time diagnostics on, reports only
    /// on demand, and a game build id from another build.
    /// </summary>
    public sealed class Host
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "up-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly StringWriter Log = new StringWriter();

        public Host()
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "dralevia.ultraperformance.cfg"),
                "[Compat]\nKnownGameBuild = 0123\n\n[Profiler]\nEnabled = true\nReportInterval = 1000\nScriptSweep = true\nPlayerLoopProfile = true\n" +
                "InstrumentCameraRender = true\nDumpAllCounters = true\n");
            Console.SetOut(Log);
            Program.Start(ConfigDir);
            Engine.Frame();
        }

        /// <summary>Log written since the mark.</summary>
        public static string Since(int mark) => Log.ToString().Substring(mark);
        public static int Mark => Log.ToString().Length;

        public static void Frames(int n, KeyCode key = KeyCode.None)
        {
            if (key != KeyCode.None) Engine.Press(key);
            for (int i = 0; i < n; i++) Engine.Frame();
        }

        /// <summary>Presses a key for one frame and returns what that frame logged.</summary>
        public static string Press(KeyCode key)
        {
            int mark = Mark;
            Frames(1, key);
            return Since(mark);
        }

        /// <summary>Clears the scene and builds the example's level, without its per-frame driver when asked.</summary>
        public static Level NewLevel(bool driven = false)
        {
            SceneManager.UnloadScene(SceneManager.GetActiveScene());
            var level = Level.Build();
            if (!driven) UnityEngine.Object.Destroy(level);
            return level;
        }

        /// <summary>Sets an entry for the test's length.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        /// <summary>Runs the example program in its own process, in dir, and returns what it printed.</summary>
        public static string RunExample(string dir, string args)
        {
            var dll = typeof(Program).Assembly.Location;
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<Host> { }
}
