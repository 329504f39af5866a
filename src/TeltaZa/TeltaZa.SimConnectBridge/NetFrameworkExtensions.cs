using System.Diagnostics;

namespace TeltaZa.SimConnectBridge;

// .NET APIs that SimConnectService calls and net48 lacks.
internal static class NetFrameworkExtensions
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Environment)
    {
        // Milliseconds of a monotonic clock, as Environment.TickCount64 in .NET.
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}
