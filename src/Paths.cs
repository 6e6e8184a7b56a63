/*
 * Path helpers for output files. Resolve falls back to an UltraPerformance folder under BepInEx's
 * config path when no folder is configured, and Ensure ignores directory creation errors.
 */
using System.IO;

namespace UltraPerformance;

internal static class Paths
{
    public static string Join(string dir, string file)
    {
        if (string.IsNullOrEmpty(dir)) return file;
        return dir.TrimEnd('/', '\\') + "/" + file;
    }

    public static string Resolve(string configured)
    {
        if (!string.IsNullOrEmpty(configured)) return configured;
        return Path.Combine(BepInEx.Paths.ConfigPath, "UltraPerformance");
    }

    public static void Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
    }
}
