/*
 * Removes unmarked code from linked assemblies. It first picks the assemblies to keep: those with
 * a marked top-level type other than the first (the <Module> type), closed over
 * EngineModuleDependencies. A kept assembly, or a type-forwarder-only facade when
 * KeepTypeForwarderOnlyAssemblies is set, has its unmarked types, members, interface
 * implementations and attributes stripped, and each removed name is logged in Context.Removed.
 * Every other linked assembly gets the Delete action. Modules that referenced a deleted facade are
 * retargeted to the assemblies its exported types forward to.
 */
using Mono.Collections.Generic;

namespace Unity.Linker.Steps;

public class UnitySweepStep : UnityStep
{
    protected override void Process()
    {
        if (Context.NoSweepMode)
            return;
        var linked = Context.GetAssemblies().Where(Context.IsLinked).ToList();
        var kept = linked.Where(a => a.MainModule.Types.Skip(1).Any(Annotations.IsMarked)).Select(a => a.Name.Name).ToHashSet();
        var modules = new Stack<string>(kept);
        // Worklist closure. With kept {A} and dependencies A to [B] and B to [C], popping A adds B
        // and popping B adds C. Where(kept.Add) passes only names not seen before, so cycles
        // terminate.
        while (Context.EngineModuleDependencies != null && modules.TryPop(out var module))
            foreach (var dependency in Context.EngineModuleDependencies.GetValueOrDefault(module, []).Where(kept.Add))
                modules.Push(dependency);
        foreach (var assembly in linked)
        {
            // Every linked assembly gets a fresh Removed list, deleted ones included.
            var removed = Context.Removed[assembly] = [];
            // A facade has nothing but the <Module> type plus exported types.
            var facade = assembly.MainModule.Types.Count == 1 && assembly.MainModule.HasExportedTypes;
            // The ternary splits first. Facades depend only on KeepTypeForwarderOnlyAssemblies,
            // and DoNotDeleteAssemblies saves only non-facades.
            if (facade ? Context.KeepTypeForwarderOnlyAssemblies : kept.Contains(assembly.Name.Name) || Context.DoNotDeleteAssemblies)
            {
                Sweep(assembly.MainModule.Types, removed);
                SweepAttributes(assembly);
                SweepAttributes(assembly.MainModule);
                continue;
            }
            Annotations.Actions[assembly] = AssemblyAction.Delete;
            removed.Add(assembly.FullName);
            // Retargeting happens only for a deleted facade, in each linked module that references
            // it by name.
            foreach (var module in linked.Select(a => a.MainModule).Where(m => facade && m.AssemblyReferences.Any(r => r.Name == assembly.Name.Name)))
            {
                foreach (var type in module.GetTypeReferences().Where(t => t.Scope.Name == assembly.Name.Name))
                    if (assembly.MainModule.ExportedTypes.FirstOrDefault(e => e.FullName == type.FullName)?.Scope is AssemblyNameReference target)
                    {
                        if (module.AssemblyReferences.All(r => r.Name != target.Name))
                            module.AssemblyReferences.Add(new AssemblyNameReference(target.Name, target.Version) { PublicKeyToken = target.PublicKeyToken });
                        type.Scope = module.AssemblyReferences.First(r => r.Name == target.Name);
                    }
                // The Where above guarantees a reference with this name exists, so First cannot
                // fail here.
                module.AssemblyReferences.Remove(module.AssemblyReferences.First(r => r.Name == assembly.Name.Name));
            }
        }
    }

    void Sweep<T>(Collection<T> members, List<string> removed) where T : IMemberDefinition
    {
        // <Module> is never removed. The ToList lets members be removed while looping.
        foreach (var member in members.Where(m => m.Name != "<Module>" && !Annotations.IsMarked(m)).ToList())
        {
            removed.Add(member.FullName);
            members.Remove(member);
        }
        foreach (var type in members.OfType<TypeDefinition>())
        {
            Sweep(type.Methods, removed);
            Sweep(type.Fields, removed);
            // Interface implementations whose type cannot be resolved are kept. Only resolved,
            // unmarked ones are dropped.
            foreach (var implementation in type.Interfaces.Where(i => i.InterfaceType.Resolve() is { } d && !Annotations.IsMarked(d)).ToList())
                type.Interfaces.Remove(implementation);
            var generics = type.GenericParameters.Concat(type.Methods.SelectMany(m => m.GenericParameters)).ToList();
            // Attribute holders swept per type: parameters, return types and methods, fields,
            // properties, events, interface implementations, generic parameters and their
            // constraints, and the type itself.
            var providers = type.Methods.SelectMany(m => m.Parameters.Cast<ICustomAttributeProvider>().Append(m.MethodReturnType).Append(m))
                .Concat(type.Fields).Concat(type.Properties).Concat(type.Events).Concat(type.Interfaces).Concat(generics).Concat(generics.SelectMany(g => g.Constraints)).Append(type);
            foreach (var provider in providers)
                SweepAttributes(provider);
            Sweep(type.NestedTypes, removed);
        }
    }

    void SweepAttributes(ICustomAttributeProvider provider)
    {
        foreach (var attribute in provider.CustomAttributes.ToList())
        {
            var type = attribute.AttributeType;
            // && binds tighter than ||. An attribute is removed if its type resolves and is
            // unmarked, or if it is PreserveAttribute or PreserveDependencyAttribute while the
            // matching keep flag is off. Other unresolvable attribute types stay.
            if (type.Resolve() is { } resolved && !Annotations.IsMarked(resolved) || type.Name == "PreserveAttribute" && !Context.KeepLinkTimeAttributes
                || type.Name == "PreserveDependencyAttribute" && !Context.KeepDependencyAttributes)
                provider.CustomAttributes.Remove(attribute);
        }
    }
}
