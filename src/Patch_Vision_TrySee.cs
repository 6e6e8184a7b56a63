using HarmonyLib;
using ULTRAKILL.Enemy;
using Unity.Collections;

namespace UltraPerformance
{
    // TrySee walks, per enemy, a "candidates" list of (target index,
    // distance) for player vision. The native half is a job; the managed
    // half below is where we cut.
    //
    // The prefix completes the job this Vision scheduled before touching its
    // results, then prunes candidates that are out of range or belong to a
    // culled sequence.
    //
    // Counters: per candidate, how many survive the max-distance cut vs the
    // culled-sequence cut vs both.
    [HarmonyPatch(typeof(Vision), nameof(Vision.TrySee))]
    internal static class Patch_Vision_TrySee
    {
        private static bool _disabled;

        // Per-Vision-index frame stamp so each Vision gathers its surviving
        // count once per frame. Grown on demand; never shrinks.
        private static int[] _lastFrame = new int[64];

        private static void Prefix(Vision __instance, out long __state)
        {
            // Taken before the disabled check so the postfix always has a start time, even when
            // the prefix bails out early.
            __state = Prof.Now;
            if (_disabled) return;

            bool cut = Cfg.CullByMaxDistance.Value || Cfg.CullCulledSequences.Value;
            bool measure = Cfg.Measure.Value && Cfg.MeasureCullPotential.Value;
            // With both cuts and measuring off, the job is not completed here, so TrySee does its
            // own waiting.
            if (!cut && !measure) return;

            int vi = __instance.visionIndex;
            if (vi < 0) return;

            // Skip instances whose native containers are missing or too small
            // for this vision index.
            if (!__instance.counts.IsCreated || !__instance.startIndices.IsCreated) return;
            if (!__instance.targetsArray.IsCreated) return;
            if (vi >= __instance.counts.Length || vi >= __instance.startIndices.Length) return;

            // Grows to the next power of two above the index; for example, vi 100 gives 128 slots.
            // New slots start at 0, which never equals a real frame after the first.
            if (_lastFrame.Length <= vi)
                System.Array.Resize(ref _lastFrame, UnityEngine.Mathf.NextPowerOfTwo(vi + 1));
            int frame = UnityEngine.Time.frameCount;
            // Only the first TrySee per Vision per frame is pruned or counted. Later calls in the
            // same frame see the already-shrunk count.
            if (_lastFrame[vi] == frame) return;
            _lastFrame[vi] = frame;

            try
            {
                // Make sure the job this Vision scheduled is complete before
                // we touch its results.
                long t0 = Prof.Now;
                // Reading counts or targetsArray before this returns would race the job still
                // writing them.
                __instance.handle.Complete();
                Prof.AddRaw(T.Vision_TrySee_JobStall, Prof.Now - t0);

                long t1 = Prof.Now;
                Process(__instance, vi, cut, measure);
                Prof.AddRaw(T.Vision_TrySee_Cull, Prof.Now - t1);
            }
            catch (System.Exception e)
            {
                // Never let the candidate pruner abort TrySee. Disable the
                // patch for the session rather than spamming.
                _disabled = true;
                // The flag is static, so one failure turns pruning off for every Vision until
                // restart.
                Plugin.Log.LogError("TrySee candidate pass threw; disabling it for this session: " + e);
            }
        }

        private static void Process(Vision v, int vi, bool applyCull, bool measure)
        {
            int start = v.startIndices[vi];
            int count = v.counts[vi];
            // A zero or negative count leaves nothing to prune or count.
            if (count <= 0) return;

            NativeList<TargetIndexAndDistance> list = v.targetsArray;
            // Do not trust our own bookkeeping more than TrySee does.
            if (start < 0 || start + count > list.Length) return;

            float maxD = Cfg.MaxVisionDistance.Value;
            // Compared against the squared limit, so no square root per candidate. For example, 50
            // gives 2500.
            float maxD2 = maxD * maxD;

            // The native list for this Vision is sorted by distance
            // (ascending). Find the length of the in-range prefix.
            int inRange = count;
            for (int i = 0; i < count; i++)
            {
                // Stops at the first out-of-range entry. Everything after it is assumed further
                // away because the list is ascending.
                if (list[start + i].distance > maxD2) { inRange = i; break; }
            }

            // The sequence flags are used only if the tracker refreshed them this frame. A stale
            // snapshot gives null and skips the sequence cut.
            var culled = Patch_TargetTracker_UpdateData.Frame == UnityEngine.Time.frameCount
                ? Patch_TargetTracker_UpdateData.Scene?.culledSequences
                : null;
            int perSeq = Patch_TargetTracker_UpdateData.TargetCount;
            // A perSeq of zero would make the division below throw, so it also disables the
            // sequence cut.
            bool haveCulled = culled != null && perSeq > 0;

            if (measure)
            {
                // How many of the distance-surviving candidates do not belong
                // to a culled sequence?
                int afterBoth = inRange;
                if (haveCulled)
                {
                    afterBoth = 0;
                    for (int i = 0; i < inRange; i++)
                    {
                        // The target index maps to its sequence by integer division; for example,
                        // index 19 with 8 targets per sequence is sequence 2.
                        int seq = list[start + i].index / perSeq;
                        // Sequences outside the flag list count as not culled and are kept.
                        if (seq < 0 || seq >= culled.Count || !culled[seq])
                            afterBoth++;
                    }
                }
                Prof.Count(C.CandidatesRaw, count);
                Prof.Count(C.CandidatesAfterDistance, inRange);
                Prof.Count(C.CandidatesAfterCull, afterBoth);
            }

            if (!applyCull) return;

            // Distance cut: drop the whole tail. The list is sorted, so this
            // keeps exactly the in-range candidates.
            int newCount = Cfg.CullByMaxDistance.Value ? inRange : count;

            // Culled-sequence cut: order-preserving in-place compaction of the
            // prefix, so the list stays sorted.
            int kept = newCount;
            if (Cfg.CullCulledSequences.Value && haveCulled)
            {
                int k = 0;
                for (int i = 0; i < newCount; i++)
                {
                    TargetIndexAndDistance cand = list[start + i];
                    int seq = cand.index / perSeq;
                    if (seq >= 0 && seq < culled.Count && culled[seq])
                        continue;                      // drop
                    // k never exceeds i, so the write only overwrites slots already read.
                    if (k != i) list[start + k] = cand;
                    k++;
                }
                kept = k;
            }

            // Only written when something was removed. The tail beyond kept stays in the list but
            // falls outside the count.
            if (kept < count)
                v.counts[vi] = kept;   // TrySee has not been called yet this frame
        }

        private static void Postfix(long __state)
        {
            Prof.Add(T.Vision_TrySee, __state);
        }
    }
}
