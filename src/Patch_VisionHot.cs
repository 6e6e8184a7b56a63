/*
 * Harmony patches on enemy vision and targeting that replace allocating or repeated work with
 * cached or hoisted results, each gated by a Cfg switch read on every call, and that time the
 * original methods through Prof. Each timed prefix stores Prof.Now in __state before checking its
 * switch, and the postfix passes that value to Prof.Add. Harmony runs postfixes even when a prefix
 * returns false, so the timing covers both the replacement and the game's own method.
 * GetEnemiesOfType and Idol.PickNewTarget both call GetCurrentEnemies. With
 * FixEnemyTrackerListAlloc on, they therefore read the same per-frame cache.
 */
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace UltraPerformance
{
    // Enemy.GetVisionFilter() allocates a new filter for every enemy every FixedUpdate, although the result
    // only depends on a few fields of the enemy. The four possible results are cached once.
    [HarmonyPatch(typeof(Enemy), "GetVisionFilter")]
    internal static class Patch_Enemy_GetVisionFilter
    {
        /// <summary>
        /// The four filters are built once when the class loads and returned to every caller. None
        /// is the default value of the struct, used when the enemy has no identifier.
        /// </summary>
        static readonly VisionTypeFilter None = default;
        static readonly VisionTypeFilter PlayerOnly = new VisionTypeFilter(new[] { TargetType.Player });
        static readonly VisionTypeFilter EnemyOnly = new VisionTypeFilter(new[] { TargetType.Enemy });
        static readonly VisionTypeFilter PlayerAndEnemy = new VisionTypeFilter(new[] { TargetType.Player, TargetType.Enemy });

        /// <summary>
        /// The checks run in a fixed order, and the first match wins. For example, an enemy with
        /// attackEnemies set whose target is the player gets PlayerOnly, because the target checks
        /// come first. A Drone gets PlayerAndEnemy whatever its target.
        /// </summary>
        static bool Prefix(Enemy __instance, ref VisionTypeFilter __result, out long __state)
        {
            __state = Prof.Now;
            if (!Cfg.FixVisionFilterAlloc.Value) return true;
            EnemyIdentifier eid = __instance.eid;
            // !eid uses Unity's object test, so a destroyed identifier counts as missing.
            if (!eid) { __result = None; return false; }
            if (ULTRAKILL.Cheats.EnemiesHateEnemies.Active) { __result = PlayerAndEnemy; return false; }
            if (eid.enemyType == EnemyType.Drone || eid.enemyType == EnemyType.Ferryman) { __result = PlayerAndEnemy; return false; }
            EnemyTarget target = eid.target;
            if (target != null && target.isEnemy) { __result = EnemyOnly; return false; }
            if (target != null && target.isPlayer) { __result = PlayerOnly; return false; }
            if (eid.attackEnemies) { __result = PlayerAndEnemy; return false; }
            __result = PlayerOnly; return false;
        }

        static void Postfix(long __state)
        {
            Prof.Add(T.Enemy_GetVisionFilter, __state);
        }
    }

    // Caches EnemyTracker.GetCurrentEnemies() once per frame. Dead or destroyed entries are removed from the
    // tracker while the cache is built, inactive ones are left out.
    [HarmonyPatch(typeof(EnemyTracker), "GetCurrentEnemies")]
    internal static class Patch_EnemyTracker_GetCurrentEnemies
    {
        /// <summary>
        /// Every caller in a frame receives this same list object. It is cleared and refilled by
        /// the first call of the next frame, so a reference kept across frames sees its contents
        /// change.
        /// </summary>
        static readonly List<EnemyIdentifier> _cache = new List<EnemyIdentifier>(128);
        /// <summary>
        /// Time.frameCount is never negative, so -1 forces a rebuild on the first call. Invalidate
        /// uses it to force the same rebuild later.
        /// </summary>
        static int _cacheFrame = -1;

        internal static void Invalidate() { _cacheFrame = -1; }

        static bool Prefix(EnemyTracker __instance, ref List<EnemyIdentifier> __result, out long __state)
        {
            __state = Prof.Now;
            if (!Cfg.FixEnemyTrackerListAlloc.Value) return true;
            int frame = Time.frameCount;
            if (_cacheFrame != frame)
            {
                _cacheFrame = frame;
                _cache.Clear();
                var live = __instance.enemies;
                if (live != null)
                {
                    // The loop walks backwards so that RemoveEnemy(i) does not shift entries not
                    // yet visited. As a result the cache lists enemies in reverse tracker order.
                    for (int i = live.Count - 1; i >= 0; i--)
                    {
                        EnemyIdentifier e = live[i];
                        // This getter also removes null, destroyed and dead entries from the
                        // tracker's own list while it builds the cache.
                        if (e == null || e.gameObject == null || e.dead)      { __instance.RemoveEnemy(i); continue; }
                        // Inactive enemies stay registered with the tracker but are left out of
                        // this frame's result.
                        if (e.gameObject.activeInHierarchy) _cache.Add(e);
                    }
                }
            }
            __result = _cache;
            return false;
        }

        static void Postfix(long __state)
        {
            Prof.Add(T.EnemyTracker_GetCurrentEnemies, __state);
        }
    }

    // Filters the per-frame cached enemy list by type into a new list.
    [HarmonyPatch(typeof(EnemyTracker), "GetEnemiesOfType")]
    internal static class Patch_EnemyTracker_GetEnemiesOfType
    {
        static bool Prefix(EnemyTracker __instance, EnemyType type, ref List<EnemyIdentifier> __result)
        {
            if (!Cfg.FixEnemyTrackerListAlloc.Value) return true;
            List<EnemyIdentifier> source = __instance.GetCurrentEnemies();
            // A new list is still built for each call, so each caller gets its own list, but the
            // source is the shared per-frame cache.
            var list = new List<EnemyIdentifier>(source.Count);
            for (int i = 0; i < source.Count; i++)
                if (source[i] != null && source[i].enemyType == type) list.Add(source[i]);
            __result = list;
            return false;
        }
    }

    // Times EnemyScanner.Tick().
    [HarmonyPatch(typeof(EnemyScanner), "Tick")]
    internal static class Patch_EnemyScanner_Tick
    {
        static void Prefix(out long __state) { __state = Prof.Now; }
        static void Postfix(long __state) { Prof.Add(T.EnemyScanner_Tick, __state); }
    }

    // Idol.PickNewTarget() runs a 7 x N nested loop that repeats the same vision query for every candidate.
    // The query is computed once before the loop now; the scoring is otherwise unchanged.
    [HarmonyPatch(typeof(Idol), "PickNewTarget")]
    internal static class Patch_Idol_PickNewTarget
    {
        static bool Prefix(Idol __instance, bool ignoreIfAlreadyTargeting, out long __state)
        {
            __state = Prof.Now;
            if (!Cfg.FixIdolTrySeeHoist.Value) return true;
            Idol idol = __instance;
            // Returning false skips the game's method, so the Idol keeps its current target.
            if (ignoreIfAlreadyTargeting && (idol.target != null || (idol.overrideTarget != null && !idol.overrideTarget.Equals(null)))) return false;
            EnemyTracker tracker = MonoSingleton<EnemyTracker>.Instance;
            if (tracker == null) return false;
            var enemies = tracker.GetCurrentEnemies();
            if (enemies == null || enemies.Count <= 0) return false;
            // One vision query per call; its result does not depend on the candidate.
            Vector3 ownerPos = idol.transform.position;
            TargetDataRef targetData = default;
            bool playerSeen = idol.vision.TrySee(idol.nearestQuery, ref targetData);
            // When the player is seen, every candidate gets this same distance. Because the
            // comparison below is strict, the first candidate of a rank in list order wins.
            float playerSeenDistance = playerSeen ? Vector3.Distance(targetData.position, ownerPos) : 0f;
            // Read once instead of for every candidate.
            Vector3 playerTrackerPosition = playerSeen ? Vector3.zero : MonoSingleton<PlayerTracker>.Instance.GetPlayer().position;
            // Ranks are tried from 7 downwards, and only ranks above startRank are searched.
            // Example: a current target of rank 5 limits the passes to 7 and 6, while no target
            // runs every pass from 7 down to 2.
            int startRank = (idol.target && !idol.target.dead) ? Mathf.Max(tracker.GetEnemyRank(idol.target), 2) : 1;
            for (int i = 7; i > startRank; i--)
            {
                bool found = false;
                float closestDistance = float.PositiveInfinity;
                idol.tempTarget = null;
                for (int j = 0; j < enemies.Count; j++)
                {
                    EnemyIdentifier enemyIdentifier = enemies[j];
                    if (enemyIdentifier == null) continue;
                    // The current target is always a candidate. Any other enemy must be unblessed
                    // and not a Mandalore.
                    if (enemyIdentifier == idol.target || (!enemyIdentifier.blessed && enemyIdentifier.enemyType != EnemyType.Mandalore))
                    {
                        int enemyRank = tracker.GetEnemyRank(enemyIdentifier);
                        // A candidate passes when its rank equals i. In the pass i == 2, any enemy
                        // of rank 2 or below also passes, so a rank 1 enemy is only ever
                        // considered there.
                        if (enemyRank != i && (enemyRank > 2 || i != 2)) continue;
                        float distance = playerSeen ? playerSeenDistance : Vector3.Distance(playerTrackerPosition, enemyIdentifier.transform.position);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            idol.tempTarget = enemyIdentifier;
                            found = true;
                        }
                    }
                }
                // The first rank with a match ends the search. If no pass finds one, ChangeTarget
                // is not called, and tempTarget is left null.
                if (found)
                {
                    idol.ChangeTarget(idol.tempTarget);
                    break;
                }
            }
            return false;
        }

        static void Postfix(long __state)
        {
            Prof.Add(T.Idol_PickNewTarget, __state);
        }
    }
}
