// Stand-in for the Unity engine's profiler counters, memory snapshots, job system settings and
// native containers. The engine publishes three counters that it measures each frame: the
// frame's time, the bytes allocated in it and the managed memory in use.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    /// <summary>
    /// Counter handles are 1-based indices into EngineCounters, so a started recorder reads
    /// whatever Publish last stored in that slot; the snapshot, job and container types are thin
    /// managed imitations.
    /// </summary>
    public struct ProfilerCategory
    {
        public ProfilerCategory(string name) { Name = name; }
        public string Name { get; }
    }

    public enum ProfilerMarkerDataUnit { Undefined, TimeNanoseconds, Bytes, Count, Percent, FrequencyHz }

    public enum ProfilerRecorderOptions { Default = 0 }

    public struct ProfilerRecorder : IDisposable
    {
        private readonly ProfilerRecorderHandle _handle;
        private bool _running;

        public ProfilerRecorder(ProfilerRecorderHandle handle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            _handle = handle;
            _running = false;
        }

        public bool Valid => _handle.Valid;
        public void Start() => _running = true;
        public void Dispose() => _running = false;

        /// <summary>The counter's value in the last finished frame, or 0 when not recording.</summary>
        public double LastValueAsDouble => _running && Valid ? EngineCounters.Values[_handle.Index - 1] : 0;
    }
}

namespace Unity.Profiling.LowLevel
{
    public enum ProfilerMarkerDataType { Int32, UInt32, Int64, UInt64, Float, Double }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category;
        public string Name;
        public ProfilerMarkerDataType DataType;
        public ProfilerMarkerDataUnit UnitType;
    }

    public struct ProfilerRecorderHandle
    {
        internal int Index; // 1-based; 0 is no counter

        public bool Valid => Index > 0 && Index <= EngineCounters.All.Length;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 1; i <= EngineCounters.All.Length; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle { Index = i });
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            if (!handle.Valid) throw new ArgumentException("invalid profiler recorder handle");
            return EngineCounters.All[handle.Index - 1];
        }
    }

    /// <summary>The counters this engine measures, and their values in the last finished frame.</summary>
    internal static class EngineCounters
    {
        internal static readonly ProfilerRecorderDescription[] All =
        {
            new ProfilerRecorderDescription { Name = "Main Thread", Category = new ProfilerCategory("Internal"), DataType = ProfilerMarkerDataType.Int64, UnitType = ProfilerMarkerDataUnit.TimeNanoseconds },
            new ProfilerRecorderDescription { Name = "GC Allocated In Frame", Category = new ProfilerCategory("Memory"), DataType = ProfilerMarkerDataType.Int64, UnitType = ProfilerMarkerDataUnit.Bytes },
            new ProfilerRecorderDescription { Name = "GC Used Memory", Category = new ProfilerCategory("Memory"), DataType = ProfilerMarkerDataType.Int64, UnitType = ProfilerMarkerDataUnit.Bytes },
        };

        internal static readonly double[] Values = new double[All.Length];

        internal static void Publish(long frameNanoseconds, long allocatedBytes, long usedBytes)
        {
            Values[0] = frameNanoseconds;
            Values[1] = allocatedBytes;
            Values[2] = usedBytes;
        }
    }
}

namespace Unity.Profiling.Memory
{
    [Flags]
    public enum CaptureFlags { ManagedObjects = 1, NativeObjects = 2 }

    public static class MemoryProfiler
    {
        /// <summary>Writes a snapshot of the live objects and managed memory to path, then calls back.</summary>
        public static void TakeSnapshot(string path, Action<string, bool> finishCallback, CaptureFlags captureFlags)
        {
            bool ok = true;
            try
            {
                // This stub writes a plain text listing, unlike Unity, which writes a binary
                // snapshot file.
                using var w = new StreamWriter(path);
                w.WriteLine($"memory snapshot ({captureFlags})");
                w.WriteLine($"managed bytes in use: {GC.GetTotalMemory(false)}");
                foreach (var o in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>())
                    w.WriteLine($"{o.GetInstanceID()} {o.GetType().Name} {o.name}");
            }
            catch (IOException) { ok = false; }
            catch (UnauthorizedAccessException) { ok = false; }
            finishCallback(path, ok);
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>No jobs run on other threads here, so a job is always complete.</summary>
    public struct JobHandle
    {
        /// <summary>
        /// The body is empty in this stub, unlike Unity, where Complete blocks until the scheduled
        /// job and its dependencies finish.
        /// </summary>
        public void Complete() { }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerMaximumCount => 32;
        public static int JobWorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);
    }
}

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }

    /// <summary>A fixed-length array; copies share the same storage.</summary>
    public struct NativeArray<T> where T : struct
    {
        private T[] _items;
        /// <summary>
        /// The allocator argument is ignored here, unlike Unity, which allocates native memory
        /// whose lifetime depends on it.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }
        public bool IsCreated => _items != null;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }

    /// <summary>A growable list; copies share the same storage.</summary>
    public struct NativeList<T> where T : struct
    {
        private List<T> _items;
        public NativeList(Allocator allocator) { _items = new List<T>(); }
        public bool IsCreated => _items != null;
        public int Length => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(in T value) => _items.Add(value);
    }
}
