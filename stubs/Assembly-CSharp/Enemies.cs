// Stand-in for the game's enemies, their tracker and the idol: each method that the plug-in
// patches or calls has the plainest body that shows the patch's result.
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    private void Awake() => Instance = (T)this;
}

public enum EnemyType { Filth, Stray, Drone, Cerberus, Ferryman, Idol, Mandalore }

public class EnemyTarget
{
    public bool isPlayer;
    public bool isEnemy;
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public EnemyTarget target;
    public bool attackEnemies;
    public bool dead;
    public bool blessed;
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    public List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();

    public void RemoveEnemy(int index) => enemies.RemoveAt(index);

    /// <summary>A new list of the live enemies on active objects; dead or destroyed ones leave the tracker.</summary>
    public List<EnemyIdentifier> GetCurrentEnemies()
    {
        var list = new List<EnemyIdentifier>();
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            if (enemies[i] == null || enemies[i].dead) { RemoveEnemy(i); continue; }
            if (enemies[i].gameObject.activeInHierarchy) list.Add(enemies[i]);
        }
        return list;
    }

    public List<EnemyIdentifier> GetEnemiesOfType(EnemyType type) => GetCurrentEnemies().FindAll(e => e.enemyType == type);

    public int GetEnemyRank(EnemyIdentifier eid) => eid.enemyType switch
    {
        EnemyType.Filth => 1,
        EnemyType.Stray => 2,
        EnemyType.Drone => 3,
        EnemyType.Cerberus => 4,
        EnemyType.Ferryman => 5,
        EnemyType.Idol => 6,
        _ => 7,
    };
}

public class EnemyScanner
{
    public void Tick() { }
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
    public Transform GetPlayer() => NewMovement.Instance.transform;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public Collider playerCollider;
}

public struct VisionQuery { }

public class Idol : MonoBehaviour
{
    public EnemyIdentifier target;
    public EnemyIdentifier overrideTarget;
    public EnemyIdentifier tempTarget;
    public Vision vision;
    public VisionQuery nearestQuery;

    public void ChangeTarget(EnemyIdentifier newTarget) => target = newTarget;

    /// <summary>Blesses the nearest enemy of the highest rank band, asking its vision for every candidate in every band.</summary>
    public void PickNewTarget(bool ignoreIfAlreadyTargeting = true)
    {
        if (ignoreIfAlreadyTargeting && (target != null || overrideTarget != null)) return;
        var tracker = MonoSingleton<EnemyTracker>.Instance;
        var enemies = tracker.GetCurrentEnemies();
        int startRank = target && !target.dead ? Mathf.Max(tracker.GetEnemyRank(target), 2) : 1;
        for (int rank = 7; rank > startRank; rank--)
        {
            float closest = float.PositiveInfinity;
            tempTarget = null;
            foreach (var e in enemies)
            {
                if (e != target && (e.blessed || e.enemyType == EnemyType.Mandalore)) continue;
                TargetDataRef seen = default;
                float d = vision.TrySee(nearestQuery, ref seen)
                    ? Vector3.Distance(seen.position, transform.position)
                    : Vector3.Distance(MonoSingleton<PlayerTracker>.Instance.GetPlayer().position, e.transform.position);
                int r = tracker.GetEnemyRank(e);
                if ((r == rank || (r <= 2 && rank == 2)) && d < closest) { closest = d; tempTarget = e; }
            }
            if (tempTarget != null) { ChangeTarget(tempTarget); return; }
        }
    }
}

namespace ULTRAKILL.Cheats
{
    public static class EnemiesHateEnemies
    {
        public static bool Active;
    }
}

namespace ULTRAKILL.Enemy
{
    public enum TargetType { Player, Enemy }

    public class VisionTypeFilter
    {
        public readonly TargetType[] types;
        public VisionTypeFilter(TargetType[] types) { this.types = types; }
    }

    public class Enemy : MonoBehaviour
    {
        public EnemyIdentifier eid;

        /// <summary>A new filter on every call, from the enemy's type and target.</summary>
        public VisionTypeFilter GetVisionFilter()
        {
            if (!eid) return null;
            var both = new[] { TargetType.Player, TargetType.Enemy };
            if (ULTRAKILL.Cheats.EnemiesHateEnemies.Active || eid.enemyType == EnemyType.Drone || eid.enemyType == EnemyType.Ferryman)
                return new VisionTypeFilter(both);
            if (eid.target != null && eid.target.isEnemy) return new VisionTypeFilter(new[] { TargetType.Enemy });
            if (eid.target != null && eid.target.isPlayer) return new VisionTypeFilter(new[] { TargetType.Player });
            return new VisionTypeFilter(eid.attackEnemies ? both : new[] { TargetType.Player });
        }
    }
}
