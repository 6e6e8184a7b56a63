// Stand-in for the FraudTweaks mod: on Awake it patches, under the Harmony id "FraudTweaks", the
// explosions' portal check (with a prefix built for an older game that had
// Portal.GetTransform(PortalSide)) and StatsManager.Update (with its out-of-bounds blocker runner).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FraudTweaks
{
    [BepInPlugin("FraudTweaks", "FraudTweaks", "1.6.0")]
    public class FraudTweaks : BaseUnityPlugin
    {
        public static List<Bounds> OutofboundsList = new List<Bounds>();
        public static List<Transform> OutofboundsParents = new List<Transform>();
        public static Dictionary<GameObject, bool> OutofboundsActive = new Dictionary<GameObject, bool>();

        private void Awake()
        {
            var harmony = new Harmony("FraudTweaks");
            harmony.Patch(AccessTools.Method(typeof(Explosion), "CheckPortalOverlaps"),
                prefix: new HarmonyMethod(typeof(ExplosionPortals), nameof(ExplosionPortals.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(StatsManager), "Update"),
                prefix: new HarmonyMethod(typeof(LevelSpecifics.LevelFinder), nameof(LevelSpecifics.LevelFinder.BoundsRunner)));
        }
    }

    public static class ExplosionPortals
    {
        /// <summary>Checks the explosion against each side of the portals through Portal.GetTransform(PortalSide).</summary>
        public static bool Prefix()
        {
            var getTransform = AccessTools.Method(typeof(ULTRAKILL.Portal.Portal), "GetTransform", new[] { typeof(ULTRAKILL.Portal.PortalSide) });
            if (getTransform == null) throw new MissingMethodException("ULTRAKILL.Portal.Portal", "GetTransform");
            return true;
        }
    }
}

namespace FraudTweaks.LevelSpecifics
{
    using Mod = global::FraudTweaks.FraudTweaks;

    public static class LevelFinder
    {
        /// <summary>Shows each blocker while the player is inside its bounds and no box under it covers the player.</summary>
        public static void BoundsRunner()
        {
            var player = NewMovement.Instance;
            if (player == null || player.playerCollider == null) return;
            var pb = player.playerCollider.bounds;
            for (int i = 0; i < Mod.OutofboundsList.Count; i++)
            {
                var blocker = Mod.OutofboundsActive.Keys.ElementAt(i);
                var parent = Mod.OutofboundsParents[i];
                var boxes = new List<BoxCollider>();
                parent.GetComponentsInChildren(false, boxes);
                bool inside = Mod.OutofboundsList[i].Contains(pb.min) && Mod.OutofboundsList[i].Contains(pb.max);
                bool covered = boxes.Any(b => b.bounds.Contains(pb.min) && b.bounds.Contains(pb.max));
                parent.gameObject.SetActive(Mod.OutofboundsActive[blocker] && inside && !covered);
            }
        }
    }
}
