/*
 * Adjusts Harmony patches that another mod placed on game methods. Apply runs two independent
 * steps, each in its own try, so one failing does not stop the other. The first removes that mod's
 * prefixes on Explosion.CheckPortalOverlaps when the portal method they call is absent. The second
 * swaps its prefix on StatsManager.Update for the Prefix below, which works on that mod's static
 * collections read by reflection. Each step does nothing unless its config flag is on and the
 * patches it targets are found.
 */
using System.Linq;
using HarmonyLib;

namespace UltraPerformance;

// Works around patches from another installed mod that break or slow down this game build.
internal static class ModCompat
{
    /// <summary>
    /// Harmony owner id used to pick out only that mod's prefixes; prefixes from other owners stay
    /// in place.
    /// </summary>
    private const string FraudTweaksId = "FraudTweaks";

    public static void Apply(Harmony harmony)
    {
        try { FixExplosions(harmony); }
        catch (System.Exception e) { Plugin.Log.LogWarning("compat: FraudTweaks explosion fix failed: " + e.Message); }

        try { FraudTweaksBounds.Install(harmony); }
        catch (System.Exception e) { Plugin.Log.LogWarning("compat: FraudTweaks bounds fix failed: " + e.Message); }
    }

    private static void FixExplosions(Harmony harmony)
    {
        if (!Cfg.FixFraudTweaksExplosions.Value) return;
        var fraudTweaksBroken = AccessTools.Method(typeof(Explosion), "CheckPortalOverlaps");
        if (fraudTweaksBroken == null) return;

        // GetPatchInfo gives null for an unpatched method, and the null-conditional turns that
        // into a null list, which is handled below.
        var fraudTweaksPrefixes = Harmony.GetPatchInfo(fraudTweaksBroken)?.Prefixes
            .Where(p => p.owner == FraudTweaksId).ToList();
        if (fraudTweaksPrefixes == null || fraudTweaksPrefixes.Count == 0) return;

        // The prefixes are removed only when the portal method they link against is missing or
        // returns a different type; otherwise they stay.
        if (!FraudTweaksApiMissing())
        {
            Plugin.Log.LogInfo("compat: FraudTweaks explosion prefix links against this game build, left in place.");
            return;
        }

        foreach (var prefix in fraudTweaksPrefixes)
            harmony.Unpatch(fraudTweaksBroken, prefix.PatchMethod);

        Plugin.Log.LogInfo("compat: removed FraudTweaks' Explosion.CheckPortalOverlaps prefix - it calls a "
            + "Portal.GetTransform overload this game build no longer has and threw on every explosion tick. "
            + "The game's native portal check runs instead.");
    }

    private static bool FraudTweaksApiMissing()
    {
        var native = AccessTools.Method(typeof(ULTRAKILL.Portal.Portal), "GetTransform",
            new[] { typeof(ULTRAKILL.Portal.PortalSide) });
        // The return type is compared by full name, so an overload taking PortalSide that returns
        // another type counts as missing.
        return native == null
            || native.ReturnType.FullName != "ULTRAKILL.Portal.Geometry.PortalTransform";
    }
}

// Replaces FraudTweaks' BoundsRunner prefix on StatsManager.Update with a single pass over its
// out-of-bounds blockers.
internal static class FraudTweaksBounds
{
    /// <summary>
    /// The other mod's live collections, held by reference; Prefix reads and writes them on every
    /// StatsManager.Update.
    /// </summary>
    private static System.Collections.Generic.List<UnityEngine.Bounds> _bounds;
    private static System.Collections.Generic.List<UnityEngine.Transform> _parents;
    private static System.Collections.Generic.Dictionary<UnityEngine.GameObject, bool> _active;

