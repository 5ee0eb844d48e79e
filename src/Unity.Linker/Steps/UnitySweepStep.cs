using Mono.Cecil;
using Mono.Collections.Generic;
using Mono.Linker;

namespace Unity.Linker.Steps;

public class UnitySweepStep : UnityStep
{
    protected override void Process()
    {
        if (Context.NoSweepMode)
            return;
        var linked = Context.GetAssemblies().Where(Context.IsLinked).ToList();
        var kept = linked.Where(a => a.MainModule.Types.Any(t => t.Name != "<Module>" && Context.Annotations.IsMarked(t))).Select(a => a.Name.Name).ToHashSet();
        var modules = new Stack<string>(kept);
        while (Context.EngineModuleDependencies != null && modules.TryPop(out var module))
            foreach (var dependency in Context.EngineModuleDependencies.GetValueOrDefault(module, Array.Empty<string>()))
                if (kept.Add(dependency))
                    modules.Push(dependency);
        foreach (var assembly in linked)
        {
            var removed = Context.Removed[assembly] = new List<string>();
            var facade = assembly.MainModule.Types.Count == 1 && assembly.MainModule.HasExportedTypes;
            if (facade && !Context.KeepTypeForwarderOnlyAssemblies)
                RedirectReferences(assembly, linked);
            if (facade ? !Context.KeepTypeForwarderOnlyAssemblies : !kept.Contains(assembly.Name.Name) && !Context.DoNotDeleteAssemblies)
            {
                Context.Annotations.SetAction(assembly, AssemblyAction.Delete);
                removed.Add(assembly.FullName);
                continue;
            }
            SweepTypes(assembly.MainModule.Types, removed);
            SweepAttributes(assembly);
            SweepAttributes(assembly.MainModule);
        }
    }

    // References to a facade point at the assemblies that it forwards to.
    static void RedirectReferences(AssemblyDefinition facade, List<AssemblyDefinition> linked)
    {
        foreach (var module in linked.Select(a => a.MainModule))
        {
            var reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == facade.Name.Name);
            if (reference == null)
                continue;
            foreach (var type in module.GetTypeReferences().Where(t => t.Scope == reference))
            {
                if (facade.MainModule.ExportedTypes.FirstOrDefault(e => e.FullName == type.FullName)?.Scope is not AssemblyNameReference target)
                    continue;
                var redirected = module.AssemblyReferences.FirstOrDefault(r => r.Name == target.Name);
                if (redirected == null)
                    module.AssemblyReferences.Add(redirected = new AssemblyNameReference(target.Name, target.Version) { PublicKeyToken = target.PublicKeyToken });
                type.Scope = redirected;
            }
            module.AssemblyReferences.Remove(reference);
        }
    }

    void SweepTypes(Collection<TypeDefinition> types, List<string> removed)
    {
        foreach (var type in types.ToList())
        {
            if (type.Name != "<Module>" && !Context.Annotations.IsMarked(type))
            {
                types.Remove(type);
                removed.Add(type.FullName);
                continue;
            }
            foreach (var method in type.Methods.Where(m => !Context.Annotations.IsMarked(m)).ToList())
            {
                type.Methods.Remove(method);
                removed.Add(method.FullName);
            }
            foreach (var field in type.Fields.Where(f => !Context.Annotations.IsMarked(f)).ToList())
            {
                type.Fields.Remove(field);
                removed.Add(field.FullName);
            }
            foreach (var implementation in type.Interfaces.Where(i => i.InterfaceType.Resolve() is { } d && !Context.Annotations.IsMarked(d)).ToList())
                type.Interfaces.Remove(implementation);
            var generics = type.GenericParameters.Concat(type.Methods.SelectMany(m => m.GenericParameters)).ToList();
            var members = type.Methods.SelectMany(m => m.Parameters.Cast<ICustomAttributeProvider>().Append(m.MethodReturnType).Append(m))
                .Concat(type.Fields).Concat(type.Properties).Concat(type.Events).Concat(type.Interfaces)
                .Concat(generics).Concat(generics.SelectMany(g => g.Constraints)).Append(type);
            foreach (var member in members)
                SweepAttributes(member);
            SweepTypes(type.NestedTypes, removed);
        }
    }

    void SweepAttributes(ICustomAttributeProvider provider)
    {
        if (!provider.HasCustomAttributes)
            return;
        foreach (var attribute in provider.CustomAttributes.ToList())
        {
            var type = attribute.AttributeType;
            if (type.Resolve() is { } resolved && !Context.Annotations.IsMarked(resolved)
                || type.Name == "PreserveAttribute" && !Context.KeepLinkTimeAttributes
                || type.Name == "PreserveDependencyAttribute" && !Context.KeepDependencyAttributes)
                provider.CustomAttributes.Remove(attribute);
        }
    }
}
