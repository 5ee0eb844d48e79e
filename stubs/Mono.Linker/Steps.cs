// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: the steps of its own that Unity's pipeline runs.
using System.Xml.Linq;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps;

public class ResolveFromAssemblyStep : BaseStep
{
    public enum RootVisibility { Any, PublicAndFamily }

    readonly string _file;
    readonly RootVisibility _visibility;

    public ResolveFromAssemblyStep(string file, RootVisibility visibility)
    {
        _file = file;
        _visibility = visibility;
    }

    protected override void Process()
    {
        var assembly = Context.Load(_file);
        if (_visibility == RootVisibility.Any && assembly.EntryPoint != null)
        {
            Context.Mark(assembly.EntryPoint, "entry point");
            return;
        }
        foreach (var type in assembly.MainModule.Types.Where(t => _visibility == RootVisibility.Any || t.IsPublic))
            Context.MarkType(type, assembly.Name.Name, TypePreserve.All, _visibility == RootVisibility.Any ? null : IsVisible);
    }

    static bool IsVisible(IMemberDefinition member) => member switch
    {
        MethodDefinition m => m.IsPublic || m.IsFamily || m.IsFamilyOrAssembly,
        FieldDefinition f => f.IsPublic || f.IsFamily || f.IsFamilyOrAssembly,
        TypeDefinition t => t.IsNestedPublic || t.IsNestedFamily || t.IsNestedFamilyOrAssembly,
        _ => false
    };
}

public class LoadReferencesStep : BaseStep
{
    protected override void Process()
    {
        var seen = new HashSet<AssemblyDefinition>();
        var queue = new Queue<AssemblyDefinition>(Context.GetAssemblies());
        while (queue.TryDequeue(out var assembly))
        {
            if (!seen.Add(assembly))
                continue;
            foreach (var reference in assembly.Modules.SelectMany(m => m.AssemblyReferences))
                if (Context.Resolve(reference) is { } resolved)
                    queue.Enqueue(resolved);
        }
    }
}

public class ResolveFromXApiStep : BaseStep
{
    readonly XPathDocument _document;

    public ResolveFromXApiStep(XPathDocument document) => _document = document;

    protected override void Process()
    {
        foreach (XPathNavigator assemblyNode in _document.CreateNavigator().Select("/assemblies/assembly"))
        {
            var assembly = Context.TryResolve(assemblyNode.GetAttribute("name", ""));
            if (assembly == null)
                continue;
            foreach (XPathNavigator ns in assemblyNode.Select("namespaces/namespace"))
            foreach (XPathNavigator cls in ns.Select("classes/class"))
            {
                var type = assembly.MainModule.GetType(ns.GetAttribute("name", ""), cls.GetAttribute("name", ""));
                if (type == null)
                    continue;
                Context.Mark(type, "xapi");
                foreach (XPathNavigator node in cls.Select("fields/field|methods/method|constructors/constructor|properties/property"))
                {
                    var name = node.GetAttribute("name", "").Split('(')[0].Split(' ').Last();
                    foreach (var member in type.Fields.Concat<IMemberDefinition>(type.Methods).Concat(type.Properties).Where(m => m.Name == name))
                        Context.Mark(member, type);
                }
            }
        }
    }
}

public class LoadI18nAssemblies : BaseStep
{
    readonly I18nAssemblies _assemblies;

    public LoadI18nAssemblies(I18nAssemblies assemblies) => _assemblies = assemblies;

    protected override void Process()
    {
        if (_assemblies == I18nAssemblies.None)
            return;
        var names = Enum.GetValues<I18nAssemblies>().Where(a => a is not (I18nAssemblies.None or I18nAssemblies.All) && _assemblies.HasFlag(a)).Select(a => "I18N." + a);
        foreach (var name in names.Prepend("I18N"))
            foreach (var type in Context.TryResolve(name)?.MainModule.Types ?? Enumerable.Empty<TypeDefinition>())
                Context.MarkType(type, "i18n");
    }
}

public class PreserveCalendarsStep : BaseStep
{
    readonly I18nAssemblies _assemblies;

    public PreserveCalendarsStep(I18nAssemblies assemblies) => _assemblies = assemblies;

    protected override void Process()
    {
        var core = Context.CoreLibrary.MainModule;
        void Keep(I18nAssemblies set, params string[] calendars)
        {
            if (_assemblies.HasFlag(set))
                foreach (var type in calendars.Select(c => core.GetType("System.Globalization", c + "Calendar")).Where(t => t != null))
                    Context.MarkType(type, "calendars");
        }
        Keep(I18nAssemblies.CJK, "Japanese", "Korean", "Taiwan");
        Keep(I18nAssemblies.MidEast, "Hijri", "UmAlQura", "Hebrew");
        Keep(I18nAssemblies.Other, "ThaiBuddhist");
    }
}

public class PreserveDependencyLookupStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        foreach (var method in assembly.MainModule.GetTypes().SelectMany(t => t.Methods))
        foreach (var attribute in method.CustomAttributes.Where(a => a.AttributeType.Name == "PreserveDependencyAttribute"))
        {
            var args = attribute.ConstructorArguments.Select(a => (string)a.Value).ToArray();
            var type = args.Length == 1 ? method.DeclaringType : (args.Length > 2 ? Context.TryResolve(args[2])?.MainModule : method.Module)?.GetType(args[1]);
            if (type == null)
                continue;
            var name = args[0].Split('(')[0];
            if (!Context.Annotations.PreservedDependencies.TryGetValue(method, out var members))
                Context.Annotations.PreservedDependencies[method] = members = new List<IMemberDefinition>();
            members.Add(type);
            members.AddRange(type.Methods.Concat<IMemberDefinition>(type.Fields).Where(m => m.Name == name));
        }
    }
}

