/*
 * IL-rewriting steps that edit method bodies in place. ModificationStep runs a modification
 * pipeline over each body. If that throws while SkipModificationExceptions is set, it restores the
 * body from a snapshot taken beforehand. The other classes each pair a Feature with a body rewrite
 * passed to BaseModificationStep. Most rewrites change an instruction through Set rather than
 * deleting it, so the Instruction objects stay in the list and anything that refers to them still
 * finds them.
 */
using Mono.Linker.Steps;
using Unity.Linker.Modification;

namespace Unity.Linker.Steps.Modification;

public class ModificationStep(ModificationPipeline pipeline) : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        foreach (var body in type.Methods.Where(m => m.HasBody).Select(m => m.Body))
        {
            // Opcode and operand are saved next to each Instruction object because the pipeline
            // mutates instructions in place. A restore puts back the same objects, so branch
            // operands and handler boundaries that reference them match again.
            var instructions = body.Instructions.Select(i => (i, i.OpCode, i.Operand)).ToList();
            var variables = body.Variables.ToList();
            var handlers = body.ExceptionHandlers.ToList();
            try
            {
                pipeline.Process(Context, body);
            }
            catch (Exception e) when (LinkerOptions.SkipModificationExceptions)
            {
                body.Instructions.Clear();
                body.Variables.Clear();
                body.ExceptionHandlers.Clear();
                foreach (var (instruction, opCode, operand) in instructions)
                {
                    instruction.Set(opCode, operand);
                    body.Instructions.Add(instruction);
                }
                variables.ForEach(body.Variables.Add);
                handlers.ForEach(body.ExceptionHandlers.Add);
                Context.LogMessage(MessageImportance.High, "Left {0} unmodified: {1}", body.Method.FullName, e.Message);
            }
        }
    }
}

/// <summary>
/// Loads of Path.DirectorySeparatorChar become a constant holding the target platform's separator
/// character code.
/// </summary>
public class PlatformFixingStep() : BaseModificationStep(Feature.PlatformFixing, (context, body) => Replace(body, i => i.OpCode.Code == Code.Ldsfld
    && i.Operand is FieldReference { Name: "DirectorySeparatorChar", DeclaringType.FullName: "System.IO.Path" }, OpCodes.Ldc_I4, (int)(context.Platform.IsWindows ? '\\' : '/')));

/// <summary>
/// Calls to the IntPtr or UIntPtr Size getter become a constant equal to the target architecture's
/// pointer size.
/// </summary>
public class ArchitectureFixingStep() : BaseModificationStep(Feature.ArchitectureFixing, (context, body) =>
    Replace(body, i => Callee(i) is { Name: "get_Size", DeclaringType.FullName: "System.IntPtr" or "System.UIntPtr" }, OpCodes.Ldc_I4, context.Architecture.PointerSize));

public class RemoveNonReturningEmptyCallsStep() : BaseModificationStep(Feature.EmptyNonReturningMethodRemoval, (context, body) =>
{
    foreach (var call in body.Instructions.ToList())
    {
        // The callee must be non-virtual, return void and have a single-instruction body. A
        // virtual call could reach a different body at run time.
        if (Callee(call) is not { HasBody: true, IsVirtual: false, ReturnType.MetadataType: MetadataType.Void, Body.Instructions.Count: 1 } callee)
            continue;
        // Stack values the call consumed, counting this. For example, an instance method with two
        // parameters gives 3: the call becomes one pop and two more pops are inserted after it.
        var arguments = callee.Parameters.Count + (callee.HasThis ? 1 : 0);
        call.Set(arguments > 0 ? OpCodes.Pop : OpCodes.Nop);
        // The loop walks a ToList copy, so these insertions do not disturb its enumeration.
        for (int i = 1; i < arguments; i++)
            body.GetILProcessor().InsertAfter(call, Instruction.Create(OpCodes.Pop));
    }
});

public class InlineDeterminableCallsStep() : BaseModificationStep(Feature.Inlining, (context, body) =>
{
    /// <summary>
    /// Only static parameterless callees are tried, and ReturnedConstant decides whether one yields
    /// a constant. The call is then overwritten with that constant's load.
    /// </summary>
    foreach (var call in body.Instructions)
        if ((Callee(call) is { IsStatic: true, HasParameters: false } callee ? callee.ReturnedConstant() : null) is { } constant)
            call.Set(constant.OpCode, constant.Operand);
});

