// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: its Cecil helpers.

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

    public static Instruction ReturnedConstant(this MethodDefinition method) => method?.Body?.Instructions is [var load, { OpCode.Code: Code.Ret }]
        && (load.GetConstant() != null || load.OpCode.Code is Code.Ldstr or Code.Ldnull or Code.Ldc_I8 or Code.Ldc_R4 or Code.Ldc_R8) ? load : null;

    public static void Set(this Instruction instruction, OpCode opCode, object operand = null)
    {
        instruction.OpCode = opCode;
        instruction.Operand = operand;
    }

    public static IEnumerable<Instruction> Targets(this Instruction instruction) =>
        instruction.Operand as Instruction[] ?? (instruction.Operand is Instruction target ? [target] : []);

    public static void ReplaceWithThrow(this MethodDefinition method, string exceptionName) => Replace(method, body => [Instruction.Create(OpCodes.Newobj, new MethodReference(
        ".ctor", method.Module.TypeSystem.Void, new TypeReference("System", exceptionName, method.Module, method.Module.TypeSystem.CoreLibrary)) { HasThis = true }), Instruction.Create(OpCodes.Throw)]);

    public static void ReplaceWithReturn(this MethodDefinition method, string value = null) =>
        Replace(method, body => LoadValue(body, method.ReturnType, value).Append(Instruction.Create(OpCodes.Ret)));

    static void Replace(MethodDefinition method, Func<MethodBody, IEnumerable<Instruction>> code)
    {
        method.Body = new MethodBody(method);
        method.ImplAttributes = MethodImplAttributes.IL | MethodImplAttributes.Managed;
        foreach (var instruction in code(method.Body).ToList())
            method.Body.Instructions.Add(instruction);
    }

    public static IEnumerable<Instruction> LoadValue(MethodBody body, TypeReference type, string value)
    {
        if (type.MetadataType == MetadataType.Void)
            return [];
        var number = value == null ? 0 : bool.TryParse(value, out var b) ? (b ? 1 : 0) : long.Parse(value);
        var load = type.MetadataType switch
        {
            >= MetadataType.Boolean and <= MetadataType.UInt32 => Instruction.Create(OpCodes.Ldc_I4, (int)number),
            MetadataType.Int64 or MetadataType.UInt64 => Instruction.Create(OpCodes.Ldc_I8, number),
            MetadataType.String when value != null => Instruction.Create(OpCodes.Ldstr, value),
            _ => type.IsValueType ? null : Instruction.Create(OpCodes.Ldnull)
        };
        if (load != null)
            return [load];
        var local = new VariableDefinition(type);
        body.Variables.Add(local);
        return [Instruction.Create(OpCodes.Ldloca, local), Instruction.Create(OpCodes.Initobj, type), Instruction.Create(OpCodes.Ldloc, local)];
    }
}
