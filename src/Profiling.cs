namespace UltraPerformance
{
    // Measured scopes. Fixed list, fixed order: adding a scope means
    // appending here, never reordering, so pasted measurements stay
    // comparable across builds.
    public enum T
    {
        // Whole-entrypoint scopes on main-thread hot paths.
        TargetTracker_UpdateData,
        PortalScene_Sync,
        /// <summary>
        /// Vision_TrySee_JobStall and Vision_TrySee_Cull are nested inside this scope, so adding
        /// them to it double-counts.
        /// </summary>
        Vision_TrySee,              // whole TrySee call (incl. job Complete)
        Vision_TrySee_JobStall,     // inner: time spent completing the vision job
        Vision_TrySee_Cull,         // inner: candidate pre-cull pass
        TargetData_IsObstructed,    // TargetDataExtensions.IsObstructed
        Enemy_GetVisionFilter,

        EnemyTracker_GetCurrentEnemies,
        EnemyScanner_Tick,
        Idol_PickNewTarget,
        Mannequin_EvalClingWalk,
        Mannequin_RelocateClinging,
        Mannequin_CheckClings,
        PortalRender_Setup,
        PortalRender_Render,
        PortalRender_DepthPrepass,
        PortalRender_UpdateLights,
        PortalManager_UpdateAwareRenderers,

        // Work Unity itself spends time in between our entrypoints.
        Unity_CameraRender,

        /// <summary>
        /// Kept last so its value equals the number of scopes above it.
        /// </summary>
        _Count
    }

    // Discrete event counts measured without a stopwatch.
    public enum C
    {
        /// <summary>
        /// The counts from one measured pass satisfy Raw &gt;= AfterDistance &gt;= AfterCull.
        /// </summary>
        CandidatesRaw,            // per-Vision, after the job is completed
        CandidatesAfterDistance,  // survive `distance <= maxDistance`
        CandidatesAfterCull,      // survive max-distance + culled-seq cuts
        ObstructionTests,         // TargetDataExtensions.IsObstructed calls
        ClingRays,
        /// <summary>
        /// Kept last so its value equals the number of counters above it.
        /// </summary>
        _Count
    }
}