/// <summary>
/// InlineAccessors receives the opcode to rewrite call sites to and the exact instruction sequence
/// a callee body must have: ldarg.0, ldfld, ret for a getter.
/// </summary>
public class InlineGettersStep() : BaseModificationStep(Feature.InlineGetters, (context, body) => InlineAccessors(body, OpCodes.Ldfld, Code.Ldarg_0, Code.Ldfld, Code.Ret));

public class InlineSettersStep() : BaseModificationStep(Feature.InlineSetters, (context, body) => InlineAccessors(body, OpCodes.Stfld, Code.Ldarg_0, Code.Ldarg_1, Code.Stfld, Code.Ret));

public class ConstantCompareReductionStep() : BaseModificationStep(Feature.ConstantCompareReduction, (context, body) =>
{
    foreach (var left in body.Instructions.ToList())
    {
        // Matches two adjacent int constants followed by a comparison. For example, ldc.i4 3,
        // ldc.i4 5, clt becomes ldc.i4 1, nop, nop.
        var right = left.Next;
        var compare = right?.Next;
        if (compare == null || left.GetConstant() is not int x || right.GetConstant() is not int y)
            continue;
        // Only ceq, cgt and clt are folded. Other opcodes, including the unsigned forms, give null
        // and are skipped.
        bool? result = compare.OpCode.Code switch { Code.Ceq => x == y, Code.Cgt => x > y, Code.Clt => x < y, _ => null };
        if (result == null)
            continue;
        // The result replaces the first constant and the other two become nop, so the net stack
        // effect is still one pushed value.
        left.Set(OpCodes.Ldc_I4, result.Value ? 1 : 0);
        right.Set(OpCodes.Nop);
        compare.Set(OpCodes.Nop);
    }
});

public class UnreachableBranchRemovalStep() : BaseModificationStep(Feature.UnreachableBranchRemoval, (context, body) => RemoveUnreachableBlocksStep.FoldBranches(body, false));

public class CleanupStrandedUnusedStoresStep() : BaseModificationStep(Feature.CleanupStrandedUnusedStores, (context, body) =>
{
    /// <summary>
    /// Locals whose value is loaded or whose address is taken anywhere in the body. A store to any
    /// other local is replaced by pop, which discards the value in the same way.
    /// </summary>
    var read = body.Instructions.Where(i => i.OpCode.Code is Code.Ldloc or Code.Ldloca).Select(i => i.Operand).ToHashSet();
    Replace(body, i => i.OpCode.Code == Code.Stloc && !read.Contains(i.Operand), OpCodes.Pop);
});

public class CleanupEmptyBranchesStep() : BaseModificationStep(Feature.CleanupEmptyBranches, (context, body) =>
    Replace(body, i => i.OpCode.Code == Code.Br && i.Operand == i.Next, OpCodes.Nop));

public class CleanupUnusedLocalsStep() : BaseModificationStep(Feature.CleanupUnusedLocals, (context, body) =>
    body.Variables.Except(body.Instructions.Select(i => i.Operand).OfType<VariableDefinition>()).ToList().ForEach(v => body.Variables.Remove(v)));

public class EmptyScopeRemovalStep() : BaseModificationStep(Feature.EmptyScopeRemoval, (context, body) =>
{
    /// <summary>
    /// Only finally handlers are considered, and the list is copied so handlers can be removed
    /// during the loop.
    /// </summary>
    foreach (var handler in body.ExceptionHandlers.Where(h => h.HandlerType == ExceptionHandlerType.Finally).ToList())
    {
        List<Instruction> block = [];
        // Collects the handler's instructions from HandlerStart up to, but not including,
        // HandlerEnd.
        for (var i = handler.HandlerStart; i != handler.HandlerEnd; i = i.Next)
            block.Add(i);
        if (block.Any(i => i.OpCode.Code is not (Code.Nop or Code.Endfinally)))
            continue;
        // A finally block of only nop and endfinally has no effect, so its handler entry is
        // removed and the block is turned into nops.
        body.ExceptionHandlers.Remove(handler);
        block.ForEach(i => i.Set(OpCodes.Nop));
    }
});
