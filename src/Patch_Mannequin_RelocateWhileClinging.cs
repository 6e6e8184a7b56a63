/*
 * Times each Mannequin.RelocateWhileClinging call into T.Mannequin_RelocateClinging without
 * changing what it does.
 */
using HarmonyLib;

namespace UltraPerformance;

[HarmonyPatch(typeof(Mannequin), "RelocateWhileClinging")]
internal static class Patch_Mannequin_RelocateWhileClinging
{
    private static void Prefix(out long __state) => __state = Prof.Now;

    private static void Postfix(long __state) => Prof.Add(T.Mannequin_RelocateClinging, __state);
}
