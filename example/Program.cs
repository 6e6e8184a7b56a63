using System;
using UltraPerformance;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: starts the plug-in as the loader would, builds a small level and runs frames.
    /// Usage: [frames] [KEY@FRAME ...], e.g. 600 F10@10 F11@120
    /// </summary>
    public static class Program
    {
        /// <summary>Like the loader: the config folder, then FraudTweaks and the plug-in on one object.</summary>
        public static Plugin Start(string configPath)
        {
            BepInEx.Paths.ConfigPath = configPath;
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<FraudTweaks.FraudTweaks>();
            return manager.AddComponent<Plugin>();
        }

        public static void Main(string[] args)
        {
            int frames = 600;
            var presses = new System.Collections.Generic.List<(KeyCode key, int frame)>();
            foreach (var arg in args)
            {
                int at = arg.IndexOf('@');
                if (at < 0) frames = int.Parse(arg);
                else presses.Add((Enum.Parse<KeyCode>(arg.Substring(0, at), true), int.Parse(arg.Substring(at + 1))));
            }

            Start("./BepInEx/config");
            Level.Build();
            for (int frame = 1; frame <= frames; frame++)
            {
                foreach (var (key, pressAt) in presses)
                    if (pressAt == frame) Engine.Press(key);
                Engine.Frame();
            }

            if (GUI.Drawn.Count == 0) return;
            Console.WriteLine("--- on screen ---");
            foreach (var drawn in GUI.Drawn) Console.WriteLine(drawn);
        }
    }
}
