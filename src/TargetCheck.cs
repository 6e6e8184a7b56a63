using ULTRAKILL.Portal;

namespace UltraPerformance
{
    // Patch-target assertions: never called, only compiled, so that a renamed patch target or member
    // fails the build instead of silently doing nothing at runtime.
    internal static class TargetCheck
    {
        /// <summary>
        /// The arguments are arbitrary; only the signatures must compile.
        /// </summary>
        static void Probe(Mannequin m, EnemyScanner s)
        {
            m.CheckClings();
            m.RelocateWhileClinging(default(ClungMannequinMovementDirection));
            m.EvaluateMaxClingWalkDistance(default, default, default, 20f, 1.5f);
            s.Tick();
        }

        static void ProbePortals(PortalRenderV2 r, PortalManagerV2 m)
        {
            r.DepthPrepass();
            r.UpdatePortalLights();
            m.UpdatePortalAwareRenderers();
            // Assigning the fields checks that they stay writable with these types.
            r.minPortalPixelArea = 2f; r.maxDistance = float.MaxValue;
            _ = r.renderDatas.Length; _ = r.onscreenPortalData.Length;
        }
    }
}
