/*
 * Replaces the game's cling walk evaluation when the configured increment is above zero, stepping
 * by the larger of that increment and the requested one. Each step casts one ray back at the wall,
 * which must hit a surface within 5 degrees of the cling normal. It also casts one ray ahead,
 * which must hit nothing. The walk stops at the first failure or at maxDistance, and the ray count
 * and elapsed time go to Prof.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraPerformance;

// Walks the cling distance with a configurable minimum step, so long walks take fewer raycasts.
[HarmonyPatch(typeof(Mannequin), nameof(Mannequin.EvaluateMaxClingWalkDistance))]
internal static class Patch_Mannequin_EvaluateMaxClingWalkDistance
{
    private static bool Prefix(Mannequin __instance, Vector3 origin, Vector3 movementDirection, Vector3 backToWallDirection, float maxDistance, float incrementLength, ref float __result, out long __state)
    {
        __state = Prof.Now;

        float cap = Cfg.MannequinClingIncrement.Value;
        // At zero or below, the game's own method runs; the timer is already started, so the
        // postfix still records it.
        if (cap <= 0f) return true;

        // A step smaller than the one the game asked for is never taken.
        if (cap < incrementLength) cap = incrementLength;

        var body = __instance;
        float distance = 0f;
        var position = origin;
        var eyeLevel = body.clingNormal * body.clungMovementTolerance;
        int ground = LayerMaskDefaults.Get(LMD.Environment);
        int rays = 0;
        bool blocked = false;

        while (distance < maxDistance)
        {
            rays++;
            if (!Physics.Raycast(new Ray(position + eyeLevel, backToWallDirection),
                out var side, body.clungMovementTolerance * 2f, ground, QueryTriggerInteraction.Ignore)
                || Vector3.Angle(side.normal, body.clingNormal) >= 5f)
            {
                blocked = true;
                break;
            }

            rays++;
            if (Physics.Raycast(new Ray(position + eyeLevel - movementDirection.normalized * 0.1f, movementDirection),
                out _, cap * 1.25f, ground, QueryTriggerInteraction.Ignore))
            {
                blocked = true;
                break;
            }

            distance += cap;
            position += movementDirection * cap;
        }

        Prof.Count(C.ClingRays, rays);

        // The result backs off one and a half steps: three clear steps of 0.5 give 1.5 - 0.75 =
        // 0.75, and a walk blocked on its first step gives -0.75.
        __result = !blocked && distance == 0f ? 0f : distance - cap * 1.5f;

        return false;
    }

    private static void Postfix(long __state) => Prof.Add(T.Mannequin_EvalClingWalk, __state);
}