public class CleanStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        static MethodDefinition Kept(MethodDefinition m) => m?.DeclaringType == null ? null : m;
        foreach (var type in assembly.MainModule.GetTypes())
        {
            foreach (var property in type.Properties.ToList())
            {
                property.GetMethod = Kept(property.GetMethod);
                property.SetMethod = Kept(property.SetMethod);
                if (property.GetMethod == null && property.SetMethod == null)
                    type.Properties.Remove(property);
            }
            foreach (var e in type.Events.ToList())
            {
                e.AddMethod = Kept(e.AddMethod);
                e.RemoveMethod = Kept(e.RemoveMethod);
                e.InvokeMethod = Kept(e.InvokeMethod);
                if (e.AddMethod == null && e.RemoveMethod == null && e.InvokeMethod == null)
                    type.Events.Remove(e);
            }
        }
    }
}

public class RegenerateGuidStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Context.IsLinked(assembly))
            foreach (var module in assembly.Modules)
                module.Mvid = Guid.NewGuid();
    }
}

public class RemoveSecurityStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        var types = assembly.MainModule.GetTypes().ToList();
        foreach (var provider in types.Concat<ICustomAttributeProvider>(types.SelectMany(t => t.Methods)).Append(assembly))
        {
            if (provider is ISecurityDeclarationProvider { HasSecurityDeclarations: true } secure)
                secure.SecurityDeclarations.Clear();
            if (provider is TypeDefinition type)
                type.HasSecurity = false;
            if (provider is MethodDefinition method)
                method.HasSecurity = false;
            foreach (var attribute in provider.CustomAttributes.Where(a => a.AttributeType.Namespace is "System.Security" or "System.Security.Permissions").ToList())
                provider.CustomAttributes.Remove(attribute);
        }
    }
}

public class BodySubstituterStep : BaseStep
{
    protected override void Process()
    {
        foreach (var file in Context.SubstitutionFiles)
        foreach (var assemblyNode in XDocument.Load(file).Root.Elements("assembly"))
        {
            var module = Context.TryResolve((string)assemblyNode.Attribute("fullname"))?.MainModule;
            foreach (var typeNode in assemblyNode.Elements("type"))
            {
                var type = module?.GetType((string)typeNode.Attribute("fullname"));
                if (type == null)
                    continue;
                foreach (var node in typeNode.Elements("method"))
                {
                    var method = type.Methods.FirstOrDefault(m => m.Signature() == (string)node.Attribute("signature"));
                    if ((string)node.Attribute("body") == "remove")
                        method?.ReplaceWithThrow("NotSupportedException");
                    else
                        method?.ReplaceWithReturn((string)node.Attribute("value"));
                }
                foreach (var node in typeNode.Elements("field").Where(f => (string)f.Attribute("initialize") == "true"))
                {
                    var field = type.Fields.FirstOrDefault(f => f.Name == (string)node.Attribute("name"));
                    if (field != null)
                        InitializeInStaticConstructor(type, field, (string)node.Attribute("value"));
                }
            }
        }
    }

    static void InitializeInStaticConstructor(TypeDefinition type, FieldDefinition field, string value)
    {
        var cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
        if (cctor == null)
        {
            cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, type.Module.TypeSystem.Void);
            cctor.Body.GetILProcessor().Emit(OpCodes.Ret);
            type.Methods.Add(cctor);
        }
        var il = cctor.Body.GetILProcessor();
        var first = cctor.Body.Instructions[0];
        foreach (var instruction in CecilExtensions.LoadValue(cctor.Body, field.FieldType, value).Append(Instruction.Create(OpCodes.Stsfld, field)))
            il.InsertBefore(first, instruction);
    }
}

public class RemoveFeaturesStep : BaseStep
{
    public bool FeatureCOM { get; set; }
    public bool FeatureETW { get; set; }

    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        foreach (var type in assembly.MainModule.GetTypes())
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
}

public class RemoveUnreachableBlocksStep : BaseStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly) || !Context.Optimizations.IsEnabled(CodeOptimizations.FoldConstBranches, assembly))
            return;
        var calls = Context.Optimizations.IsEnabled(CodeOptimizations.IPConstantPropagation, assembly);
        foreach (var method in assembly.MainModule.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody))
            FoldBranches(method.Body, calls);
    }

    // `ldc.i4; brtrue/brfalse` (and, with calls, `call M; brtrue/brfalse` where M only returns a constant) become a plain branch or nothing.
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
            var taken = value != 0 == branch.OpCode.Code is Code.Brtrue or Code.Brtrue_S;
            load.OpCode = taken ? OpCodes.Br : OpCodes.Nop;
            load.Operand = taken ? branch.Operand : null;
            branch.OpCode = OpCodes.Nop;
            branch.Operand = null;
            changed = true;
        }
        if (changed)
            RemoveUnreachable(body);
    }

    public static void RemoveUnreachable(MethodBody body)
    {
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
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (Context.IsLinked(assembly))
            foreach (var method in assembly.MainModule.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody))
                method.Body.InitLocals = false;
    }
}

public class SealerStep : BaseStep
{
    protected override void Process()
    {
        var bases = Context.GetAssemblies().SelectMany(a => a.MainModule.GetTypes()).Select(t => t.BaseType?.Resolve()).ToHashSet();
        foreach (var assembly in Context.GetAssemblies().Where(Context.IsLinked))
            foreach (var type in assembly.MainModule.GetTypes().Where(t => t.BaseType != null && !t.IsAbstract && !bases.Contains(t)))
                type.IsSealed = true;
    }
}
