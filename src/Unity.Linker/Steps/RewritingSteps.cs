using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace Unity.Linker.Steps;

public class UnityCodeRewriterStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly) || !Context.Optimizations.IsEnabled(CodeOptimizations.BeforeFieldInit, assembly))
            return;
        foreach (var type in assembly.MainModule.GetTypes())
        {
            var cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic && m.HasBody);
            if (cctor == null || !cctor.Body.Instructions.All(i => i.OpCode.Code is Code.Ret or Code.Nop))
                continue;
            type.Methods.Remove(cctor);
            type.IsBeforeFieldInit = true;
        }
    }
}

// A class none of whose instance constructors is kept is never created: its instance methods throw.
public class StubifyStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        foreach (var type in assembly.MainModule.GetTypes().Where(t => t.BaseType != null && !t.IsValueType && !t.IsAbstract && !t.Methods.Any(m => m.IsConstructor && !m.IsStatic)))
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
            if (type == null || !Context.IsLinked(type.Module.Assembly) || type.Methods.Concat<IMemberDefinition>(type.Fields).Any(m => m.Name == reference.Name))
                continue;
            var module = type.Module;
            if (reference is FieldReference field)
            {
                type.Fields.Add(new FieldDefinition(field.Name, FieldAttributes.Public, module.ImportReference(field.FieldType)));
                continue;
            }
            var method = (MethodReference)reference;
            var attributes = MethodAttributes.Public | MethodAttributes.HideBySig | (method.HasThis ? 0 : MethodAttributes.Static)
                | (method.Name == ".ctor" ? MethodAttributes.SpecialName | MethodAttributes.RTSpecialName : 0);
            var stub = new MethodDefinition(method.Name, attributes, module.ImportReference(method.ReturnType));
            foreach (var parameter in method.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, module.ImportReference(parameter.ParameterType)));
            type.Methods.Add(stub);
            stub.ReplaceWithThrow("NotSupportedException");
            Context.LogMessage(MessageImportance.High, "Added a stub for the unresolved {0}", method.FullName);
        }
    }
}
