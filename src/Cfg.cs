/*
 * Declares every setting of the plugin as a static BepInEx ConfigEntry and binds them all to one
 * ConfigFile in Init. Each field stays null until Init has run, so Init must come before any patch
 * or profiler code reads a .Value. The vision and idol patches read their switch on every call, so
 * a value changed while the game runs takes effect on the next call. The section strings group the
 * entries under headings in the config file. Init only declares entries and checks no ranges or
 * relations between them, so any handling of odd values is up to the code that reads them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace UltraPerformance
{
    public static class Cfg
    {
        /// <summary>
        /// The first five switches gate the allocation and exception fixes. The patches in
        /// Patch_VisionHot.cs check theirs at the top of their prefix and return true when it is
        /// off, which lets the game's own method run unchanged.
        /// </summary>
        public static ConfigEntry<bool> FixVisionFilterAlloc;
        public static ConfigEntry<bool> FixIdolTrySeeHoist;
        public static ConfigEntry<bool> FixEnemyTrackerListAlloc;
        public static ConfigEntry<bool> FixMannequinOverlapAlloc;
        public static ConfigEntry<bool> FixExceptionSpam;
        /// <summary>
        /// CullByMaxDistance and MaxVisionDistance act as a pair. The distance has an effect only
        /// while the switch is on.
        /// </summary>
        public static ConfigEntry<bool> CullByMaxDistance;
        public static ConfigEntry<float> MaxVisionDistance;
        public static ConfigEntry<bool> CullCulledSequences;
        /// <summary>
        /// Like several numbers further down, 0 here is a sentinel for the game's own value, not a
        /// real step. Code reading it must test for 0 before using it as a step size.
        /// </summary>
        public static ConfigEntry<float> MannequinClingIncrement;
        public static ConfigEntry<bool> FixFraudTweaksExplosions;
        public static ConfigEntry<bool> FastFraudTweaksBounds;
        public static ConfigEntry<string> KnownGameBuild;

        /// <summary>
        /// The two pixel-area thresholds are independent entries. Nothing in Init says how a reader
        /// combines them when both are non-zero.
        /// </summary>
        public static ConfigEntry<float> PortalMinPixelArea;
        public static ConfigEntry<float> PortalMinPixelAreaFraction;
        public static ConfigEntry<float> PortalMaxDistance;
        /// <summary>
        /// MaxRecursions and the adaptive group both limit portal depth. When AdaptiveRecursion is
        /// on, the adaptive values take over.
        /// </summary>
        public static ConfigEntry<int> PortalMaxRecursions;
        public static ConfigEntry<bool> PortalAdaptiveRecursion;
        public static ConfigEntry<int> PortalAdaptiveNearDepth;
        public static ConfigEntry<int> PortalAdaptiveFarDepth;
        /// <summary>
        /// The size thresholds form three bands. At or above NearSize a portal gets NearDepth,
        /// below FarSize it gets FarDepth, and between them it gets NearDepth minus one. Init does
        /// not check that NearSize is larger than FarSize.
        /// </summary>
        public static ConfigEntry<float> PortalAdaptiveNearSize;
        public static ConfigEntry<float> PortalAdaptiveFarSize;
        public static ConfigEntry<bool> PortalFallbackForAll;
        public static ConfigEntry<int> PortalFallbackTexSize;
        public static ConfigEntry<int> PortalFallbackRefreshFrames;
        public static ConfigEntry<bool> NoDistanceSort;
        /// <summary>
        /// 0 keeps Unity's own pool size. Any other value is a worker count, not an offset.
        /// </summary>
        public static ConfigEntry<int> JobWorkerCount;

        /// <summary>
        /// Only Measure gates the profiler group; every later Profiler entry matters only while it
        /// is on.
        /// </summary>
        public static ConfigEntry<bool> Measure;
        public static ConfigEntry<float> ReportInterval;
        public static ConfigEntry<bool> LogReports;
        public static ConfigEntry<bool> MeasureCullPotential;
        public static ConfigEntry<bool> OverlayOnByDefault;
        /// <summary>
        /// The hotkeys are stored as Unity KeyCode values, so the config file holds the enum member
        /// name.
        /// </summary>
        public static ConfigEntry<KeyCode> OverlayKey;
        public static ConfigEntry<KeyCode> DumpKey;
        public static ConfigEntry<bool> InstrumentCameraRender;
        public static ConfigEntry<bool> DumpAllCounters;
        public static ConfigEntry<bool> ScriptSweep;
        public static ConfigEntry<float> SpikeLogThresholdMs;
        public static ConfigEntry<bool> PlayerLoopProfile;
        public static ConfigEntry<int> PlayerLoopDepth;
        public static ConfigEntry<KeyCode> CaptureKey;
        public static ConfigEntry<string> CaptureDir;
        public static ConfigEntry<bool> CaptureMemorySnapshot;
        public static ConfigEntry<KeyCode> TraceKey;
        public static ConfigEntry<float> TraceSeconds;
        public static ConfigEntry<KeyCode> BatchAuditKey;

        /// <summary>
        /// Call this once at startup with the plugin's ConfigFile. Bind looks up the section and
        /// key pair: if the file already holds a value there, that value is loaded, and only a
        /// missing key gets the default written here. So changing a default only affects installs
        /// without that key, and renaming a section or key leaves the old value behind and starts
        /// from the default.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            FixVisionFilterAlloc = c.Bind("Fixes (safe)", "VisionFilterAlloc", true,
                "Enemy.GetVisionFilter() allocates a new filter array every FixedUpdate for every enemy (50 times a second each). Returns cached filters instead. Behaviour identical.");
            FixIdolTrySeeHoist = c.Bind("Fixes (safe)", "IdolTrySeeHoist", true,
                "Idol.PickNewTarget() repeats the same vision query inside a 7 x N loop. Runs it once. Target choice is unchanged, including the original scoring quirk.");
            // Unlike the other safe fixes this defaults to false.
            // Patch_EnemyTracker_GetCurrentEnemies and Patch_EnemyTracker_GetEnemiesOfType
            // therefore pass straight through to the game's methods unless a user enables it.
            FixEnemyTrackerListAlloc = c.Bind("Fixes (safe)", "EnemyTrackerListAlloc", false,
                "Caches EnemyTracker.GetCurrentEnemies() once per frame instead of rebuilding the list on every call. " +
                "Off by default: the saving is small, and an enemy that dies mid-frame stays in the list until the next frame.");
            FixMannequinOverlapAlloc = c.Bind("Fixes (safe)", "MannequinOverlapAlloc", true,
                "Mannequin.CheckClings() uses the allocating Physics.OverlapSphere while airborne. Switches to the non-allocating version. Behaviour identical.");
            FixExceptionSpam = c.Bind("Fixes (safe)", "ExceptionSpam", true,
                "FadeOut.Update and Explosion.FixedUpdate can throw a NullReferenceException every frame. " +
                "Each one costs a stack trace and a log write. The exception aborts the method anyway, " +
                "so skipping the call when it would throw is behaviour-identical.");

            // Every entry in this section defaults to off or to 0, so enemy AI is unchanged unless
            // a user opts in.
            CullByMaxDistance = c.Bind("Fixes (behaviour)", "CullByMaxDistance", false,
                "Enforces Vision.maxDistance, which the game declares but never reads: enemies ignore targets further than MaxVisionDistance. Changes AI behaviour.");
            MaxVisionDistance = c.Bind("Fixes (behaviour)", "MaxVisionDistance", 120f, "Distance used by CullByMaxDistance. 120 is the value the game declares.");
            CullCulledSequences = c.Bind("Fixes (behaviour)", "CullCulledSequences", false,
                "Enemy vision skips portal paths the renderer has already culled. " +
                "Changes AI behaviour: Puppets, Idols, Ferrymen and Stalkers can currently see through culled portal paths and would stop.");
            // With 0 the game keeps its 1.5 step. Setting 3.0 doubles the step, so a walk of a
            // given length needs half as many steps and half as many raycasts.
            MannequinClingIncrement = c.Bind("Fixes (behaviour)", "MannequinClingIncrement", 0f,
                "0 = game default (1.5). Mannequin wall-walking fires two raycasts per step; a larger step fires fewer " +
                "(3.0 halves them). Changes AI behaviour: cling-walk targets get coarser.");
            // Both compat switches default to true. Each describes itself as inert when the other
            // mod is absent, so turning them on costs nothing for users without it.
            FixFraudTweaksExplosions = c.Bind("Compat", "FixFraudTweaksExplosions", true,
                "FraudTweaks 1.6.0's explosion patch calls a portal function this game version no longer has, and throws " +
                "an exception on every explosion tick. Removes just that patch so the game's own portal check runs. " +
                "Does nothing if FraudTweaks is not installed or ships a version that matches the game.");
            FastFraudTweaksBounds = c.Bind("Compat", "FastFraudTweaksBounds", true,
                "FraudTweaks' out-of-bounds blocker check scales with the square of the number of blockers and allocates " +
                "every frame (13 ms per frame in a custom level with 647 blockers). Replaces it with a linear version that " +
                "does the same checks (and skips a deleted blocker instead of throwing every frame). Does nothing if FraudTweaks is not installed.");
            KnownGameBuild = c.Bind("Compat", "KnownGameBuild", "",
                "Written by the plugin. When the game updates, the plugin logs which of its patches still applied. Clear this to silence the warning once.");

            // A worked case for the fraction: at 1920x1080 the screen is 2,073,600 pixels, so
            // 0.005 skips portals under about 10,368 pixels. The absolute MinPixelArea would need
            // that same number typed in, and it would be wrong after a resolution change.
            PortalMinPixelArea = c.Bind("Portal render", "MinPixelArea", 0f,
                "0 = game default (2). Portals covering fewer screen pixels than this are not rendered. " +
                "COST: skipped portals render black. Prefer MinPixelAreaFraction.");
            PortalMinPixelAreaFraction = c.Bind("Portal render", "MinPixelAreaFraction", 0f,
                "0 = off. Same as MinPixelArea but as a fraction of the screen, so one value works at any resolution. " +
                "0.005 = skip portals smaller than 0.5% of the screen. COST: skipped portals render black.");
            // A value of 0 means no distance limit. Any positive value is a cut-off in world
            // units, measured against the portal's distance from the camera.
            PortalMaxDistance = c.Bind("Portal render", "MaxDistance", 0f,
                "0 = game default (unlimited). Portals further than this are not rendered. COST: they render black.");
            // With this section's defaults (both depth limits off), portals render exactly as the
            // game does. FallbackForAllPortals, FallbackTextureSize and FallbackRefreshFrames only
            // matter once a depth limit is set.
            PortalMaxRecursions = c.Bind("Portal render", "MaxRecursions", 0,
                "0 = game default (3). Limits how many portals deep a portal view renders. Every level of depth is another full scene render, " +
                "so this is the largest portal setting. At the limit the far side shows a recent snapshot instead of a live view (see FallbackForAllPortals).");
            // Example with the default sizes 0.25 and 0.08: a 2-unit portal at 8 units has an
            // apparent size of 0.25 and keeps depth 3. At 16 units it measures 0.125 and gets
            // depth 2, and at 40 units it measures 0.05 and drops to depth 1.
            PortalAdaptiveRecursion = c.Bind("Portal render", "AdaptiveRecursion", false,
                "Recursion depth by apparent size: the portal you are looking through keeps full depth, small and distant ones drop to AdaptiveFarDepth. " +
                "Never raises a portal above the level's own setting. Overrides MaxRecursions. Measured 110 -> 240 fps in a portal-heavy Fraud scene.");
            // Keep NearDepth at or above FarDepth. Init does not enforce this, and the middle band
            // is derived from NearDepth alone.
            PortalAdaptiveNearDepth = c.Bind("Portal render", "AdaptiveNearDepth", 3, "Depth for portals that fill a lot of the view. 3 = the game's default.");
            PortalAdaptiveFarDepth = c.Bind("Portal render", "AdaptiveFarDepth", 1, "Depth for small or distant portals.");
            PortalAdaptiveNearSize = c.Bind("Portal render", "AdaptiveNearSize", 0.25f,
                "Apparent size (portal size / distance) at or above which a portal gets AdaptiveNearDepth. " +
                "0.25 is about a 5-unit portal at 20 units. Lower = more portals at full depth.");
            PortalAdaptiveFarSize = c.Bind("Portal render", "AdaptiveFarSize", 0.08f,
                "Apparent size below which a portal gets AdaptiveFarDepth. In between it gets one level less than AdaptiveNearDepth.");
            // This defaults to true but stays inactive on a fresh install, because both depth
            // limits are off by default.
            PortalFallbackForAll = c.Bind("Portal render", "FallbackForAllPortals", true,
                "Only acts while MaxRecursions or AdaptiveRecursion is on. Without it, portals at the depth limit render black; " +
                "with it they show a snapshot of their far side, refreshed every frame the portal is rendered. COST: one small copy per visible portal per frame.");
            // Only the width is configured. For example, a portal twice as tall as it is wide
            // would get a 512 x 1024 snapshot at the default.
            PortalFallbackTexSize = c.Bind("Portal render", "FallbackTextureSize", 512,
                "Width in pixels of the fallback snapshots (height follows the portal's shape). The game uses 256 for its own.");
            // Example: with the default 8 and four limited portals in rotation, each portal's far
            // side refreshes once every 32 frames. At 60 fps that is about twice a second.
            PortalFallbackRefreshFrames = c.Bind("Portal render", "FallbackRefreshFrames", 8,
                "A portal only ever seen through other portals is never rendered itself, so its snapshot would go stale. " +
                "Every this many frames one limited portal renders one level deeper, in rotation, to refresh the ones behind it. 0 = off.");
            NoDistanceSort = c.Bind("Render", "NoDistanceSort", false,
                "Sorts opaque objects by material instead of by distance, which can cut material switches on the main thread. " +
                "COST: more overdraw on the GPU. Measure before keeping it.");
            // Example: on a machine with 16 hardware threads but the game pinned to 4 cores, 4
            // keeps the worker count within the pinned cores.
            JobWorkerCount = c.Bind("Threads", "JobWorkerCount", 0,
                "0 = game default. Unity sizes its job thread pool from the CPU's thread count and ignores CPU affinity, so a game pinned to fewer cores runs more worker threads than it has cores. " +
                "Lower values (6, 4) can reduce contention there. Measure before keeping it.");

            // This defaults to off, so the profiler, its hotkeys and the opt-in diagnostics cost
            // nothing until a user enables it.
            Measure = c.Bind("Profiler", "Enabled", false,
                "Master switch for the profiler: the periodic report, every hotkey, and the opt-in diagnostics below " +
                "(ScriptSweep, PlayerLoopProfile, InstrumentCameraRender), which only install when this is on. " +
                "Off: the fixes run with no measurement overhead and the plugin reads no input.");
            // Each average in a report covers one interval. With the default 5 seconds at 60 fps,
            // that is about 300 frames.
            ReportInterval = c.Bind("Profiler", "ReportInterval", 5f, "Seconds between reports. Counters reset each report.");
            LogReports = c.Bind("Profiler", "LogToConsole", true, "Write each report to the BepInEx log.");
            MeasureCullPotential = c.Bind("Profiler", "MeasureCullPotential", false,
                "Report how many enemy-vision candidates CullByMaxDistance / CullCulledSequences would remove, without applying them.");
            OverlayOnByDefault = c.Bind("Profiler", "OverlayOnByDefault", false, "Show the on-screen overlay from startup.");
            OverlayKey = c.Bind("Profiler", "OverlayKey", KeyCode.F10, "Toggle the on-screen overlay.");
            DumpKey = c.Bind("Profiler", "DumpKey", KeyCode.F11, "Write a full report to the log now.");
            InstrumentCameraRender = c.Bind("Profiler", "InstrumentCameraRender", false,
                "Times UnityEngine.Camera.Render itself, separating Unity's culling and submission from the portal renderer's own per-pass work. " +
                "Patches a core engine method, so off unless you need it.");
            DumpAllCounters = c.Bind("Profiler", "DumpAllCounters", false,
                "At startup, log every engine profiler counter this game build exposes.");
            ScriptSweep = c.Bind("Profiler", "ScriptSweep", false,
                "Times every MonoBehaviour Update / LateUpdate / FixedUpdate in the game and in other mods (including other mods' patches on them) " +
                "and ranks them in the report. Adds overhead to every call: turn it on for one measurement run, then off.");
            // 12 ms corresponds to a frame slower than about 83 fps. At 60 fps (16.7 ms per frame)
            // this flags ordinary frames, so raise it for slower targets.
            SpikeLogThresholdMs = c.Bind("Profiler", "SpikeLogThresholdMs", 12f,
                "With ScriptSweep on: when a frame takes at least this many ms, log the scripts that took the most time in that frame. 0 = off. At most one log per half second.");
            PlayerLoopProfile = c.Bind("Profiler", "PlayerLoopProfile", false,
                "Times every Unity PlayerLoop phase (FixedUpdate, Update, rendering, ...), a complete non-overlapping breakdown of the frame. " +
                "Cheap. The original loop is captured first, so other mods' additions survive.");
            // Depth 1 gives the seven top-level phases. Depth 2 adds the systems nested inside
            // each phase, which means more timers per frame.
            PlayerLoopDepth = c.Bind("Profiler", "PlayerLoopDepth", 2,
                "1 = the seven top-level phases. 2 = also the engine systems inside them (e.g. FinishFrameRendering, PlayerUpdateCanvases).");
            CaptureKey = c.Bind("Profiler", "CaptureKey", KeyCode.F3,
                "Write everything the profiler knows to one JSON file: timers, counters, player loop, script sweep, engine counters, settings and machine info.");
            CaptureDir = c.Bind("Profiler", "CaptureDir", "",
                "Where capture and trace files go. Empty = an UltraPerformance folder next to the BepInEx config. " +
                "Under Proton, a path starting with '/' is treated as relative to the Steam folder; use Z:/... instead.");
            CaptureMemorySnapshot = c.Bind("Profiler", "CaptureMemorySnapshot", false,
                "Also write a Unity .snap memory snapshot with each capture. Stalls the game briefly; large file.");
            TraceKey = c.Bind("Profiler", "TraceKey", KeyCode.F9,
                "Start a per-frame trace: one CSV row per frame with every timer, player-loop phase and engine counter. Press again to stop early.");
            // At 60 fps the default 10 seconds produces about 600 CSV rows, unless the trace key
            // is pressed again to stop early.
            TraceSeconds = c.Bind("Profiler", "TraceSeconds", 10f, "How long a trace runs before it is written.");
            BatchAuditKey = c.Bind("Profiler", "BatchAuditKey", KeyCode.F2,
                "Log a one-shot rendering audit: renderers, materials, static batching, instancing, plus the quality settings. Uses FindObjectsOfType, so expect a brief hitch.");
        }
    }
}
