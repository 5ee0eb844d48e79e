using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Linker.EngineStripping;
using Unity.Linker.Steps;
using Unity.MiniProfiling;

namespace Unity.Linker;

public enum RuleSet { Conservative, Aggressive, Experimental }

[Flags]
public enum EditorSettingsFlags { None = 0, Development = 1, AllowDebugging = 2 }

public enum UnityRootResolutionStrategy { UltraConservative, LessConservative }

public class UnityLinkContext : LinkContext
{
    public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
        : base(pipeline) { }

    public NPath[] DescriptorDirectories { get; set; } = Array.Empty<NPath>();
    public NPath DiagnosticsOutputDirectory => OutputDirectory.ToNPath().Combine("UnityLinker_Diagnostics");
    public NPath SnapshotRunOutputDirectory { get; private set; }
    public NPath ProfilerOutputPath { get; set; }
    public NPath DependenciesFile { get; set; }
    public Features Features { get; } = new();
    public DotnetRuntime DotnetRuntime { get; set; }
    public RuntimeProfile DotnetProfile { get; set; }
    public Architecture Architecture { get; set; }
    public RuntimePlatform Platform { get; set; }
    public bool EnableEngineModuleStripping { get; set; }
    public bool DisableEngineModuleSupport { get; set; }
    public bool KeepOverloadsOfRequiredByNative { get; set; }
    public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
    public bool IncludeUnityEngine { get; set; }
    public bool NoSweepMode { get; set; }
    public bool KeepLinkTimeAttributes { get; set; }
    public UnityRootResolutionStrategy UnityRootStrategy { get; set; }
    public HashSet<EngineStrippingFlags> EngineStrippingFlags { get; set; }
    public NPath EngineModulesAssetFile { get; set; }
    public NPath EditorDataFile { get; set; }
    public bool DoNotDeleteAssemblies { get; set; }
    public bool EnablePredictableOutput { get; set; }
    public bool TinyStandardGenerationMode { get; set; }
    public bool EnableImprovedReflection { get; set; }
    public bool EnableDebugger { get; set; }
    public Dictionary<string, string[]> EngineModuleDependencies { get; set; }
    public HashSet<MemberReference> UnresolvedReferences { get; } = new();
    public Dictionary<AssemblyDefinition, List<string>> Removed { get; } = new();

    public void SetupSnapshotOutput(string snapshotOut)
    {
        var root = (snapshotOut ?? Path.Combine(Path.GetTempPath(), "UnityLinker", "Snapshots")).ToNPath().MakeAbsolute();
        SnapshotRunOutputDirectory = root.Combine(DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(SnapshotRunOutputDirectory.ToString());
    }
}

public class UnityPipeline : Pipeline
{
    public void AddRootMarkingStepBeforeLoadReferences(IStep step) => AddStepBefore(typeof(Mono.Linker.Steps.LoadReferencesStep), step);
    public void AddResolutionStep(IStep step) => AddStepBefore(typeof(Mono.Linker.Steps.LoadReferencesStep), step);
    public void AddRootMarkingStepAfterLoadReferences(IStep step) => AddStepAfter(typeof(Mono.Linker.Steps.LoadReferencesStep), step);
    public void AddStepBeforeMarking(IStep step) => AddStepBefore(typeof(UnityMarkStep), step);
    public void AddStepBeforeOutput(IStep step) => AddStepBefore(typeof(UnityOutputStep), step);

    protected override void ProcessStep(LinkContext context, IStep step)
    {
        using (MiniProfiler.Section(step.GetType().Name))
            base.ProcessStep(context, step);
    }
}

public static class Pauser
{
    public static void StartupPauseIfEnabled()
    {
        if (LinkerOptions.EnablePause)
            Pause("start up");
    }

    public static void ExitPauseIfEnabled()
    {
        if (LinkerOptions.EnableExitPause)
            Pause("exit");
    }

    static void Pause(string when)
    {
        var file = (LinkerOptions.Out ?? "output".ToNPath()).Combine("DeleteToResume.txt").EnsureParentDirectoryExists();
        File.WriteAllText(file.ToString(), "Delete this file to resume");
        Console.WriteLine("Paused at {0}: delete {1} to resume", when, file);
        while (file.Exists())
            Thread.Sleep(100);
    }
}

public static class DescriptorDirectoryUtils
{
    public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet ruleSet) =>
        profile.SearchDirectories.SelectMany(d => new[] { d.Combine("descriptors"), d.Combine("descriptors", runtime.ToString().ToLower()), d.Combine("descriptors", ruleSet.ToString().ToLower()) })
            .Where(d => Directory.Exists(d.ToString()));
}
