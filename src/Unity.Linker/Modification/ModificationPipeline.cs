/*
 * Rewrites IL one method body at a time. Steps are appended in order. For each body the pipeline
 * first expands short-form opcodes, then runs only the steps whose feature is enabled for the
 * body's assembly, then shortens opcodes again. Because opcodes are shortened only after every
 * step has run, steps can replace instructions in place without worrying about branch ranges. The
 * step helpers overwrite matching instructions and replace calls to trivial field accessors with
 * direct field access.
 */
namespace Unity.Linker.Modification;

public abstract class BaseModificationStep(Feature feature, Action<UnityLinkContext, MethodBody> process)
{
    public Feature Feature => feature;

    public void Process(UnityLinkContext context, MethodBody body) => process(context, body);

    protected static MethodDefinition Callee(Instruction instruction) =>
        instruction.OpCode.Code is Code.Call or Code.Callvirt ? ((MethodReference)instruction.Operand).Resolve() : null;

    /// <summary>
    /// A call is inlined only when the callee is a non-overridable instance method on a non-generic
    /// type and its opcode sequence equals `accessor` exactly. The field is read from the
    /// second-to-last instruction, so patterns must put the field opcode just before ret. The
    /// caller already has the instance, and any value, on the stack for the call, and `access`
    /// consumes the same operands.
    /// </summary>
    protected static void InlineAccessors(MethodBody body, OpCode access, params Code[] accessor)
    {
        foreach (var call in body.Instructions)
        {
            if (Callee(call) is not { IsStatic: false, HasBody: true } callee || callee.IsVirtual && !callee.IsFinal || callee.DeclaringType.HasGenericParameters
                || !callee.Body.Instructions.Select(i => i.OpCode.Code).SequenceEqual(accessor))
                continue;
            var field = (FieldReference)callee.Body.Instructions[^2].Operand;
            var definition = field.Resolve();
            // The field counts as reachable when it is public, belongs to the caller's own type,
            // or is internal in the caller's module. Otherwise the call is rewritten only if
            // visibility changes are allowed, and then the field is made public.
            var reachable = definition.IsPublic || definition.DeclaringType == body.Method.DeclaringType || definition.IsAssembly && definition.Module == body.Method.Module;
            if (!reachable && !LinkerOptions.AllowVisibilityChanges)
                continue;
            definition.IsPublic |= !reachable;
            call.Set(access, body.Method.Module.ImportReference(field));
        }
    }

    protected static void Replace(MethodBody body, Func<Instruction, bool> match, OpCode opCode, object operand = null)
    {
        foreach (var instruction in body.Instructions.Where(match))
            instruction.Set(opCode, operand);
    }
}

public class ModificationPipeline
{
    readonly List<BaseModificationStep> _steps = [];

    public void AppendStep(BaseModificationStep step) => _steps.Add(step);

    public void Process(UnityLinkContext context, MethodBody body)
    {
        body.SimplifyMacros();
        foreach (var step in _steps.Where(s => context.Features.IsEnabled(s.Feature, body.Method.Module.Assembly)))
            step.Process(context, body);
        body.OptimizeMacros();
    }
}
