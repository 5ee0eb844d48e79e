// Stand-in for Unity.MiniProfiling, Unity's trace profiler: writes Chrome trace events.
using System.Diagnostics;
using System.Text.Json;
using NiceIO;

namespace Unity.MiniProfiling;

/// <summary>
/// Capture resets one shared event list, each disposed section appends one timed event, and
/// disposing Capture writes all events as JSON.
/// </summary>
public static class MiniProfiler
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static List<object> _events;

    public static IDisposable Capture(string path, string name)
    {
        _events = [];
        return Section(name, () =>
        {
            if (path != null)
                File.WriteAllText(path.ToNPath().EnsureParentDirectoryExists().ToString(), JsonSerializer.Serialize(new { traceEvents = _events }));
        });
    }

    public static IDisposable Section(string name) => Section(name, null);

    static IDisposable Section(string name, Action after)
    {
        var start = Clock.Elapsed.TotalMicroseconds;
        return new Scope(() =>
        {
            _events?.Add(new { name, ph = "X", ts = start, dur = Clock.Elapsed.TotalMicroseconds - start, pid = 1, tid = 1 });
            after?.Invoke();
        });
    }

    sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
