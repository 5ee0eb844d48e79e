// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: its Cecil helpers.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker;

public static class CecilExtensions
{
    public static string Signature(this MethodDefinition method) =>
        $"{method.ReturnType.FullName} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName))})";

    public static bool DerivesFrom(this TypeDefinition type, string baseName)
    {
        for (var b = type.BaseType; b != null; b = b.Resolve()?.BaseType)
            if (b.FullName == baseName)
                return true;
        return false;
    }

    public static int? GetConstant(this Instruction instruction) => instruction.OpCode.Code switch
    {
        Code.Ldc_I4_M1 => -1,
        >= Code.Ldc_I4_0 and <= Code.Ldc_I4_8 => instruction.OpCode.Code - Code.Ldc_I4_0,
        Code.Ldc_I4_S => (sbyte)instruction.Operand,
        Code.Ldc_I4 => (int)instruction.Operand,
        _ => null
    };

    // The value loaded by a method whose body is only `ldc/ldstr/ldnull; ret`.
    public static Instruction ReturnedConstant(this MethodDefinition method)
    {
        if (method == null || !method.HasBody || method.Body.Instructions.Count != 2 || method.Body.Instructions[1].OpCode.Code != Code.Ret)
            return null;
        var load = method.Body.Instructions[0];
        return load.GetConstant() != null || load.OpCode.Code is Code.Ldstr or Code.Ldnull or Code.Ldc_I8 or Code.Ldc_R4 or Code.Ldc_R8 ? load : null;
    }

    public static void Set(this Instruction instruction, OpCode opCode, object operand = null)
    {
        instruction.OpCode = opCode;
        instruction.Operand = operand;
    }

    public static IEnumerable<Instruction> Targets(this Instruction instruction) =>
        instruction.Operand as Instruction[] ?? (instruction.Operand is Instruction target ? new[] { target } : Array.Empty<Instruction>());

    public static void ReplaceWithThrow(this MethodDefinition method, string exceptionName)
    {
        var module = method.Module;
        var type = new TypeReference("System", exceptionName, module, module.TypeSystem.CoreLibrary);
        var il = NewBody(method);
        il.Emit(OpCodes.Newobj, new MethodReference(".ctor", module.TypeSystem.Void, type) { HasThis = true });
        il.Emit(OpCodes.Throw);
    }

    public static void ReplaceWithReturn(this MethodDefinition method, string value = null)
    {
        var il = NewBody(method);
        foreach (var instruction in LoadValue(method.Body, method.ReturnType, value))
            il.Append(instruction);
        il.Emit(OpCodes.Ret);
    }

    static ILProcessor NewBody(MethodDefinition method)
    {
        method.Body = new MethodBody(method);
        method.ImplAttributes = MethodImplAttributes.IL | MethodImplAttributes.Managed;
        return method.Body.GetILProcessor();
    }

    // The instructions that load value (default when null) as the given type.
    public static IEnumerable<Instruction> LoadValue(MethodBody body, TypeReference type, string value)
    {
        long integer = value == null ? 0 : bool.TryParse(value, out var b) ? (b ? 1 : 0) : long.TryParse(value, out var l) ? l : 0;
        var load = type.MetadataType switch
        {
            MetadataType.Void => null,
            >= MetadataType.Boolean and <= MetadataType.UInt32 => Instruction.Create(OpCodes.Ldc_I4, (int)integer),
            MetadataType.Int64 or MetadataType.UInt64 => Instruction.Create(OpCodes.Ldc_I8, integer),
            MetadataType.Single => Instruction.Create(OpCodes.Ldc_R4, float.Parse(value ?? "0")),
            MetadataType.Double => Instruction.Create(OpCodes.Ldc_R8, double.Parse(value ?? "0")),
            MetadataType.String when value != null => Instruction.Create(OpCodes.Ldstr, value),
            _ when !type.IsValueType => Instruction.Create(OpCodes.Ldnull),
            _ => null
        };
        if (load != null || type.MetadataType == MetadataType.Void)
            return load == null ? Array.Empty<Instruction>() : new[] { load };
        var local = new VariableDefinition(type);
        body.Variables.Add(local);
        return new[] { Instruction.Create(OpCodes.Ldloca, local), Instruction.Create(OpCodes.Initobj, type), Instruction.Create(OpCodes.Ldloc, local) };
    }
}
