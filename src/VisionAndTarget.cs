/*
 * Two Harmony patches. The first times TargetTracker.UpdateData, then caches the tracker's scene,
 * target count and frame number in static fields and feeds its vision, target and portal-sequence
 * counts into Prof.Gauge. The second times PortalScene.Sync and, before it runs, lowers each
 * portal's maxRecursions, either to a depth chosen from portal size and distance to the main
 * camera or to one fixed cap. Each portal's first-seen depth is recorded by instance ID, so
 * capping only lowers depth and can be undone. Both prefixes take the timestamp first, so the
 * measured time includes the patch's own work.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;

namespace UltraPerformance
{
    // ===================================================================
    //  TargetTracker.UpdateData — timed, and the source of the workload gauges
    // ===================================================================
    [HarmonyPatch(typeof(TargetTracker), "UpdateData")]
    static class Patch_TargetTracker_UpdateData
    {
        internal static PortalScene Scene;
        internal static int TargetCount;
        /// <summary>
        /// Stays -1 until the first UpdateData call completes.
        /// </summary>
        internal static int Frame = -1;

        static void Prefix(out long __state) { __state = Prof.Now; }

        static void Postfix(TargetTracker __instance, long __state)
        {
            Prof.Add(T.TargetTracker_UpdateData, __state);
            Scene = __instance.scene;
            TargetCount = __instance.targetCount;
            Frame = Time.frameCount;
            // A missing scene or sequence list counts as one sequence.
            int sequences = Scene?.portalSequences?.Count ?? 1;
            Prof.Gauge(__instance.visions.Count, __instance.targets.Count, sequences);
        }
    }

    // ===================================================================
    //  PortalScene.Sync — timed, and where the portal recursion depth is capped
    // ===================================================================
    [HarmonyPatch(typeof(PortalScene), "Sync")]
    static class Patch_PortalScene_Sync
    {
        /// <summary>
        /// Maps a portal's instance ID to its maxRecursions as first seen, before any capping;
        /// entries stay until the cap is turned off and restored.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, int> _originalRecursions = new();
        /// <summary>
        /// Set by both fixed and adaptive capping; it arms the restore in the cap &lt;= 0 branch.
        /// </summary>
        static bool _clamped;

        static void Prefix(System.Collections.Generic.List<Portal> portals, out long __state)
        {
            __state = Prof.Now;
            if (portals == null) return;

            bool treatmentActive = false;
            // Adaptive mode takes precedence: while it is on, the fixed cap is not read.
            if (Cfg.PortalAdaptiveRecursion.Value)
            {
                // Adaptive quality based on distance from camera
                Adaptive(portals);
                treatmentActive = true;
            }
            else
            {
                int cap = Cfg.PortalMaxRecursions.Value;
                if (cap <= 0)
                {
                    if (_clamped)
                    {
                        // Restores recorded depths only for portals in this list, then forgets
                        // every record.
                        for (int i = 0; i < portals.Count; i++)
                        {
                            var p = portals[i];
                            if (p == null) continue;
                            if (_originalRecursions.TryGetValue(p.GetInstanceID(), out int originalRecursion))
                                p.maxRecursions = originalRecursion;
                        }
                        _originalRecursions.Clear();
                        _clamped = false;
                    }
                    treatmentActive = false;
                }
                else
                {
                    for (int i = 0; i < portals.Count; i++)
                    {
                        var p = portals[i];
                        if (p == null) continue;
                        int key = p.GetInstanceID();
                        if (!_originalRecursions.ContainsKey(key))
                            _originalRecursions[key] = p.maxRecursions;
                        // Capped from the recorded original, so raising the cap raises the depth
                        // again, but never above the original.
                        p.maxRecursions = Math.Min(_originalRecursions[key], cap);
                    }
                    _clamped = true;
                    treatmentActive = true;
                }
            }

            // Snapshot fallback for portals held below their own depth
            PortalFallback.Apply(portals, treatmentActive);
            // Apply always runs and is told whether capping is in effect; BoostOne runs only while
            // it is, and receives the recorded originals.
            if (treatmentActive)
                PortalFallback.BoostOne(portals, _originalRecursions);
        }

        static void Adaptive(System.Collections.Generic.List<Portal> portals)
        {
            PortalManagerV2 manager = MonoSingleton<PortalManagerV2>.Instance;
            
            Camera cam = manager != null ? manager.mainCamera : null;
            
            // Without a main camera the portals keep whatever depth they had, though the caller
            // still counts the treatment as active.
            if (cam == null)
                return;

            Vector3 camPos = cam.transform.position;

            // Both depths are floored at 1, so the band never picks less than one recursion,
            // though a lower original still wins.
            int nearDepth = Mathf.Max(1, Cfg.PortalAdaptiveNearDepth.Value);
            int farDepth = Mathf.Max(1, Cfg.PortalAdaptiveFarDepth.Value);
            float nearSize = Cfg.PortalAdaptiveNearSize.Value;
            float farSize = Cfg.PortalAdaptiveFarSize.Value;

            for (int i = 0; i < portals.Count; i++)
            {
                var p = portals[i];
                if (p == null) continue;

                int key = p.GetInstanceID();
                if (!_originalRecursions.ContainsKey(key))
                    _originalRecursions[key] = p.maxRecursions;

                int originalRecursion = _originalRecursions[key];

                // Compute distance-aware quality
                int adaptiveDepth;

                // Portal size from a planar shape, else a fixed fallback
                float portalSize = 5f; // Default fallback
                if (p.shape is ULTRAKILL.Portal.Geometry.PlaneShape planarShape)
                {
                    portalSize = Mathf.Max(planarShape.width, planarShape.height);
                }

                // Find minimum distance from camera to either entry or exit
                float minDistance = float.MaxValue;
                if (p.entry != null)
                    minDistance = Mathf.Min(minDistance, Vector3.Distance(camPos, p.entry.position));
                if (p.exit != null)
                    minDistance = Mathf.Min(minDistance, Vector3.Distance(camPos, p.exit.position));
                
                if (minDistance == float.MaxValue)
                {
                    // No entry or exit transform: keep this portal's depth as it is
                    continue;
                }

                // Size relative to distance picks the depth
                float sizeRatio = portalSize / Mathf.Max(minDistance, 0.01f);

                if (sizeRatio >= nearSize)
                {
                    adaptiveDepth = nearDepth;
                }
                else if (sizeRatio >= farSize)
                {
                    // The middle band steps one below the near depth but not below the far depth:
                    // near 3 and far 1 give 2.
                    adaptiveDepth = Mathf.Max(farDepth, nearDepth - 1);
                }
                else
                {
                    adaptiveDepth = farDepth;
                }

                // Only lowers: a portal first seen at depth 2 keeps 2 even if its band asks for 3.
                p.maxRecursions = Mathf.Min(originalRecursion, adaptiveDepth);
            }

            // Marks the records as holding clamped portals, so turning adaptive mode off with a
            // cap <= 0 restores them.
            _clamped = true;
        }

        static void Postfix(long __state) { Prof.Add(T.PortalScene_Sync, __state); }
    }
}
