/*
 * Loads a BepInEx plugin that reads its config, applies each Harmony patch group on its own, and
 * records any group that fails by its label instead of stopping. It then starts the measurement
 * subsystems and checks whether the game assembly changed since the last run. Update drives
 * per-frame profiling, periodic reports and hotkeys, and OnGUI draws the compact report as an
 * overlay. PortalFallback forces portals to poll and gives them snapshot textures while a
 * recursion clamp is active, restores the flags it changed, and frees its textures after their
 * portal is gone. The patch classes time PortalRenderV2, PortalManagerV2 and Camera.Render methods
 * by passing a Harmony prefix timestamp to the postfix.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraPerformance
{
    /// <summary>
    /// Entry point + measurement core. Every patch group is applied in
    /// isolation, so one that no longer fits the game is switched off alone.
    /// </summary>
    [BepInPlugin(Guid, "UltraPerformance", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id, so every patch
        /// applied here has this owner id.
        /// </summary>
        public const string Guid = "dralevia.ultraperformance";

        /// <summary>
        /// Set in Awake so static helpers such as PortalFallback can log; they are null before
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Created in Awake and used again in Start for mod compat and the script sweep, which
        /// relies on Unity running Awake before Start.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Unscaled seconds since the last report; Update and Announce set it back to zero.
        /// </summary>
        private float _sinceReport;
        private bool _overlay;
        /// <summary>
        /// Stays empty until the first report while the overlay is on; OnGUI draws nothing while it
        /// is empty.
        /// </summary>
        private string _overlayText = "";
        private GUIStyle _style;
        /// <summary>
        /// Filled by ApplyManual; Awake's summary and CheckGameBuild read it, and Start can still
        /// append the script sweep label later.
        /// </summary>
        private readonly List<string> _patchFailures = new List<string>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Hides the host GameObject and keeps it from being saved with scenes, so the plugin's
            // Update and OnGUI keep running across level loads.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Must run before any Cfg value below is read.
            Cfg.Init(Config);

            _overlay = Cfg.OverlayOnByDefault.Value;

            _harmony = new Harmony(Guid);

            // Each call is independent, so a failing class only adds its own type name to
            // _patchFailures and the next class is still tried.
            ApplyClass(typeof(Patch_TargetTracker_UpdateData));
            ApplyClass(typeof(Patch_PortalScene_Sync));

            ApplyClass(typeof(Patch_Vision_TrySee));
            ApplyClass(typeof(Patch_Enemy_GetVisionFilter));
            ApplyClass(typeof(Patch_EnemyTracker_GetCurrentEnemies));
            ApplyClass(typeof(Patch_EnemyTracker_GetEnemiesOfType));
            ApplyClass(typeof(Patch_EnemyScanner_Tick));
            ApplyClass(typeof(Patch_Idol_PickNewTarget));
            ApplyClass(typeof(Patch_Mannequin_EvaluateMaxClingWalkDistance));
            ApplyClass(typeof(Patch_Mannequin_RelocateWhileClinging));
            ApplyClass(typeof(Patch_Mannequin_CheckClings));
            ApplyClass(typeof(Patch_FadeOut_Update));
            ApplyClass(typeof(Patch_Explosion_FixedUpdate));
            ApplyClass(typeof(Patch_PortalRender_Setup));
            ApplyClass(typeof(Patch_PortalRender_Render));
            ApplyClass(typeof(Patch_PortalRender_DepthPrepass));
            ApplyClass(typeof(Patch_PortalRender_UpdatePortalLights));
            ApplyClass(typeof(Patch_PortalManager_UpdateAwareRenderers));

            // Target looked up by hand, so a miss fails only this group.
            ApplyManual("TargetDataExtensions.IsObstructed", () =>
            {
                // Target returns null when the method is missing; the throw turns that into a
                // recorded failure under this label.
                var m = Patch_IsObstructed.Target();
                if (m == null) throw new Exception("method not found");
                _harmony.Patch(m,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch_IsObstructed), "Prefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_IsObstructed), "Postfix")));
            });

            // Diagnostic only: applied when both Measure and
            // InstrumentCameraRender are on.
            if (Cfg.Measure.Value && Cfg.InstrumentCameraRender.Value)
            {
                ApplyManual("Camera.Render (diagnostic)", () =>
                {
                    var m = Patch_Camera_Render.Target();
                    if (m == null) throw new Exception("method not found");
                    _harmony.Patch(m,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch_Camera_Render), "Prefix")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_Camera_Render), "Postfix")));
                });
            }

            // These setup calls sit outside ApplyManual, so they never appear in the patch failure
            // list.
            EngineStats.Initialize(Cfg.DumpAllCounters.Value);
            CameraProf.Install();

            // Applies the configured worker count at startup; F7 calls it again after changing the
            // value.
            JobWorkers.Apply();

            if (Cfg.Measure.Value && Cfg.PlayerLoopProfile.Value)
                ApplyManual("player loop profile", () => PlayerLoopProf.Install());

            // Reset after every hook is installed so the first report window starts from zero.
            Prof.Reset();

            Log.LogInfo($"UltraPerformance ready. " +
                        (_patchFailures.Count == 0
                            ? "all patches applied."
                            : $"{_patchFailures.Count} patch group(s) failed: {string.Join(", ", _patchFailures)}"));

            // Runs after the summary so it sees every failure from Awake; failures added later in
            // Start are not part of its warning.
            CheckGameBuild();

            Log.LogInfo($"overlay={Cfg.OverlayKey.Value}  dump={Cfg.DumpKey.Value}  config={Config.ConfigFilePath}");
        }

        /// <summary>
        /// Every fix here targets a specific game build. A game update must
        /// be reported loudly, naming the groups that no longer apply.
        /// </summary>
        private void CheckGameBuild()
        {
            string build;
            try
            {
                // The module version id is a GUID that changes when the game assembly is rebuilt;
                // format "N" gives 32 hex digits without dashes.
                build = typeof(EnemyIdentifier).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            }
            catch (Exception e)
            {
                Log.LogWarning($"could not read game build id: {e.Message}");
                return;
            }

            // An empty stored value means no earlier run, so the id is only recorded, not
            // compared.
            string known = Cfg.KnownGameBuild.Value;
            if (string.IsNullOrEmpty(known))
                Log.LogInfo($"game build id {build} recorded.");
            else if (known != build)
                Log.LogWarning(
                    $"GAME UPDATED since this plugin last ran (build {known} -> {build}). " +
                    (_patchFailures.Count == 0
                        ? "Every patch group still applied, but re-check behaviour before trusting the game-code fixes."
                        : $"These patch groups no longer apply and are OFF: {string.Join(", ", _patchFailures)}. " +
                          "Engine-level features are unaffected."));

            // Stored every time, so the next run compares against this build and the update
            // warning shows only once per change.
            Cfg.KnownGameBuild.Value = build;
        }

        private void Start()
        {
            // Exceptions from ModCompat are logged here but not added to _patchFailures.
            try { ModCompat.Apply(_harmony); }
            catch (Exception e) { Log.LogWarning($"mod compat fixes failed: {e.Message}"); }

            // Scripting-cost sweep runs last, after all other patches are in.
            if (Cfg.Measure.Value && Cfg.ScriptSweep.Value)
                ApplyManual("script sweep", () => ScriptSweep.Initialize(_harmony));
        }

        /// <summary>
        /// One patch group = one class. A single failing patch must not take
        /// the whole mod down, and it is recorded for later reporting.
        /// </summary>
        private void ApplyClass(Type t)
        {
            // The class processor reads the class's HarmonyPatch attributes; a target that no
            // longer exists throws, and ApplyManual records it under the class name.
            ApplyManual(t.Name, () => _harmony.CreateClassProcessor(t).Patch());
        }

        /// <summary>
        /// Runs one patch group; a failure is logged and recorded, not thrown.
        /// </summary>
        private void ApplyManual(string label, Action apply)
        {
            // Any exception type counts as a failure of this group only; Awake keeps going with
            // the next group.
            try
            {
                apply();
            }
            catch (Exception e)
            {
                _patchFailures.Add(label);
                Log.LogWarning($"patch group '{label}' failed (continuing without it): {e.Message}");
            }
        }

        private void Update()
        {
            // Runs regardless of Measure.
            ScriptSweep.EndFrame(Time.unscaledDeltaTime * 1000f);

            // Everything below, including hotkeys, only works when Measure is on.
            if (!Cfg.Measure.Value) return;

            HandleProfilerKeys();
            HandleTuningKeys();

            var dt = Time.unscaledDeltaTime;
            Prof.FrameTick(dt);
            EngineStats.Sample();
            // Without the player loop profile nothing else records the trace's rows.
            if (!PlayerLoopProf.Installed) FrameTrace.Record();

            _sinceReport += dt;
            // The interval has a floor of 0.5 s, so a configured 0.1 or 0 still reports at most
            // every half second.
            if (_sinceReport >= Mathf.Max(0.5f, Cfg.ReportInterval.Value))
            {
                _sinceReport = 0f;
                // Skips a report when the window has no frames counted, but the window is still
                // reset below.
                if (Prof.Frames > 0)
                {
                    if (Cfg.LogReports.Value) Log.LogInfo("\n" + Prof.BuildReport(compact: false));
                    // While the overlay is off the text is not refreshed, so turning it back on
                    // shows the last stored report until the next interval.
                    if (_overlay) _overlayText = Prof.BuildReport(compact: true);
                }
                // Resetting after each report makes every report cover one interval only.
                ResetWindow();
            }
        }

        private void HandleProfilerKeys()
        {
            if (Input.GetKeyDown(Cfg.OverlayKey.Value))
            {
                _overlay = !_overlay;
                Log.LogInfo($"overlay {(_overlay ? "on" : "off")}");
            }
            if (Input.GetKeyDown(Cfg.DumpKey.Value))
                Log.LogInfo("\n" + Prof.BuildReport(compact: false));

            if (Input.GetKeyDown(Cfg.BatchAuditKey.Value))
            {
                // Both dumps are joined into one string before logging, so if either throws
                // nothing is logged except the error.
                try { Log.LogInfo("\n" + SettingsDump.Run() + "\n" + BatchAudit.Run()); }
                catch (Exception e) { Log.LogError($"batch audit failed: {e}"); }
            }

            if (Input.GetKeyDown(Cfg.TraceKey.Value))
            {
                // The same key starts a trace or stops one that is running.
                if (FrameTrace.Running) FrameTrace.Stop();
                else FrameTrace.Start(Cfg.TraceSeconds.Value, 40000);
            }

            if (Input.GetKeyDown(Cfg.CaptureKey.Value))
            {
                try
                {
                    // The memory snapshot goes to the same resolved directory as the capture.
                    var path = Capture.Write(Paths.Resolve(Cfg.CaptureDir.Value));
                    Log.LogInfo($"CAPTURE written: {path}");

                    // Memory snapshot is written later; the callback reports the result.
                    if (Cfg.CaptureMemorySnapshot.Value)
                        Capture.WriteMemorySnapshot(
                            Paths.Resolve(Cfg.CaptureDir.Value),
                            (p, ok) => Log.LogInfo(
                                $"memory snapshot {(ok ? "written" : "FAILED")}: {p}"));
                }
                catch (Exception e) { Log.LogError($"capture failed: {e}"); }
            }
        }

        // Runtime A/B switches: no restart between variants. The values just
        // changed are announced with a window reset.
        private void HandleTuningKeys()
        {
            // recursion cycle: flat 0 (game) -> adaptive -> flat 2 -> flat 1 -> flat 0
            if (Input.GetKeyDown(KeyCode.F6))
            {
                // Cycle traced: adaptive off with 0 turns adaptive on; adaptive on becomes flat 2;
                // 2 becomes 1; any other flat value, such as 1 or 3, becomes 0.
                if (!Cfg.PortalAdaptiveRecursion.Value && Cfg.PortalMaxRecursions.Value == 0)
                    Cfg.PortalAdaptiveRecursion.Value = true;
                else if (Cfg.PortalAdaptiveRecursion.Value)
                {
                    Cfg.PortalAdaptiveRecursion.Value = false;
                    Cfg.PortalMaxRecursions.Value = 2;
                }
                else if (Cfg.PortalMaxRecursions.Value == 2)
                    Cfg.PortalMaxRecursions.Value = 1;
                else
                    Cfg.PortalMaxRecursions.Value = 0; // flat 0 = the game's own (3)
                Announce();
            }

            // workers: 0 (game) -> 6 -> 4 -> 2 -> 0
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // Traced: 6 gives 4, 4 gives 2, 0 gives 6, and any other value, such as 2 or 8,
                // gives 0. JobWorkers.Apply must follow so the new count takes effect.
                Cfg.JobWorkerCount.Value =
                    Cfg.JobWorkerCount.Value == 6 ? 4 :
                    Cfg.JobWorkerCount.Value == 4 ? 2 :
                    Cfg.JobWorkerCount.Value == 0 ? 6 : 0;
                JobWorkers.Apply();
                Announce();
            }

            if (Input.GetKeyDown(KeyCode.F8))
            {
                Cfg.NoDistanceSort.Value = !Cfg.NoDistanceSort.Value;
                Announce();
            }
        }

        private static void ResetWindow()
        {
            // Nothing is reset while a frame trace runs, so neither periodic reports nor Announce
            // clear the five accumulators during a trace.
            if (FrameTrace.Running) return;
            Prof.Reset();
            EngineStats.Reset();
            ScriptSweep.Reset();
            PlayerLoopProf.Reset();
            CameraProf.Reset();
        }

        // What is actually in effect, as one line in every report.
        internal static string KnobLine()
        {
            // Example: adaptive with near 2, far 1 and size 0.25 gives "adaptive 2/1 @near>0.25";
            // flat 0 is shown as the game's own 3.
            string recursion = Cfg.PortalAdaptiveRecursion.Value
                ? $"adaptive {Cfg.PortalAdaptiveNearDepth.Value}/{Cfg.PortalAdaptiveFarDepth.Value} @near>{Cfg.PortalAdaptiveNearSize.Value:0.###}"
                : Cfg.PortalMaxRecursions.Value == 0 ? "game(3)" : $"flat {Cfg.PortalMaxRecursions.Value}";
            // Format 0.### keeps up to three decimals, for example 0.0015 prints as "0.002".
            string pixels = Cfg.PortalMinPixelAreaFraction.Value <= 0f
                ? "game" : Cfg.PortalMinPixelAreaFraction.Value.ToString("0.###");
            return $"knobs: recursion={recursion}  fallback={PortalFallback.Describe()}  sort={(Cfg.NoDistanceSort.Value ? "noDistance" : "game")}  workers={JobWorkers.Describe()}  minAreaFrac={pixels}";
        }

        private void Announce()
        {
            // Resetting both the window and the timer makes the next report measure only the
            // settings just announced.
            ResetWindow();
            _sinceReport = 0f;
            Log.LogInfo(KnobLine());
        }

        private void OnGUI()
        {
            // Drawing is skipped until a compact report exists, even with the overlay switched on.
            if (!_overlay || _overlayText.Length == 0) return;

            // Built lazily on first draw because GUI.skin can only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    alignment = TextAnchor.UpperLeft,
                    richText = false
                };
                _style.normal.textColor = Color.white;
            }

            // Draws a translucent black 780 by 220 box at (8, 8), then the label inset 6 px left
            // and 4 px down in white.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(8, 8, 780, 220), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(14, 12, 768, 212), _overlayText, _style);
        }
    }

    /// <summary>
    /// Portal fallback: while the scene's recursion clamp is active, every
    /// portal is made to poll each time and given fallback snapshot textures.
    /// </summary>
    public static class PortalFallback
    {
        /// <summary>
        /// True between an Apply that enabled the fallback and the Restore that ends it.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Makes sure the scene-unload handler is subscribed once at most.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Persists across BoostOne calls so successive boosts move through the list instead of
        /// starting at index 0.
        /// </summary>
        private static int _cursor;

        // Per-portal poll flags, saved so they can be restored when the
        // fallback is switched off.
        private static readonly Dictionary<int, bool> _originalFlags = new Dictionary<int, bool>();

        // Snapshots we allocated, released on scene unload.
        private static readonly List<(ULTRAKILL.Portal.Portal, RenderTexture)> _owned =
                                    new List<(ULTRAKILL.Portal.Portal, RenderTexture)>();

        public static bool Active => _active;

        /// <summary>Portals handled on the last Apply().</summary>
        public static int Flagged { get; private set; }

        /// <summary>Portals given textures of our own.</summary>
        public static int Allocated { get; private set; }

        /// <summary>
        /// Running total of recursion increments made by BoostOne; nothing here resets it.
        /// </summary>
        public static long Boosts { get; private set; }

        /// <summary>Switches the fallback on for all portals while the clamp is
        /// active and the config allows it; otherwise restores the saved flags.</summary>
        public static void Apply(List<ULTRAKILL.Portal.Portal> portals, bool clampActive)
        {
            // With the clamp off or the config disallowing it, flags are restored only if an
            // earlier call enabled the fallback; otherwise nothing changes.
            if (!(clampActive && Cfg.PortalFallbackForAll.Value))
            {
                if (_active) Restore(portals);
                return;
            }
            _active = true;

            int flagged = 0;
            // Clamped so that, for example, 32 becomes 64 and 8192 becomes 4096.
            int texSize = Mathf.Clamp(Cfg.PortalFallbackTexSize.Value, 64, 4096);

            for (int i = 0; i < portals.Count; i++)
            {
                var p = portals[i];
                if (p == null) continue;

                // Only portals that were not polling are recorded and changed; those already on
                // are left alone and are not touched by Restore.
                if (!p.supportInfiniteRecursion)
                {
                    int id = p.GetInstanceID();
                    if (!_originalFlags.ContainsKey(id))
                        _originalFlags[id] = false;
                    p.supportInfiniteRecursion = true;
                }

                // A portal missing either texture gets the missing one allocated; existing
                // textures are kept.
                if (p.fakeEnterTex == null || p.fakeExitTex == null)
                    Allocate(p, texSize);

                // Counts every non-null portal, whether or not this call changed it.
                flagged++;
            }

            Flagged = flagged;
        }

        /// <summary>Allocate our own ARGB32 snapshot textures for one portal,
        /// sized to the portal's aspect ratio.</summary>
        private static void Allocate(ULTRAKILL.Portal.Portal p, int size)
        {
            // Non-plane shapes or planes with a zero dimension stay square. Example: width 4,
            // height 2 gives aspect 2, so size 512 gives height 256.
            float aspect = 1f;
            if (p.shape is ULTRAKILL.Portal.Geometry.PlaneShape ps && ps.height > 0f && ps.width > 0f)
                aspect = ps.width / ps.height;

            // Height is clamped too; aspect 100 with size 512 would round to 5 and becomes 16.
            int h = Mathf.Clamp(Mathf.RoundToInt(size / aspect), 16, 4096);

            if (p.fakeEnterTex == null)
            {
                var tEnter = new RenderTexture(size, h, 0, RenderTextureFormat.ARGB32);
                tEnter.name = "UltraPerformance fake enter";
                p.fakeEnterTex = tEnter;
                _owned.Add((p, p.fakeEnterTex));
            }
            if (p.fakeExitTex == null)
            {
                var tExit = new RenderTexture(size, h, 0, RenderTextureFormat.ARGB32);
                tExit.name = "UltraPerformance fake exit";
                p.fakeExitTex = tExit;
                _owned.Add((p, p.fakeExitTex));
            }
            // Counted once per portal handled, even if only one of its two textures was created.
            Allocated++;

            // The handler is added only once some texture has been allocated, and it stays
            // subscribed after that.
            if (!_hooked)
            {
                SceneManager.sceneUnloaded += OnSceneUnloaded;
                _hooked = true;
            }
        }

        /// <summary>Release the textures we allocated once their portal is
        /// gone. Textures of portals that still exist are kept.</summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            int freed = 0;
            for (int i = _owned.Count - 1; i >= 0; i--)
            {
                var (p, rt) = _owned[i];
                // Unity's overloaded null check makes a destroyed portal compare as null, so only
                // textures of destroyed portals are freed and live ones keep theirs.
                if (p != null) continue;

                if (rt != null)
                {
                    // Release frees the GPU surface and Destroy removes the texture object itself.
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                    freed++;
                }
                // The entry is dropped whether or not its texture still existed.
                _owned.RemoveAt(i);
            }
            if (freed > 0)
                Plugin.Log.LogInfo($"portal fallback: released {freed} snapshot textures from an unloaded level");
        }

        private static void Restore(List<ULTRAKILL.Portal.Portal> portals)
        {
            for (int i = 0; i < portals.Count; i++)
            {
                var p = portals[i];
                if (p == null) continue;
                // Portals with no saved entry, including those that were already polling, are not
                // changed.
                if (_originalFlags.TryGetValue(p.GetInstanceID(), out bool orig))
                    p.supportInfiniteRecursion = orig;
            }
            // Cleared so the next activation records flags afresh from the portals' state at that
            // time.
            _originalFlags.Clear();
            _active = false;
            Flagged = 0;
        }

        /// <summary>Every refresh interval, raise the recursion budget of one
        /// portal that is still below its original value.</summary>
        public static void BoostOne(List<ULTRAKILL.Portal.Portal> portals, Dictionary<int, int> originals)
        {
            if (!_active) return;

            int interval = Cfg.PortalFallbackRefreshFrames.Value;
            if (interval <= 0 || portals.Count == 0) return;
            // Example: interval 4 boosts on frames 0, 4, 8 and so on; any other frame returns at
            // once.
            if (Time.frameCount % interval != 0) return;

            // One portal per interval, round-robin over the whole list.
            for (int tries = 0; tries < portals.Count; tries++)
            {
                // Wraps the cursor, which also covers a list that shrank since the last call.
                if (_cursor >= portals.Count) _cursor = 0;
                var p = portals[_cursor++];
                // Portals missing from originals, keyed by instance id, are skipped without a
                // boost.
                if (p == null || !originals.TryGetValue(p.GetInstanceID(), out int orig))
                    continue;
                if (p.maxRecursions >= orig)
                    continue;

                // Raises one portal by a single step, so a portal clamped to 1 with original 3
                // needs two boosts to get back.
                p.maxRecursions++;
                Boosts++;

                break;
            }
        }

        public static string Describe()
        {
            if (!_active) return "game";

            // Example output: all(12 portals, 512px, refresh 1/4f).
            return $"all({Flagged} portals, {Mathf.Clamp(Cfg.PortalFallbackTexSize.Value, 64, 4096)}px, refresh 1/{Cfg.PortalFallbackRefreshFrames.Value}f)";
        }
    }

    // ---------------------------------------------------------------------
    // PortalRenderV2 instrumentation: measures the portal renderer's own CPU
    // work.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(ULTRAKILL.Portal.PortalRenderV2), "Setup")]
    internal static class Patch_PortalRender_Setup
    {
        // Area and distance limits are set before the setup runs.
        private static void Prefix(ULTRAKILL.Portal.PortalRenderV2 __instance, out long __state)
        {
            // The timestamp taken here is handed to Postfix through Harmony's __state parameter.
            __state = Prof.Now;
            // Fraction takes precedence over the absolute number.
            float frac = Cfg.PortalMinPixelAreaFraction.Value;
            // Example: fraction 0.001 at 1920 by 1080 gives a minimum of 2073.6 pixels; with both
            // settings at 0 or below, the game's value stays.
            if (frac > 0f)
                __instance.minPortalPixelArea = frac * Screen.width * Screen.height;
            else if (Cfg.PortalMinPixelArea.Value > 0f)
                __instance.minPortalPixelArea = Cfg.PortalMinPixelArea.Value;

            float dist = Cfg.PortalMaxDistance.Value;
            // A distance of 0 or below keeps the game's own maxDistance.
            if (dist > 0f)
                __instance.maxDistance = dist;
        }
        private static void Postfix(ULTRAKILL.Portal.PortalRenderV2 __instance, long __state)
        {
            Prof.Add(T.PortalRender_Setup, __state);
            // The IsCreated checks avoid reading native arrays that are not allocated; such counts
            // are reported as 0.
            int rooms = __instance.renderDatas.IsCreated ? __instance.renderDatas.Length : 0;
            int drawn = __instance.onscreenPortalData.IsCreated ? __instance.onscreenPortalData.Length : 0;
            int src = 0;
            var scene = __instance.scene;
            // The scene, its native scene and the portal array are each checked before the length
            // is read; any missing one leaves the count at 0.
            if (scene != null && scene.nativeScene.valid && scene.nativeScene.renderPortals.IsCreated)
                src = scene.nativeScene.renderPortals.Length;
            Prof.GaugeRender(rooms, drawn, src);
        }
    }

    /// <summary>
    /// Render, DepthPrepass, UpdatePortalLights and UpdatePortalAwareRenderers each get the same
    /// timing pair: a start timestamp in the prefix, passed to Prof.Add under that method's key in
    /// the postfix.
    /// </summary>
    [HarmonyPatch(typeof(ULTRAKILL.Portal.PortalRenderV2), "Render")]
    internal static class Patch_PortalRender_Render
    {
        private static void Prefix(out long __state)
        {
            __state = Prof.Now;
        }
        private static void Postfix(long __state)
        {
            Prof.Add(T.PortalRender_Render, __state);
        }
    }

    [HarmonyPatch(typeof(ULTRAKILL.Portal.PortalRenderV2), "DepthPrepass")]
    internal static class Patch_PortalRender_DepthPrepass
    {
        private static void Prefix(out long __state) { __state = Prof.Now; }
        private static void Postfix(long __state) { Prof.Add(T.PortalRender_DepthPrepass, __state); }
    }

    [HarmonyPatch(typeof(ULTRAKILL.Portal.PortalRenderV2), "UpdatePortalLights")]
    internal static class Patch_PortalRender_UpdatePortalLights
    {
        private static void Prefix(out long __state) { __state = Prof.Now; }
        private static void Postfix(long __state) { Prof.Add(T.PortalRender_UpdateLights, __state); }
    }

    [HarmonyPatch(typeof(ULTRAKILL.Portal.PortalManagerV2), "UpdatePortalAwareRenderers")]
    internal static class Patch_PortalManager_UpdateAwareRenderers
    {
        private static void Prefix(out long __state) { __state = Prof.Now; }
        private static void Postfix(long __state) { Prof.Add(T.PortalManager_UpdateAwareRenderers, __state); }
    }

    /// <summary>
    /// Diagnostic instrumentation of Camera.Render, applied manually from
    /// Plugin.Awake rather than via ApplyClass.
    /// </summary>
    internal static class Patch_Camera_Render
    {
        /// <summary>
        /// Type.EmptyTypes selects the parameterless overload of Camera.Render.
        /// </summary>
        internal static System.Reflection.MethodInfo Target() =>
            AccessTools.Method(typeof(Camera), "Render", Type.EmptyTypes);

        internal static void Prefix(out long __state) => __state = Prof.Now;
        internal static void Postfix(long __state) => Prof.Add(T.Unity_CameraRender, __state);
    }
}
