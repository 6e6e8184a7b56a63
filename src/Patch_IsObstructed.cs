/*
 * Harmony runs Prefix before the patched IsObstructed overload and Postfix after it, passing the
 * timestamp Prefix stores in __state to Postfix, which records the elapsed time with Prof.Add and
 * counts one obstruction test.
 */
using System.Reflection;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace UltraPerformance
{
    // TargetDataExtensions.IsObstructed: times each call and counts how many
    // obstruction tests run.
    internal static class Patch_IsObstructed
    {
        // The overload with an out PortalTraversalV2[] parameter.
        internal static MethodInfo Target()
        {
            // Listing every parameter, including both by-ref types, picks the overload that ends
            // in out PortalTraversalV2[] rather than any other IsObstructed.
            return AccessTools.Method(
                typeof(TargetDataExtensions),
                nameof(TargetDataExtensions.IsObstructed),
                new System.Type[]
                {
                    typeof(TargetDataRef), typeof(Vector3), typeof(LayerMask),
                    typeof(bool), typeof(RaycastHit).MakeByRefType(),
                    typeof(PortalTraversalV2[]).MakeByRefType()
                });
        }

        internal static void Prefix(out long __state)
        {
            __state = Prof.Now;
        }

        internal static void Postfix(long __state)
        {
            Prof.Add(T.TargetData_IsObstructed, __state);
            Prof.Count(C.ObstructionTests);
        }
    }
}
