namespace Unity.Linker;

public enum Feature
{
    EmptyNonReturningMethodRemoval, Inlining, InlineGetters, InlineSetters, ConstantCompareReduction, PlatformFixing,
    ArchitectureFixing, UnreachableBranchRemoval, CleanupStrandedUnusedStores, CleanupEmptyBranches, CleanupUnusedLocals, EmptyScopeRemoval
}

public class Features
{
    List<Feature> _all, _core, _user, _unity;

    public void PopulateFromOptions() => (_all, _core, _user, _unity) = (LinkerOptions.EnableFeature ?? new(),
        LinkerOptions.EnableFeatureForCore ?? new(), LinkerOptions.EnableFeatureForUser ?? new(), LinkerOptions.EnableFeatureForUnity ?? new());

    public bool AnyEnabled => _all.Count + _core.Count + _user.Count + _unity.Count > 0;

    public bool IsEnabledForAny(Feature feature) => new[] { _all, _core, _user, _unity }.Any(s => s.Contains(feature));

    public bool IsEnabled(Feature feature, AssemblyDefinition assembly) => _all.Contains(feature)
        || (LinkContext.IsCore(assembly.Name.Name) ? _core : assembly.Name.Name.StartsWith("UnityEngine") ? _unity : _user).Contains(feature);
}
