using Mono.Cecil;
using Mono.Linker;

namespace Unity.Linker;

public enum Feature
{
    EmptyNonReturningMethodRemoval, Inlining, InlineGetters, InlineSetters, ConstantCompareReduction, PlatformFixing,
    ArchitectureFixing, UnreachableBranchRemoval, CleanupStrandedUnusedStores, CleanupEmptyBranches, CleanupUnusedLocals, EmptyScopeRemoval
}

public class Features
{
    HashSet<Feature> _all, _core, _user, _unity;

    public void PopulateFromOptions()
    {
        _all = new HashSet<Feature>(LinkerOptions.EnableFeature ?? new List<Feature>());
        _core = new HashSet<Feature>(LinkerOptions.EnableFeatureForCore ?? new List<Feature>());
        _user = new HashSet<Feature>(LinkerOptions.EnableFeatureForUser ?? new List<Feature>());
        _unity = new HashSet<Feature>(LinkerOptions.EnableFeatureForUnity ?? new List<Feature>());
    }

    public bool AnyEnabled => _all.Count + _core.Count + _user.Count + _unity.Count > 0;

    public bool IsEnabledForAny(Feature feature) => new[] { _all, _core, _user, _unity }.Any(s => s.Contains(feature));

    public bool IsEnabled(Feature feature, AssemblyDefinition assembly)
    {
        var name = assembly.Name.Name;
        var kind = LinkContext.IsCore(name) ? _core : name.StartsWith("UnityEngine") ? _unity : _user;
        return _all.Contains(feature) || kind.Contains(feature);
    }
}
