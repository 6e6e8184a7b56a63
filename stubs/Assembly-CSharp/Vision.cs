// Stand-in for the game's enemy vision and target tracking: the tracker holds the targets, and a
// vision's candidates (target index and squared distance, nearest first) sit in native arrays
// that the game fills; TrySee reports the nearest candidate still counted. Obstruction is a ray
// against the environment.
using System;
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

public struct PortalTraversalV2 { }

public static class LayerMaskDefaults
{
    /// <summary>The environment is layer 8.</summary>
    public static int Get(LMD lmd) => 1 << 8;
}

public enum LMD { Environment }

namespace ULTRAKILL.Enemy
{
    public struct TargetDataRef
    {
        public Vector3 position;
    }

    public struct TargetIndexAndDistance
    {
        public int index;
        public float distance;
    }

    public class Vision
    {
        public int visionIndex;
        public NativeArray<int> startIndices;
        public NativeArray<int> counts;
        public NativeList<TargetIndexAndDistance> targetsArray;
        public JobHandle handle;

        public bool TrySee(VisionQuery query, ref TargetDataRef data)
        {
            handle.Complete();
            if (counts[visionIndex] <= 0) return false;
            var tracker = MonoSingleton<TargetTracker>.Instance;
            data = tracker.targets[targetsArray[startIndices[visionIndex]].index % tracker.targets.Count];
            return true;
        }
    }

    /// <summary>Candidate index = sequence * targetCount + target.</summary>
    public class TargetTracker : MonoSingleton<TargetTracker>
    {
        public List<Vision> visions = new List<Vision>();
        public List<TargetDataRef> targets = new List<TargetDataRef>();
        public int targetCount;
        public PortalScene scene;

        public void UpdateData() => targetCount = targets.Count;
    }

    public static class TargetDataExtensions
    {
        public static bool IsObstructed(this TargetDataRef target, Vector3 origin, LayerMask mask, bool ignoreTriggers,
                                        out RaycastHit hit, out PortalTraversalV2[] traversals)
        {
            traversals = Array.Empty<PortalTraversalV2>();
            var toTarget = target.position - origin;
            return Physics.Raycast(origin, toTarget, out hit, toTarget.magnitude, mask,
                                   ignoreTriggers ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.Collide);
        }
    }
}
