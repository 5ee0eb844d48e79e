/*
 * Applies type-level rewrites. Static constructors that do nothing are removed and their types
 * marked beforefieldinit. Instance methods of classes that have no instance constructor become
 * throwing stubs. Members referenced but missing from a linked assembly's types are added: fields
 * as plain public fields, methods as stubs that throw NotSupportedException.
 */
namespace Unity.Linker.Steps;

public class UnityCodeRewriterStep : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        var cctor = type.GetStaticConstructor();
        // A static constructor made only of ret and nop does no work, so removing it changes no
        // state. Flagging the type beforefieldinit then leaves the timing of its initialization to
        // the runtime.
        if (cctor?.HasBody != true || cctor.Body.Instructions.Any(i => i.OpCode.Code is not (Code.Ret or Code.Nop))
            || !Context.Optimizations.IsEnabled(CodeOptimizations.BeforeFieldInit, type.Module.Assembly))
            return;
        type.Methods.Remove(cctor);
        type.IsBeforeFieldInit = true;
    }
}

public class StubifyStep : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        // A non-abstract class with a base type and no instance constructor cannot be created with
        // newobj, so its instance bodies are replaced with a throw.
        if (type.BaseType != null && !type.IsValueType && !type.IsAbstract && !type.Methods.Any(m => m.IsConstructor && !m.IsStatic))
            foreach (var method in type.Methods.Where(m => !m.IsStatic && m.HasBody))
                method.ReplaceWithThrow("NotSupportedException");
    }
}

public class AddUnresolvedStubsStep : UnityStep
{
    protected override void Process()
    {
        foreach (var reference in Context.UnresolvedReferences.Where(r => r is not TypeReference))
        {
            var type = reference.DeclaringType.Resolve();
            // Matching is by name only, so an existing method or field of that name, even an
            // overload with other parameters, blocks the stub.
            if (type == null || !Context.IsLinked(type.Module.Assembly) || type.Methods.Concat<IMemberDefinition>(type.Fields).Any(m => m.Name == reference.Name))
                continue;
            var module = type.Module;
            if (reference is FieldReference field)
            {
                type.Fields.Add(new FieldDefinition(field.Name, FieldAttributes.Public, module.ImportReference(field.FieldType)));
                continue;
            }
            var method = (MethodReference)reference;
            // The stub is static when the reference has no `this`. A reference named `.ctor` gets
            // the special-name flags a constructor needs.
            var stub = new MethodDefinition(method.Name, MethodAttributes.Public | MethodAttributes.HideBySig | (method.HasThis ? 0 : MethodAttributes.Static)
                | (method.Name == ".ctor" ? MethodAttributes.SpecialName | MethodAttributes.RTSpecialName : 0), module.ImportReference(method.ReturnType));
            foreach (var parameter in method.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, module.ImportReference(parameter.ParameterType)));
            type.Methods.Add(stub);
            stub.ReplaceWithThrow("NotSupportedException");
        }
    }
}
