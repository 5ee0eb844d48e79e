/*
 * Fills the override map in Annotations for each virtual method of a non-interface type.
 * BaseMethods maps a method to what it overrides, and Overrides maps back. Candidates are the
 * method's explicit overrides, and methods with an equal signature in the interfaces the type
 * declares and their inherited interfaces. The last candidate is the nearest virtual base-class
 * method with an equal signature.
 */
using Unity.Cecil.Awesome.Comparers;

namespace Unity.Linker.Steps;

public class UnityTypeMapStep : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        // Recursive walk yielding each resolvable interface before its own inherited interfaces.
        // Unresolvable ones are skipped along with their ancestors.
        static IEnumerable<TypeDefinition> Interfaces(TypeDefinition t) =>
            t.Interfaces.Select(i => i.InterfaceType.Resolve()).Where(i => i != null).SelectMany(i => Interfaces(i).Prepend(i));
        foreach (var method in type.Methods.Where(m => m.IsVirtual && !type.IsInterface))
        {
            var bases = method.Overrides.Select(o => o.Resolve()).Concat(Interfaces(type).SelectMany(i => i.Methods).Where(m => MethodReferenceComparer.SignatureEquals(m, method)));
            MethodDefinition found = null;
            // A newslot method starts a new vtable slot, so the base-class walk is skipped.
            // Otherwise the walk climbs BaseType until the first signature match or an
            // unresolvable base.
            for (var b = method.IsNewSlot ? null : type.BaseType?.Resolve(); b != null && found == null; b = b.BaseType?.Resolve())
                found = b.Methods.FirstOrDefault(m => m.IsVirtual && MethodReferenceComparer.SignatureEquals(m, method));
            foreach (var overridden in bases.Append(found).Where(b => b != null))
            {
                // Creates the entry on first use so the Add below always has a list to fill.
                Annotations.BaseMethods.TryAdd(method, []);
                Annotations.BaseMethods[method].Add(overridden);
                Annotations.Overrides.TryAdd(overridden, []);
                Annotations.Overrides[overridden].Add(method);
            }
        }
    }
}
