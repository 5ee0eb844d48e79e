using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Linker.Modification;

namespace Unity.Linker.Steps.Modification;

public class ModificationStep(ModificationPipeline pipeline) : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        foreach (var body in type.Methods.Where(m => m.HasBody).Select(m => m.Body))
        {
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

public class PlatformFixingStep() : BaseModificationStep(Feature.PlatformFixing)
{
    public override void Process(UnityLinkContext context, MethodBody body) => Replace(body, i => i.OpCode.Code == Code.Ldsfld
        && i.Operand is FieldReference { Name: "DirectorySeparatorChar", DeclaringType.FullName: "System.IO.Path" }, OpCodes.Ldc_I4, (int)(context.Platform.IsWindows ? '\\' : '/'));
}

public class ArchitectureFixingStep() : BaseModificationStep(Feature.ArchitectureFixing)
{
    public override void Process(UnityLinkContext context, MethodBody body) =>
        Replace(body, i => Callee(i) is { Name: "get_Size", DeclaringType.FullName: "System.IntPtr" or "System.UIntPtr" }, OpCodes.Ldc_I4, context.Architecture.PointerSize);
}

public class RemoveNonReturningEmptyCallsStep() : BaseModificationStep(Feature.EmptyNonReturningMethodRemoval)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions.ToList())
        {
            if (Callee(call) is not { HasBody: true, IsVirtual: false, ReturnType.MetadataType: MetadataType.Void, Body.Instructions.Count: 1 } callee)
                continue;
            var arguments = callee.Parameters.Count + (callee.HasThis ? 1 : 0);
            call.Set(arguments > 0 ? OpCodes.Pop : OpCodes.Nop);
            for (int i = 1; i < arguments; i++)
                body.GetILProcessor().InsertAfter(call, Instruction.Create(OpCodes.Pop));
        }
    }
}

public class InlineDeterminableCallsStep() : BaseModificationStep(Feature.Inlining)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions)
            if ((Callee(call) is { IsStatic: true, HasParameters: false } callee ? callee.ReturnedConstant() : null) is { } constant)
                call.Set(constant.OpCode, constant.Operand);
    }
}

public abstract class InlineAccessorStep(Feature feature, OpCode access, params Code[] accessor) : BaseModificationStep(feature)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions)
        {
            if (Callee(call) is not { IsStatic: false, HasBody: true } callee || callee.IsVirtual && !callee.IsFinal || callee.DeclaringType.HasGenericParameters
                || !callee.Body.Instructions.Select(i => i.OpCode.Code).SequenceEqual(accessor))
                continue;
            var field = (FieldReference)callee.Body.Instructions[^2].Operand;
            var definition = field.Resolve();
            var reachable = definition.IsPublic || definition.DeclaringType == body.Method.DeclaringType || definition.IsAssembly && definition.Module == body.Method.Module;
            if (!reachable && !LinkerOptions.AllowVisibilityChanges)
                continue;
            definition.IsPublic |= !reachable;
            call.Set(access, body.Method.Module.ImportReference(field));
        }
    }
}

public class InlineGettersStep() : InlineAccessorStep(Feature.InlineGetters, OpCodes.Ldfld, Code.Ldarg_0, Code.Ldfld, Code.Ret);

public class InlineSettersStep() : InlineAccessorStep(Feature.InlineSetters, OpCodes.Stfld, Code.Ldarg_0, Code.Ldarg_1, Code.Stfld, Code.Ret);

public class ConstantCompareReductionStep() : BaseModificationStep(Feature.ConstantCompareReduction)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var left in body.Instructions.ToList())
        {
            var right = left.Next;
            var compare = right?.Next;
            if (compare == null || left.GetConstant() is not int x || right.GetConstant() is not int y)
                continue;
            bool? result = compare.OpCode.Code switch { Code.Ceq => x == y, Code.Cgt => x > y, Code.Clt => x < y, _ => null };
            if (result == null)
                continue;
            left.Set(OpCodes.Ldc_I4, result.Value ? 1 : 0);
            right.Set(OpCodes.Nop);
            compare.Set(OpCodes.Nop);
        }
    }
}

public class UnreachableBranchRemovalStep() : BaseModificationStep(Feature.UnreachableBranchRemoval)
{
    public override void Process(UnityLinkContext context, MethodBody body) => RemoveUnreachableBlocksStep.FoldBranches(body, false);
}

public class CleanupStrandedUnusedStoresStep() : BaseModificationStep(Feature.CleanupStrandedUnusedStores)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        var read = body.Instructions.Where(i => i.OpCode.Code is Code.Ldloc or Code.Ldloca).Select(i => i.Operand).ToHashSet();
        Replace(body, i => i.OpCode.Code == Code.Stloc && !read.Contains(i.Operand), OpCodes.Pop);
    }
}

public class CleanupEmptyBranchesStep() : BaseModificationStep(Feature.CleanupEmptyBranches)
{
    public override void Process(UnityLinkContext context, MethodBody body) => Replace(body, i => i.OpCode.Code == Code.Br && i.Operand == i.Next, OpCodes.Nop);
}

public class CleanupUnusedLocalsStep() : BaseModificationStep(Feature.CleanupUnusedLocals)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var variable in body.Variables.Except(body.Instructions.Select(i => i.Operand).OfType<VariableDefinition>()).ToList())
            body.Variables.Remove(variable);
    }
}

public class EmptyScopeRemovalStep() : BaseModificationStep(Feature.EmptyScopeRemoval)
{
    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var handler in body.ExceptionHandlers.Where(h => h.HandlerType == ExceptionHandlerType.Finally).ToList())
        {
            var block = new List<Instruction>();
            for (var i = handler.HandlerStart; i != handler.HandlerEnd; i = i.Next)
                block.Add(i);
            if (block.Any(i => i.OpCode.Code is not (Code.Nop or Code.Endfinally)))
                continue;
            body.ExceptionHandlers.Remove(handler);
            block.ForEach(i => i.Set(OpCodes.Nop));
        }
    }
}
