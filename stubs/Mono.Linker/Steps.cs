// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: the steps of its own that Unity's pipeline runs.
using System.Xml.Linq;
using System.Xml.XPath;
using Mono.Cecil.Rocks;

namespace Mono.Linker.Steps;

public class ResolveFromAssemblyStep(string file, ResolveFromAssemblyStep.RootVisibility visibility) : BaseStep
{
    public enum RootVisibility { Any, PublicAndFamily }

    protected override void Process()
    {
        var assembly = Context.Load(file);
        if (visibility == RootVisibility.Any && assembly.EntryPoint != null)
            Context.Mark(assembly.EntryPoint, "entry point");
        else
            foreach (var type in assembly.MainModule.Types.Where(t => visibility == RootVisibility.Any || t.IsPublic))
                Context.MarkType(type, assembly.Name.Name, TypePreserve.All, visibility == RootVisibility.Any ? null : m => m is MethodDefinition { IsPublic: true } or
                    MethodDefinition { IsFamily: true } or FieldDefinition { IsPublic: true } or FieldDefinition { IsFamily: true } or TypeDefinition { IsNestedPublic: true } or TypeDefinition { IsNestedFamily: true });
    }
}

public class LoadReferencesStep : BaseStep
{
    protected override void Process()
    {
        for (var i = 0; i < Context.GetAssemblies().Count(); i++)
            foreach (var reference in Context.GetAssemblies().ElementAt(i).MainModule.AssemblyReferences)
                Context.Resolve(reference);
    }
}

public class ResolveFromXApiStep(XPathDocument document) : BaseStep
{
    protected override void Process()
    {
        foreach (XPathNavigator cls in document.CreateNavigator().Select("/assemblies/assembly/namespaces/namespace/classes/class"))
        {
            string Name(string path) => cls.SelectSingleNode(path).Value;
            var type = Context.TryResolve(Name("../../../../@name"))?.MainModule.GetType(Name("../../@name"), Name("@name"));
            foreach (XPathNavigator node in cls.Select("*/*/@name"))
                foreach (var member in type?.Fields.Concat<IMemberDefinition>(type.Methods).Concat(type.Properties).Where(m => m.Name == node.Value.Split('(')[0].Split(' ').Last()) ?? [])
                    Context.Mark(member, type);
            if (type != null)
                Context.Mark(type, "xapi");
        }
    }
}

public class LoadI18nAssemblies(I18nAssemblies assemblies) : BaseStep
{
    protected override void Process()
    {
        var names = Enum.GetValues<I18nAssemblies>().Where(a => a is not (I18nAssemblies.None or I18nAssemblies.All) && assemblies.HasFlag(a)).Select(a => "I18N." + a);
        foreach (var name in assemblies == I18nAssemblies.None ? names : names.Prepend("I18N"))
            foreach (var type in Context.TryResolve(name)?.MainModule.Types ?? [])
                Context.MarkType(type, "i18n");
    }
}

public class PreserveCalendarsStep(I18nAssemblies assemblies) : BaseStep
{
    protected override void Process()
    {
        var calendars = new[] { (I18nAssemblies.CJK, "Japanese Korean Taiwan"), (I18nAssemblies.MidEast, "Hijri UmAlQura Hebrew"), (I18nAssemblies.Other, "ThaiBuddhist") };
        foreach (var name in calendars.Where(c => assemblies.HasFlag(c.Item1)).SelectMany(c => c.Item2.Split(' ')))
            if (Context.CoreLibrary.MainModule.GetType("System.Globalization", name + "Calendar") is { } type)
                Context.MarkType(type, "calendars");
    }
}

public class PreserveDependencyLookupStep : BaseStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        foreach (var method in type.Methods)
        foreach (var attribute in method.CustomAttributes.Where(a => a.AttributeType.Name == "PreserveDependencyAttribute"))
        {
            var args = attribute.ConstructorArguments.Select(a => (string)a.Value).ToArray();
            var target = args.Length == 1 ? type : (args.Length > 2 ? Context.TryResolve(args[2])?.MainModule : type.Module)?.GetType(args[1]);
            if (target == null)
                continue;
            if (!Annotations.PreservedDependencies.TryGetValue(method, out var members))
                Annotations.PreservedDependencies[method] = members = [];
            members.AddRange(target.Methods.Concat<IMemberDefinition>(target.Fields).Where(m => m.Name == args[0].Split('(')[0]).Append(target));
        }
    }
}

public class CleanStep : BaseStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        static MethodDefinition Kept(MethodDefinition m) => m?.DeclaringType == null ? null : m;
        foreach (var property in type.Properties.ToList())
            if ((property.GetMethod = Kept(property.GetMethod)) == (property.SetMethod = Kept(property.SetMethod)))
                type.Properties.Remove(property);
        foreach (var e in type.Events.ToList())
            if ((e.AddMethod = Kept(e.AddMethod)) == (e.RemoveMethod = Kept(e.RemoveMethod)) && (e.InvokeMethod = Kept(e.InvokeMethod)) == null)
                type.Events.Remove(e);
    }
}

public class RegenerateGuidStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Context.IsLinked(assembly))
            assembly.MainModule.Mvid = Guid.NewGuid();
    }
}

public class RemoveSecurityStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Context.IsLinked(assembly))
            Strip(assembly);
    }

    protected override void ProcessType(TypeDefinition type)
    {
        type.HasSecurity = false;
        foreach (var method in type.Methods.Append<ISecurityDeclarationProvider>(type))
            Strip(method);
    }

    static void Strip(ISecurityDeclarationProvider provider)
    {
        if (provider is MethodDefinition method)
            method.HasSecurity = false;
        if (provider.HasSecurityDeclarations)
            provider.SecurityDeclarations.Clear();
        var attributes = ((ICustomAttributeProvider)provider).CustomAttributes;
        foreach (var attribute in attributes.Where(a => a.AttributeType.Namespace is "System.Security" or "System.Security.Permissions").ToList())
            attributes.Remove(attribute);
    }
}

