/*
 * Tracks which code-modification features the linker options turn on. They are kept in four lists:
 * global, core assemblies, UnityEngine-named assemblies, and all others. PopulateFromOptions must
 * run before any query, and it turns absent options into empty lists.
 */
namespace Unity.Linker;

public enum Feature
{
    EmptyNonReturningMethodRemoval, Inlining, InlineGetters, InlineSetters, ConstantCompareReduction, PlatformFixing,
    ArchitectureFixing, UnreachableBranchRemoval, CleanupStrandedUnusedStores, CleanupEmptyBranches, CleanupUnusedLocals, EmptyScopeRemoval
}

public class Features
{
    List<Feature>[] _enabled;

    public void PopulateFromOptions() => _enabled = [LinkerOptions.EnableFeature ?? [], LinkerOptions.EnableFeatureForCore ?? [],
        LinkerOptions.EnableFeatureForUnity ?? [], LinkerOptions.EnableFeatureForUser ?? []];

    public bool AnyEnabled => _enabled.Any(f => f.Count > 0);

    public bool IsEnabledForAny(Feature feature) => _enabled.Any(f => f.Contains(feature));

    /// <summary>
    /// A feature is on when it is in the global list or in the one list chosen by assembly name. A
    /// core name picks index 1 even if it also starts with UnityEngine; any other name falls to
    /// index 3.
    /// </summary>
    public bool IsEnabled(Feature feature, AssemblyDefinition assembly) => _enabled[0].Contains(feature)
        || _enabled[LinkContext.IsCore(assembly.Name.Name) ? 1 : assembly.Name.Name.StartsWith("UnityEngine") ? 2 : 3].Contains(feature);
}
