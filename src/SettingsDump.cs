/*
 * Builds a multi-line text report of the settings in effect right now, read from Unity's
 * QualitySettings, Time, Physics, JobsUtility, SystemInfo and GraphicsSettings, grouped under
 * quality, physics and time, and graphics device headings. It only reads properties and changes
 * nothing, and each call produces a fresh string; the remarks after '<--' are fixed text printed
 * beside the values, not computed from them.
 */
using System.Text;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;

namespace UltraPerformance
{
    // Read-only snapshot of the live quality, physics, job and graphics device settings.
    public static class SettingsDump
    {
        public static string Run()
        {
            // Initial capacity of 2048 characters; the builder grows if the report runs longer.
            var sb = new StringBuilder(2048);

            sb.Append("PROJECT / QUALITY SETTINGS (live)\n");
            // The current level index also picks its display name out of QualitySettings.names, so
            // the line shows both number and name.
            sb.AppendFormat("  quality level          {0} ({1})\n",
                QualitySettings.GetQualityLevel(), QualitySettings.names[QualitySettings.GetQualityLevel()]);
            sb.AppendFormat("  shadows                {0}\n",           QualitySettings.shadows);
            sb.AppendFormat("  shadow resolution      {0}\n",           QualitySettings.shadowResolution);
            sb.AppendFormat("  shadow projection      {0}\n",           QualitySettings.shadowProjection);
            // Values are formatted with their default ToString, so enum settings print by member
            // name.
            sb.AppendFormat("  shadow distance        {0}   <-- casters beyond this are free already\n", QualitySettings.shadowDistance);
            sb.AppendFormat("  shadow cascades        {0}   <-- each cascade re-submits casters\n",      QualitySettings.shadowCascades);
            sb.AppendFormat("  shadowmask mode        {0}\n",           QualitySettings.shadowmaskMode);
            sb.AppendFormat("  pixel light count      {0}   <-- forward: each adds a pass per object\n", QualitySettings.pixelLightCount);
            sb.AppendFormat("  realtime reflections   {0}\n",           QualitySettings.realtimeReflectionProbes);
            sb.AppendFormat("  billboards face cam    {0}\n",           QualitySettings.billboardsFaceCameraPosition);
            sb.AppendFormat("  skin weights           {0}\n",           QualitySettings.skinWeights);
            sb.AppendFormat("  vSync count            {0}\n",           QualitySettings.vSyncCount);
            sb.AppendFormat("  aniso filtering        {0}\n",           QualitySettings.anisotropicFiltering);
            sb.AppendFormat("  LOD bias               {0}\n",           QualitySettings.lodBias);
            sb.AppendFormat("  maximum LOD level      {0}\n",           QualitySettings.maximumLODLevel);
            sb.AppendFormat("  particle raycast budget{0}\n",           QualitySettings.particleRaycastBudget);
            sb.AppendFormat("  async upload buffer    {0} MB\n",        QualitySettings.asyncUploadBufferSize);
            sb.Append("  --- physics / time ---\n");
            // The rate is the inverse of the step: 0.02 s prints as 50 Hz. A zero step would not
            // throw, since float division by zero gives infinity.
            sb.AppendFormat("  fixedDeltaTime         {0:F4} s ({1:F0} Hz)\n", Time.fixedDeltaTime, 1f / Time.fixedDeltaTime);
            sb.AppendFormat("  maximumDeltaTime       {0:F4} s\n",      Time.maximumDeltaTime);
            sb.AppendFormat("  autoSyncTransforms     {0}   <-- true = every physics query syncs transforms first\n", Physics.autoSyncTransforms);
            sb.AppendFormat("  simulationMode         {0}\n",           Physics.simulationMode);
            sb.AppendFormat("  reuseCollisionCallbacks{0}   <-- false = allocates a Collision object per callback\n", Physics.reuseCollisionCallbacks);
            sb.AppendFormat("  defaultSolverIterations{0} / velocity {1}\n", Physics.defaultSolverIterations, Physics.defaultSolverVelocityIterations);
            sb.AppendFormat("  queriesHitTriggers     {0}   queriesHitBackfaces {1}\n", Physics.queriesHitTriggers, Physics.queriesHitBackfaces);
            // Shows the current worker count next to the maximum the job system allows.
            sb.AppendFormat("  job workers            {0} (max {1})\n", JobsUtility.JobWorkerCount, JobsUtility.JobWorkerMaximumCount);
            sb.Append("  --- graphics device ---\n");
            sb.AppendFormat("  device                 {0}\n",           SystemInfo.graphicsDeviceType);
            sb.AppendFormat("  multithreaded          {0}\n",           SystemInfo.graphicsMultiThreaded);
            sb.AppendFormat("  instancing supported   {0}   <-- hardware/driver capability\n", SystemInfo.supportsInstancing);
            sb.AppendFormat("  compute shaders        {0}\n",           SystemInfo.supportsComputeShaders);
            sb.AppendFormat("  max texture size       {0}\n",           SystemInfo.maxTextureSize);
            // A null currentRenderPipeline means the built-in pipeline is in use, so a fixed label
            // is printed in place of an asset name.
            sb.AppendFormat("  render pipeline asset  {0}\n",           UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null ? "NONE (Built-in)" : UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline.name);

            return sb.ToString();
        }
    }
}
