// Stand-in for the Unity engine's frame: time, keyboard input, the player loop that calls the
// scripts, and Engine, the one call by which the host runs a frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    /// <summary>The host's side of the engine: it presses keys and runs frames.</summary>
    public static class Engine
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>Seconds each frame advances the clock by.</summary>
        public static float FrameSeconds { get; set; } = 1f / 60f;

        /// <summary>Presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        /// <summary>One frame: the clock advances, the current player loop runs, the frame's keys are released.</summary>
        public static void Frame()
        {
            var watch = Stopwatch.StartNew();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            Time.frameCount++;
            // Both clocks step by the fixed FrameSeconds, however long the frame really took,
            // unlike Unity, where they follow measured wall-clock time.
            Time.unscaledDeltaTime = FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();
            GUI.Drawn.Clear();

            Run(LowLevel.PlayerLoop.GetCurrentPlayerLoop());

            Input.Down.Clear();
            EngineCounters.Publish(watch.Elapsed.Ticks * 100, GC.GetAllocatedBytesForCurrentThread() - allocated, GC.GetTotalMemory(false));
        }

        private static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            if (system.subSystemList != null)
                foreach (var sub in system.subSystemList) Run(sub);
        }

        internal static void RenderCameras()
        {
            foreach (var cam in Object.FindObjectsOfType<Camera>())
                if (cam.enabled) cam.Draw();
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    // The phases of the default player loop and the systems inside them.
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct PlayerUpdateCanvases { } public struct FinishFrameRendering { } }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem _current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => _current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => _current = loop;

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            static PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] subs) => new PlayerLoopSystem { type = type, subSystemList = subs };
            static PlayerLoopSystem Sys(Type type, PlayerLoopSystem.UpdateFunction run) => new PlayerLoopSystem { type = type, updateDelegate = run };
            // This loop broadcasts FixedUpdate exactly once per frame whatever fixedDeltaTime is,
            // unlike Unity, which runs it zero or more times per frame depending on elapsed time.
            return Phase(null,
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), () => MonoBehaviour.Broadcast("FixedUpdate"))),
                Phase(typeof(UnityEngine.PlayerLoop.Update),
                    Sys(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), () => MonoBehaviour.Broadcast("Update"))),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => MonoBehaviour.Broadcast("LateUpdate"))),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), () => MonoBehaviour.Broadcast("OnGUI")),
                    Sys(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Engine.RenderCameras)));
        }
    }
}
