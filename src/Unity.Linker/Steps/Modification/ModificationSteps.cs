using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Linker.Modification;

namespace Unity.Linker.Steps.Modification;

public class ModificationStep : UnityStep
{
    readonly ModificationPipeline _pipeline;

    public ModificationStep(ModificationPipeline pipeline) => _pipeline = pipeline;

    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        foreach (var method in assembly.MainModule.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody))
        {
            var body = method.Body;
            var instructions = body.Instructions.Select(i => (i, i.OpCode, i.Operand)).ToList();
            var variables = body.Variables.ToList();
            var handlers = body.ExceptionHandlers.ToList();
            try
            {
                _pipeline.Process(Context, body);
            }
            catch (Exception e) when (LinkerOptions.SkipModificationExceptions)
            {
                body.Instructions.Clear();
                foreach (var (instruction, opCode, operand) in instructions)
                {
                    instruction.OpCode = opCode;
                    instruction.Operand = operand;
                    body.Instructions.Add(instruction);
                }
                body.Variables.Clear();
                variables.ForEach(body.Variables.Add);
                body.ExceptionHandlers.Clear();
                handlers.ForEach(body.ExceptionHandlers.Add);
                Context.LogMessage(MessageImportance.High, "Left {0} unmodified: {1}", method.FullName, e.Message);
            }
        }
    }
}

public class PlatformFixingStep : BaseModificationStep
{
    public override Feature Feature => Feature.PlatformFixing;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var load in body.Instructions.Where(i => i.OpCode.Code == Code.Ldsfld && i.Operand is FieldReference { Name: "DirectorySeparatorChar", DeclaringType.FullName: "System.IO.Path" }))
        {
            load.OpCode = OpCodes.Ldc_I4;
            load.Operand = (int)(context.Platform.IsWindows ? '\\' : '/');
        }
    }
}

public class ArchitectureFixingStep : BaseModificationStep
{
    public override Feature Feature => Feature.ArchitectureFixing;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions.Where(i => Callee(i) is { Name: "get_Size", DeclaringType.FullName: "System.IntPtr" or "System.UIntPtr" }))
        {
            call.OpCode = OpCodes.Ldc_I4;
            call.Operand = context.Architecture.PointerSize;
        }
    }
}

public class RemoveNonReturningEmptyCallsStep : BaseModificationStep
{
    public override Feature Feature => Feature.EmptyNonReturningMethodRemoval;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions.ToList())
        {
            if (Callee(call) is not { HasBody: true } callee || callee.IsVirtual || callee.ReturnType.MetadataType != MetadataType.Void
                || callee.Body.Instructions.Count != 1)
                continue;
            var arguments = callee.Parameters.Count + (callee.HasThis ? 1 : 0);
            call.OpCode = arguments > 0 ? OpCodes.Pop : OpCodes.Nop;
            call.Operand = null;
            for (int i = 1; i < arguments; i++)
                body.GetILProcessor().InsertAfter(call, Instruction.Create(OpCodes.Pop));
        }
    }
}

public class InlineDeterminableCallsStep : BaseModificationStep
{
    public override Feature Feature => Feature.Inlining;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions)
        {
            if (Callee(call) is not { IsStatic: true, HasParameters: false } callee || callee.ReturnedConstant() is not { } constant)
                continue;
            call.OpCode = constant.OpCode;
            call.Operand = constant.Operand;
        }
    }
}

// A call to an accessor whose body is only the field access becomes that field access.
public abstract class InlineAccessorStep : BaseModificationStep
{
    readonly OpCode _access;
    readonly Code[] _accessor;

