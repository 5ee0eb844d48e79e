// Stand-in for Unity.IL2CPP.Common.Profiles, IL2CPP's class library profiles.
using NiceIO;

namespace Unity.IL2CPP.Common.Profiles;

/// <summary>
/// Each profile searches one folder, named after it, under UNITYLINKER_PROFILES_DIR, or else under
/// the program's own profiles folder.
/// </summary>
public class RuntimeProfile(string name)
{
    public string Name => name;
    public override string ToString() => name;

    public IEnumerable<NPath> SearchDirectories => new[]
    {
        (Environment.GetEnvironmentVariable("UNITYLINKER_PROFILES_DIR") ?? Path.Combine(AppContext.BaseDirectory, "profiles")).ToNPath().Combine(name)
    };
}

public class UnityAotProfile(string name) : RuntimeProfile(name);

public static class Profile
{
    public static readonly RuntimeProfile UnityTiny = new("unitytiny"), UnityAot = new UnityAotProfile("unityaot"), UnityJit = new("unityjit");
    public static readonly RuntimeProfile[] All = { UnityTiny, UnityAot, UnityJit };
}
