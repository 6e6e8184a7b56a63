// Stand-in for the Unity engine's settings and system queries: plain values with ordinary defaults.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum ShadowmaskMode { Shadowmask, DistanceShadowmask }
    public enum SkinWeights { None, OneBone, TwoBones, FourBones }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Low", "Medium", "High" };
        /// <summary>
        /// The level is fixed at 2, unlike Unity, which returns the currently selected quality
        /// level.
        /// </summary>
        public static int GetQualityLevel() => 2;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowmaskMode shadowmaskMode { get; set; } = ShadowmaskMode.Shadowmask;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool billboardsFaceCameraPosition { get; set; } = true;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        public static int vSyncCount { get; set; } = 1;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int particleRaycastBudget { get; set; } = 256;
        public static int asyncUploadBufferSize { get; set; } = 4;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static bool graphicsMultiThreaded => false;
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => false;
        public static int maxTextureSize => 16384;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Derived from the .NET GC's available memory, unlike Unity, which reports physical memory
        /// in megabytes.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }
}
