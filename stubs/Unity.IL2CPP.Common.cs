// Stand-in for Unity.IL2CPP.Common, IL2CPP's shared library: runtimes, architectures and platforms.
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common;

public enum DotnetRuntime { Undefined, Il2Cpp, Mono }

public class Architecture
{
    public readonly string Name;
    public readonly int PointerSize;
    public Architecture(string name, int pointerSize) { Name = name; PointerSize = pointerSize; }
    public override string ToString() => Name;
    public static readonly Architecture[] All = { new("x86", 4), new("x64", 8), new("ARMv7", 4), new("ARM64", 8) };
}

public class RuntimePlatform
{
    public readonly string Name;
    public readonly bool IsWindows, SupportsCom;
    public RuntimePlatform(string name, bool isWindows = false) { Name = name; IsWindows = SupportsCom = isWindows; }
    public override string ToString() => Name;
    public static readonly RuntimePlatform[] All = { new("WindowsDesktop", true), new("MacOSDesktop"), new("LinuxDesktop"), new("Android"), new("iOS"), new("WebGL") };
}

public static class OptionsHelpers
{
    public static object CommonCustomOptionParser(Type type, string value)
    {
        object Find<T>(IEnumerable<T> all, Func<T, string> name) =>
            all.FirstOrDefault(x => string.Equals(name(x), value, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"Unknown {type.Name} `{value}`");
        if (type == typeof(Architecture)) return Find(Architecture.All, a => a.Name);
        if (type == typeof(RuntimePlatform)) return Find(RuntimePlatform.All, p => p.Name);
        if (type == typeof(RuntimeProfile)) return Find(Profile.All, p => p.Name);
        throw new NotSupportedException(type.FullName);
    }
}
