/*
 * Reimplements Mannequin.CheckClings with a 16-slot collider buffer that is reused across calls.
 * Every call is timed into T.Mannequin_CheckClings, including when the flag leaves the game's
 * method to run. An upward ray, 9.5 units on the first check and 7 afterwards, clings to a
 * downward-facing ceiling. Otherwise, on the first check or above 3 units of horizontal speed, it
 * clings toward the first environment collider within 2 units.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraPerformance;

// Runs the cling checks with a reused overlap buffer instead of allocating one per call.
[HarmonyPatch(typeof(Mannequin), "CheckClings")]
internal static class Patch_Mannequin_CheckClings
{
    private static readonly Collider[] _buf = new Collider[16];

    private static bool Prefix(Mannequin __instance, out long __state)
    {
        __state = Prof.Now;
        if (!Cfg.FixMannequinOverlapAlloc.Value) return true;

        var body = __instance;
        bool first = body.firstClingCheck;
        body.firstClingCheck = false;
        int ground = LayerMaskDefaults.Get(LMD.Environment);

        if (Physics.Raycast(body.transform.position, Vector3.up, out var hit, first ? 9.5f : 7f, ground, QueryTriggerInteraction.Ignore)
            && hit.normal.y <= 0f)
        {
            body.ClingToSurface(hit);
            return false;
        }

        var velocity = body.rb.velocity;
        if (!first && !(new Vector3(velocity.x, 0f, velocity.z).magnitude > 3f)) return false;

        var center = body.col.bounds.center;
        // Only the first overlap result is used; the buffer holds at most 16 hits.
        if (Physics.OverlapSphereNonAlloc(center, 2f, _buf, ground) > 0
            && Physics.Raycast(center, _buf[0].ClosestPoint(center) - center, out hit, first ? 3.5f : 2f, ground, QueryTriggerInteraction.Ignore))
            body.ClingToSurface(hit);

        return false;
    }

    private static void Postfix(long __state) => Prof.Add(T.Mannequin_CheckClings, __state);
}