    protected InlineAccessorStep(OpCode access, params Code[] accessor)
    {
        _access = access;
        _accessor = accessor;
    }

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var call in body.Instructions)
        {
            if (Callee(call) is not { IsStatic: false, HasBody: true } callee || callee.IsVirtual && !callee.IsFinal || callee.DeclaringType.HasGenericParameters
                || !callee.Body.Instructions.Select(i => i.OpCode.Code).SequenceEqual(_accessor))
                continue;
            var field = (FieldReference)callee.Body.Instructions[^2].Operand;
            if (!Reachable(field.Resolve(), body.Method))
                continue;
            call.OpCode = _access;
            call.Operand = body.Method.Module.ImportReference(field);
        }
    }

    static bool Reachable(FieldDefinition field, MethodDefinition caller)
    {
        if (field.IsPublic || field.DeclaringType == caller.DeclaringType || (field.IsAssembly || field.IsFamilyOrAssembly) && field.Module == caller.Module)
            return true;
        if (LinkerOptions.AllowVisibilityChanges)
            field.IsPublic = true;
        return LinkerOptions.AllowVisibilityChanges;
    }
}

public class InlineGettersStep : InlineAccessorStep
{
    public InlineGettersStep() : base(OpCodes.Ldfld, Code.Ldarg_0, Code.Ldfld, Code.Ret) { }
    public override Feature Feature => Feature.InlineGetters;
}

public class InlineSettersStep : InlineAccessorStep
{
    public InlineSettersStep() : base(OpCodes.Stfld, Code.Ldarg_0, Code.Ldarg_1, Code.Stfld, Code.Ret) { }
    public override Feature Feature => Feature.InlineSetters;
}

public class ConstantCompareReductionStep : BaseModificationStep
{
    public override Feature Feature => Feature.ConstantCompareReduction;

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
            left.OpCode = OpCodes.Ldc_I4;
            left.Operand = result.Value ? 1 : 0;
            right.OpCode = compare.OpCode = OpCodes.Nop;
            right.Operand = compare.Operand = null;
        }
    }
}

public class UnreachableBranchRemovalStep : BaseModificationStep
{
    public override Feature Feature => Feature.UnreachableBranchRemoval;

    public override void Process(UnityLinkContext context, MethodBody body) => RemoveUnreachableBlocksStep.FoldBranches(body, false);
}

public class CleanupStrandedUnusedStoresStep : BaseModificationStep
{
    public override Feature Feature => Feature.CleanupStrandedUnusedStores;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        var read = body.Instructions.Where(i => i.OpCode.Code is Code.Ldloc or Code.Ldloca).Select(i => i.Operand).ToHashSet();
        foreach (var store in body.Instructions.Where(i => i.OpCode.Code == Code.Stloc && !read.Contains(i.Operand)))
        {
            store.OpCode = OpCodes.Pop;
            store.Operand = null;
        }
    }
}

public class CleanupEmptyBranchesStep : BaseModificationStep
{
    public override Feature Feature => Feature.CleanupEmptyBranches;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var branch in body.Instructions.Where(i => i.OpCode.Code == Code.Br && i.Operand == i.Next))
        {
            branch.OpCode = OpCodes.Nop;
            branch.Operand = null;
        }
    }
}

public class CleanupUnusedLocalsStep : BaseModificationStep
{
    public override Feature Feature => Feature.CleanupUnusedLocals;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        var used = body.Instructions.Select(i => i.Operand).OfType<VariableDefinition>().ToHashSet();
        foreach (var variable in body.Variables.Where(v => !used.Contains(v)).ToList())
            body.Variables.Remove(variable);
    }
}

// A finally block that does nothing goes; the leave instructions of its try block stay valid outside it.
public class EmptyScopeRemovalStep : BaseModificationStep
{
    public override Feature Feature => Feature.EmptyScopeRemoval;

    public override void Process(UnityLinkContext context, MethodBody body)
    {
        foreach (var handler in body.ExceptionHandlers.Where(h => h.HandlerType == ExceptionHandlerType.Finally).ToList())
        {
            var block = new List<Instruction>();
            for (var i = handler.HandlerStart; i != handler.HandlerEnd; i = i.Next)
                block.Add(i);
            if (!block.All(i => i.OpCode.Code is Code.Nop or Code.Endfinally))
                continue;
            body.ExceptionHandlers.Remove(handler);
            block.ForEach(i => i.OpCode = OpCodes.Nop);
        }
    }
}
