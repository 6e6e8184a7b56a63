/*
 * Sets the Unity job system's worker thread count from config. It remembers the count found on the
 * first Apply, so a setting of zero or below can return to it. A positive setting is clamped to
 * 1..JobWorkerMaximumCount, so 64 with a maximum of 15 becomes 15.
 */
using System;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;

namespace UltraPerformance;

// Caps the number of job system worker threads; a configured value of zero or less restores
// the game's default.
public static class JobWorkers
{
    private static int _original = -1;

    public static int Original => _original;

    public static void Apply()
    {
        try
        {
            // Captured only once, so later Apply calls still know the game's own default after it
            // has been changed.
            if (_original < 0) _original = JobsUtility.JobWorkerCount;
            int want = Cfg.JobWorkerCount.Value;
            int target = want <= 0 ? _original
                : Mathf.Clamp(want, 1, JobsUtility.JobWorkerMaximumCount);
            if (JobsUtility.JobWorkerCount != target)
            {
                JobsUtility.JobWorkerCount = target;
                Plugin.Log.LogInfo($"job workers: {target} (game default {_original}, max {JobsUtility.JobWorkerMaximumCount})");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("job worker count not applied: " + e.Message);
        }
    }

    public static string Describe()
    {
        int want = Cfg.JobWorkerCount.Value;
        return want > 0 ? want.ToString() : $"game({_original})";
    }
}
