using HarmonyLib;
using UnityEngine;

namespace UltraPerformance;

// Skips FadeOut.Update when its audio sources or stored volumes are missing, instead of letting it throw.
[HarmonyPatch(typeof(FadeOut), "Update")]
internal static class Patch_FadeOut_Update
{
    /// <summary>
    /// Returning false skips the game's Update for this frame only; every check repeats next frame,
    /// so a fade resumes once its sources and stored volumes are present.
    /// </summary>
    private static bool Prefix(FadeOut __instance)
    {
        if (!Cfg.FixExceptionSpam.Value) return true;

        AudioSource[] auds = __instance.auds;
        if (auds == null || auds.Length == 0) return false;

        // The loop indexes origVol by audio source, so fewer stored volumes than sources is
        // skipped like a null list.
        if (__instance.origVol == null || __instance.origVol.Count < auds.Length) return false;

        for (int i = 0; i < auds.Length; i++)
            if (auds[i] == null) return false;

        // A distance-based fade that has not started needs the player, so it waits while the
        // player reference is missing.
        if (!__instance.fading && __instance.distance && __instance.player == null) return false;

        return true;
    }
}