public class BodySubstituterStep : BaseStep
{
    protected override void Process()
    {
        foreach (var assembly in Context.SubstitutionFiles.SelectMany(f => XDocument.Load(f).Root.Elements("assembly")))
        foreach (var node in assembly.Elements("type"))
        {
            var type = Context.TryResolve((string)assembly.Attribute("fullname"))?.MainModule.GetType((string)node.Attribute("fullname"));
            foreach (var method in node.Elements("method"))
            {
                var definition = type?.Methods.FirstOrDefault(m => m.Signature() == (string)method.Attribute("signature"));
                if ((string)method.Attribute("body") == "remove")
                    definition?.ReplaceWithThrow("NotSupportedException");
                else
                    definition?.ReplaceWithReturn((string)method.Attribute("value"));
            }
            foreach (var field in node.Elements("field").Where(f => (string)f.Attribute("initialize") == "true"))
                if (type?.Fields.FirstOrDefault(f => f.Name == (string)field.Attribute("name")) is { } definition)
                    Initialize(type, definition, (string)field.Attribute("value"));
        }
    }

    static void Initialize(TypeDefinition type, FieldDefinition field, string value)
    {
        var cctor = type.GetStaticConstructor();
        if (cctor == null)
        {
            type.Methods.Add(cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, type.Module.TypeSystem.Void));
            cctor.Body.GetILProcessor().Emit(OpCodes.Ret);
        }
        var first = cctor.Body.Instructions[0];
        foreach (var instruction in CecilExtensions.LoadValue(cctor.Body, field.FieldType, value).Append(Instruction.Create(OpCodes.Stsfld, field)))
            cctor.Body.GetILProcessor().InsertBefore(first, instruction);
    }
}

public class RemoveFeaturesStep : BaseStep
{
    public bool FeatureCOM, FeatureETW;

    protected override void ProcessType(TypeDefinition type)
    {
        if (FeatureCOM && type.IsImport && !type.IsInterface)
        {
            type.IsImport = false;
            foreach (var method in type.Methods.Where(m => !m.IsAbstract))
                method.ReplaceWithThrow("PlatformNotSupportedException");
        }
        if (FeatureETW && type.DerivesFrom("System.Diagnostics.Tracing.EventSource"))
            foreach (var method in type.Methods.Where(m => !m.IsConstructor && m.HasBody))
                method.ReplaceWithReturn();
    }
}

public class RemoveUnreachableBlocksStep : BaseStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        var assembly = type.Module.Assembly;
        if (Context.Optimizations.IsEnabled(CodeOptimizations.FoldConstBranches, assembly))
            foreach (var method in type.Methods.Where(m => m.HasBody))
                FoldBranches(method.Body, Context.Optimizations.IsEnabled(CodeOptimizations.IPConstantPropagation, assembly));
    }

    public static void FoldBranches(MethodBody body, bool calls)
    {
        var targets = body.Instructions.SelectMany(i => i.Targets()).ToHashSet();
        var changed = false;
        foreach (var load in body.Instructions.ToList())
        {
            var branch = load.Next;
            if (branch == null || targets.Contains(branch) || branch.OpCode.Code is not (Code.Brtrue or Code.Brtrue_S or Code.Brfalse or Code.Brfalse_S))
                continue;
            var value = load.GetConstant() ?? (calls && load.OpCode.Code == Code.Call && load.Operand is MethodReference callee
                && callee.Resolve() is { IsStatic: true, HasParameters: false } resolved ? resolved.ReturnedConstant()?.GetConstant() : null);
            if (value == null)
                continue;
            var taken = (value != 0) == (branch.OpCode.Code is Code.Brtrue or Code.Brtrue_S);
            load.Set(taken ? OpCodes.Br : OpCodes.Nop, taken ? branch.Operand : null);
            branch.Set(OpCodes.Nop);
            changed = true;
        }
        if (!changed)
            return;
        var reachable = new HashSet<Instruction>();
        var work = new Stack<Instruction>(body.ExceptionHandlers.SelectMany(h => new[] { h.HandlerStart, h.FilterStart }).Append(body.Instructions[0]));
        while (work.TryPop(out var instruction))
        {
            if (instruction == null || !reachable.Add(instruction))
                continue;
            foreach (var target in instruction.Targets())
                work.Push(target);
            if (instruction.OpCode.FlowControl is not (FlowControl.Branch or FlowControl.Return or FlowControl.Throw))
                work.Push(instruction.Next);
        }
        var boundaries = body.ExceptionHandlers.SelectMany(h => new[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }).ToHashSet();
        foreach (var instruction in body.Instructions.Where(i => !reachable.Contains(i) && !boundaries.Contains(i)).ToList())
            body.Instructions.Remove(instruction);
    }
}

public class ClearInitLocalsStep : BaseStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        foreach (var method in type.Methods.Where(m => m.HasBody))
            method.Body.InitLocals = false;
    }
}

public class SealerStep : BaseStep
{
    HashSet<TypeDefinition> _bases;

    protected override void Process() =>
        _bases = Context.GetAssemblies().SelectMany(a => a.MainModule.GetTypes()).Select(t => t.BaseType?.Resolve()).ToHashSet();

    protected override void ProcessType(TypeDefinition type)
    {
        if (type.BaseType != null && !type.IsAbstract && !_bases.Contains(type))
            type.IsSealed = true;
    }
}