    public static void Install(HarmonyLib.Harmony harmony)
    {
        if (!Cfg.FastFraudTweaksBounds.Value) return;

        var theirs = HarmonyLib.AccessTools.Method("FraudTweaks.LevelSpecifics.LevelFinder:BoundsRunner");
        var fraudTweaksType = HarmonyLib.AccessTools.TypeByName("FraudTweaks.FraudTweaks");
        var statsUpdate = HarmonyLib.AccessTools.Method(typeof(StatsManager), "Update");
        if (theirs == null || fraudTweaksType == null || statsUpdate == null) return;

        var patches = HarmonyLib.Harmony.GetPatchInfo(statsUpdate);
        // Replaced only while that exact BoundsRunner is a current prefix, so a second Install
        // finds it gone and adds nothing.
        if (patches == null || !patches.Prefixes.Any(p => p.PatchMethod == theirs)) return;

        _bounds  = HarmonyLib.AccessTools.Field(fraudTweaksType, "OutofboundsList")?.GetValue(null) as System.Collections.Generic.List<UnityEngine.Bounds>;
        _parents = HarmonyLib.AccessTools.Field(fraudTweaksType, "OutofboundsParents")?.GetValue(null) as System.Collections.Generic.List<UnityEngine.Transform>;
        _active  = HarmonyLib.AccessTools.Field(fraudTweaksType, "OutofboundsActive")?.GetValue(null) as System.Collections.Generic.Dictionary<UnityEngine.GameObject, bool>;
        // All three collections must be found with the expected types before anything is
        // unpatched, so a mismatch leaves the other mod's prefix running.
        if (_bounds == null || _parents == null || _active == null)
        {
            Plugin.Log.LogWarning("compat: FraudTweaks bounds state has changed shape, leaving its BoundsRunner alone.");
            return;
        }

        harmony.Unpatch(statsUpdate, theirs);
        // The replacement prefix returns void, so the game's StatsManager.Update still runs after
        // it.
        harmony.Patch(statsUpdate, prefix: new HarmonyLib.HarmonyMethod(
            HarmonyLib.AccessTools.Method(typeof(FraudTweaksBounds), nameof(Prefix))));
        Plugin.Log.LogInfo("compat: replaced FraudTweaks' OopsBlocker BoundsRunner (O(n^2) + allocations per frame) with a linear one.");
    }

    private static readonly System.Collections.Generic.List<UnityEngine.GameObject> _keys
        = new System.Collections.Generic.List<UnityEngine.GameObject>(256);
    private static readonly System.Collections.Generic.List<UnityEngine.BoxCollider> _cols
        = new System.Collections.Generic.List<UnityEngine.BoxCollider>(16);
    /// <summary>
    /// Last logged blocker count; starting at -1 makes the first non-empty level log once, and it
    /// logs again only when the count changes.
    /// </summary>
    private static int _loggedCount = -1;

    private static void Prefix()
    {
        int n = _bounds.Count;
        // With no blockers, nothing else is read, not even the player.
        if (n == 0) return;
        if (n != _loggedCount)
        {
            _loggedCount = n;
            Plugin.Log.LogInfo("compat: FraudTweaks is tracking " + n + " OopsBlockers in this level.");
        }

        // The player's bounds are computed once per call.
        var player = NewMovement.Instance;
        if (player == null || player.playerCollider == null) return;
        var pb  = player.playerCollider.bounds;
        var pMn = pb.min;
        var pMx = pb.max;

        // Snapshot the keys so the dictionary can be written inside the loop.
        _keys.Clear();
        // Entry i of the blocker lists is paired with the i-th key in the dictionary's enumeration
        // order.
        foreach (var pair in _active) _keys.Add(pair.Key);

        // Bounded by both list counts, so a parents list shorter than the bounds list is never
        // indexed past its end.
        for (int i = 0; i < n && i < _parents.Count; i++)
        {
            var t = _parents[i];
            if (t == null) continue;
            if (i >= _keys.Count) continue;
            var key = _keys[i];
            if (key == null) continue;

            // Both corners of the player's box must be inside, so the whole box is contained, not
            // just touching.
            bool inside = _bounds[i].Contains(pMn) && _bounds[i].Contains(pMx);

            bool covered = false;
            if (inside)
            {
                // Fills the reused list in place, so no array is allocated per blocker per frame.
                // Inactive boxes count too: hiding the blocker deactivates the boxes under it.
                t.GetComponentsInChildren(true, _cols);
                for (int j = 0; j < _cols.Count; j++)
                {
                    var cb  = _cols[j].bounds;
                    if (cb.Contains(pMn) && cb.Contains(pMx)) { covered = true; break; }
                }
            }

            // Blockers with no recorded state are left as they are.
            if (!_active.TryGetValue(key, out bool wasActive)) continue;
            var go = t.gameObject;
            // Inside the blocker's bounds but in no box collider beneath it: the blocker is shown
            // again if it was recorded active. In any other case, including being outside the
            // bounds, a visible blocker is hidden.
            if (!covered && inside)
            {
                if (wasActive && !go.activeSelf) { go.SetActive(true); _active[key] = wasActive; }
            }
            else if (go.activeSelf)
            {
                go.SetActive(false);
                _active[key] = wasActive;
            }
        }
    }
}
