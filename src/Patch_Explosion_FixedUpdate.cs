using HarmonyLib;

namespace UltraPerformance;

// Skips Explosion.FixedUpdate once its collider is gone, instead of letting it throw.
[HarmonyPatch(typeof(Explosion), "FixedUpdate")]
internal static class Patch_Explosion_FixedUpdate
{
    private static bool Prefix(Explosion __instance)
    {
        if (!Cfg.FixExceptionSpam.Value) return true;
        // Skipping rather than catching avoids an exception every physics step for as long as the
        // explosion lingers without its collider.
        return __instance.scol != null;
    }
}
