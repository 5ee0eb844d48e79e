/*
 * Loads each given assembly and marks types as unity roots. Under UltraConservative every
 * top-level type is marked. Otherwise every type, nested ones included, that DerivesFrom matches
 * against UnityEngine.Object is marked.
 */
namespace Unity.Linker.Steps.Rooting;

public class SetupAndRegisterUnityRootsSteps(NPath[] assemblies) : UnityStep
{
    protected override void Process()
    {
        foreach (var module in (assemblies ?? []).Select(a => Context.Load(a.ToString()).MainModule))
            foreach (var type in Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative ? module.Types : module.GetTypes().Where(t => t.DerivesFrom("UnityEngine.Object")))
                Context.MarkType(type, "unity root");
    }
}
