// Stand-in for Unity.IL2CPP.Common, IL2CPP's shared library: runtimes, architectures and platforms.
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common;

/// <summary>
/// Option values are parsed by a case-insensitive match against the Name of a fixed list, and an
/// unknown name throws ArgumentException.
/// </summary>
public enum DotnetRuntime { Undefined, Il2Cpp, Mono }

public record Architecture(string Name, int PointerSize)
{
    public static readonly Architecture[] All = { new("x86", 4), new("x64", 8), new("ARMv7", 4), new("ARM64", 8) };
}

public record RuntimePlatform(string Name, bool IsWindows = false)
{
    public bool SupportsCom => IsWindows;
    public static readonly RuntimePlatform[] All = { new("WindowsDesktop", true), new("MacOSDesktop"), new("LinuxDesktop"), new("Android"), new("iOS"), new("WebGL") };
}

public static class OptionsHelpers
{
    public static object CommonCustomOptionParser(Type type, string value)
    {
        var all = type == typeof(Architecture) ? Architecture.All : type == typeof(RuntimePlatform) ? RuntimePlatform.All : (object[])Profile.All;
        return all.FirstOrDefault(x => string.Equals((string)x.GetType().GetProperty("Name").GetValue(x), value, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown {type.Name} `{value}`");
    }
}
