namespace Unity.Linker.Steps.Rooting;

public class SetupAndRegisterUnityRootsSteps : UnityStep
{
    readonly NPath[] _assemblies;

    public SetupAndRegisterUnityRootsSteps(NPath[] assemblies) => _assemblies = assemblies;

    protected override void Process()
    {
        foreach (var path in _assemblies ?? Array.Empty<NPath>())
        {
            var module = Context.Load(path.ToString()).MainModule;
            var types = Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative
                ? module.Types
                : module.GetTypes().Where(t => t.DerivesFrom("UnityEngine.Object"));
            foreach (var type in types)
                Context.MarkType(type, "unity root");
        }
    }
}
