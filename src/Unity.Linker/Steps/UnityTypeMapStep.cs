using Mono.Cecil;
using Unity.Cecil.Awesome.Comparers;

namespace Unity.Linker.Steps;

public class UnityTypeMapStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        foreach (var type in assembly.MainModule.GetTypes().Where(t => !t.IsInterface))
        foreach (var method in type.Methods.Where(m => m.IsVirtual))
        {
            foreach (var overridden in method.Overrides)
                Record(overridden.Resolve(), method);
            for (var b = method.IsNewSlot ? null : type.BaseType?.Resolve(); b != null; b = b.BaseType?.Resolve())
            {
                var found = b.Methods.FirstOrDefault(m => m.IsVirtual && MethodReferenceComparer.SignatureEquals(m, method));
                if (found != null)
                {
                    Record(found, method);
                    break;
                }
            }
            foreach (var implemented in Interfaces(type).SelectMany(i => i.Methods).Where(m => MethodReferenceComparer.SignatureEquals(m, method)))
                Record(implemented, method);
        }
    }

    static IEnumerable<TypeDefinition> Interfaces(TypeDefinition type) =>
        type.Interfaces.Select(i => i.InterfaceType.Resolve()).Where(i => i != null).SelectMany(i => Interfaces(i).Prepend(i));

    void Record(MethodDefinition baseMethod, MethodDefinition over)
    {
        if (baseMethod == null)
            return;
        Add(Context.Annotations.Overrides, baseMethod, over);
        Add(Context.Annotations.BaseMethods, over, baseMethod);
    }

    static void Add(Dictionary<MethodDefinition, List<MethodDefinition>> map, MethodDefinition key, MethodDefinition value)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = new List<MethodDefinition>();
        list.Add(value);
    }
}
