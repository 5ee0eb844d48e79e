using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Linker;

namespace Unity.Linker.Modification;

public abstract class BaseModificationStep(Feature feature)
{
    public Feature Feature => feature;

    public abstract void Process(UnityLinkContext context, MethodBody body);

    protected static MethodDefinition Callee(Instruction instruction) =>
        instruction.OpCode.Code is Code.Call or Code.Callvirt ? ((MethodReference)instruction.Operand).Resolve() : null;

    protected static void Replace(MethodBody body, Func<Instruction, bool> match, OpCode opCode, object operand = null)
    {
        foreach (var instruction in body.Instructions.Where(match))
            instruction.Set(opCode, operand);
    }
}

public class ModificationPipeline
{
    readonly List<BaseModificationStep> _steps = new();

    public void AppendStep(BaseModificationStep step) => _steps.Add(step);

    public void Process(UnityLinkContext context, MethodBody body)
    {
        body.SimplifyMacros();
        foreach (var step in _steps.Where(s => context.Features.IsEnabled(s.Feature, body.Method.Module.Assembly)))
            step.Process(context, body);
        body.OptimizeMacros();
    }
}
