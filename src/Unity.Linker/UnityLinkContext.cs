/*
 * Unity's extension of the linker context and pipeline, plus two helpers. UnityLinkContext carries
 * settings and state shared by the steps: output and snapshot directories, feature toggles, engine
 * module dependencies, and the Removed map that the sweep step fills and the report step reads.
 * UnityPipeline inserts steps relative to LoadReferencesStep, UnityMarkStep and UnityOutputStep,
 * and wraps each step in a profiler section. Pauser blocks on a marker file, and
 * DescriptorDirectoryUtils lists the descriptor folders that exist.
 */
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Linker.EngineStripping;
using Mono.Linker.Steps;
using Unity.Linker.Steps;
using Unity.MiniProfiling;

namespace Unity.Linker;

public enum RuleSet { Conservative, Aggressive, Experimental }

[Flags]
public enum EditorSettingsFlags { None = 0, Development = 1, AllowDebugging = 2 }

public enum UnityRootResolutionStrategy { UltraConservative, LessConservative }

public class UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : LinkContext(pipeline)
{
    public NPath[] DescriptorDirectories = [];
    /// <summary>
    /// The diagnostics folder sits inside the output directory, and DiagnosticLogger writes
    /// linker.log there.
    /// </summary>
    public NPath DiagnosticsOutputDirectory => OutputDirectory.ToNPath().Combine("UnityLinker_Diagnostics");
    public NPath SnapshotRunOutputDirectory, ProfilerOutputPath, DependenciesFile, EngineModulesAssetFile, EditorDataFile;
    public readonly Features Features = new();
    public DotnetRuntime DotnetRuntime;
    public RuntimeProfile DotnetProfile;
    public Architecture Architecture;
    public RuntimePlatform Platform;
    public bool EnableEngineModuleStripping, DisableEngineModuleSupport, KeepOverloadsOfRequiredByNative, DisableRequiredByNativeForFieldsAndProperties,
        IncludeUnityEngine, NoSweepMode, KeepLinkTimeAttributes, DoNotDeleteAssemblies, EnablePredictableOutput, TinyStandardGenerationMode, EnableImprovedReflection, EnableDebugger;
    public UnityRootResolutionStrategy UnityRootStrategy;
    public HashSet<EngineStrippingFlags> EngineStrippingFlags;
    public Dictionary<string, string[]> EngineModuleDependencies;
    public readonly HashSet<MemberReference> UnresolvedReferences = [];
    public readonly Dictionary<AssemblyDefinition, List<string>> Removed = [];

    /// <summary>
    /// Uses the given path, or UnityLinker/Snapshots in the temp folder, made absolute. Each run
    /// then gets a subfolder named by the current local time down to milliseconds, so separate runs
    /// do not share a folder.
    /// </summary>
    public void SetupSnapshotOutput(string snapshotOut) => SnapshotRunOutputDirectory =
        (snapshotOut ?? Path.Combine(Path.GetTempPath(), "UnityLinker", "Snapshots")).ToNPath().MakeAbsolute().Combine(DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
}

public class UnityPipeline : Pipeline
{
    /// <summary>
    /// AddRootMarkingStepBeforeLoadReferences and AddResolutionStep insert at the same point, just
    /// before LoadReferencesStep.
    /// </summary>
    public void AddRootMarkingStepBeforeLoadReferences(IStep step) => AddStepBefore(typeof(LoadReferencesStep), step);
    public void AddResolutionStep(IStep step) => AddStepBefore(typeof(LoadReferencesStep), step);
    public void AddRootMarkingStepAfterLoadReferences(IStep step) => AddStepAfter(typeof(LoadReferencesStep), step);
    public void AddStepBeforeMarking(IStep step) => AddStepBefore(typeof(UnityMarkStep), step);
    public void AddStepBeforeOutput(IStep step) => AddStepBefore(typeof(UnityOutputStep), step);

    protected override void ProcessStep(LinkContext context, IStep step)
    {
        // The profiler section is named after the step's class and closes even if the step throws.
        using (MiniProfiler.Section(step.GetType().Name))
            base.ProcessStep(context, step);
    }
}

public static class Pauser
{
    public static void StartupPauseIfEnabled() => Pause(LinkerOptions.EnablePause);

    public static void ExitPauseIfEnabled() => Pause(LinkerOptions.EnableExitPause);

    static void Pause(bool enabled)
    {
        // The marker file goes in the Out option's directory, or in a relative output folder when
        // Out is not set.
        var file = (LinkerOptions.Out ?? "output".ToNPath()).Combine("DeleteToResume.txt");
        if (enabled)
            File.WriteAllText(file.EnsureParentDirectoryExists().ToString(), "Delete this file to resume");
        // Polls every 100 ms until someone deletes the file. When the pause is disabled, the call
        // returns at once without creating anything.
        while (enabled && file.Exists())
            Thread.Sleep(100);
    }
}

public static class DescriptorDirectoryUtils
{
    /// <summary>
    /// For each profile search directory, candidates are descriptors, then
    /// descriptors/&lt;runtime&gt; and descriptors/&lt;rule set&gt; in lower case. For example,
    /// Aggressive gives descriptors/aggressive. Only candidates that exist are returned.
    /// </summary>
    public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet ruleSet) => profile.SearchDirectories
        .SelectMany(d => new[] { "", runtime + "", ruleSet + "" }.Select(s => d.Combine("descriptors", s.ToLower()))).Where(d => d.Exists());
}
