// Stand-in for Unity.MiniProfiling, Unity's trace profiler: writes Chrome trace events.
using System.Diagnostics;
using System.Text.Json;

namespace Unity.MiniProfiling;

public static class MiniProfiler
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static List<object> _events;

    public static IDisposable Capture(string path, string name)
    {
        _events = new List<object>();
        return Section(name, () =>
        {
            if (path == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(new { traceEvents = _events }));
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

    sealed class Scope : IDisposable
    {
        readonly Action _end;
        public Scope(Action end) => _end = end;
        public void Dispose() => _end();
    }
}
