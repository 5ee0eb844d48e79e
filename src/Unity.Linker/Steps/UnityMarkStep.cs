using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace Unity.Linker.Steps;

public class UnityMarkStep : UnityStep
{
    readonly Queue<IMetadataTokenProvider> _queue = new();
    readonly List<CustomAttribute> _pendingAttributes = new();
    readonly HashSet<AssemblyDefinition> _assembliesWithAttributes = new(), _reflected = new();

    protected override void Process()
    {
        foreach (var item in Context.Annotations.Marked.ToList())
            _queue.Enqueue(item);
        foreach (var assembly in Context.GetAssemblies().Where(a => Context.Annotations.GetAction(a) is AssemblyAction.Copy or AssemblyAction.Skip))
            MarkWhole(assembly);
        Drain();
        if (Context.AddReflectionAnnotations)
        {
            AnnotateReflection();
            Drain();
        }
    }

    void Drain()
    {
        do
        {
            while (_queue.TryDequeue(out var item))
                Process(item);
            foreach (var attribute in _pendingAttributes.Where(a => IsMarked(a.AttributeType)).ToList())
            {
                _pendingAttributes.Remove(attribute);
                MarkAttribute(attribute);
            }
        } while (_queue.Count > 0);
    }

    // A Copy or Skip assembly is kept whole; its code is only followed when it uses an assembly that is linked.
    void MarkWhole(AssemblyDefinition assembly)
    {
        var follow = assembly.MainModule.AssemblyReferences.Any(r => Context.Resolve(r) is { } a && Context.IsLinked(a));
        foreach (var type in assembly.MainModule.GetTypes())
            foreach (var member in type.Methods.Concat<IMetadataTokenProvider>(type.Fields).Concat(type.Properties).Concat(type.Events).Prepend(type))
                if (Context.Mark(member, assembly.Name.Name) && follow)
                    _queue.Enqueue(member);
    }

    void Mark(IMetadataTokenProvider item, object reason)
    {
        if (item != null && Context.Mark(item, reason))
            _queue.Enqueue(item);
    }

    bool IsMarked(TypeReference type) => type.Resolve() is { } resolved && Context.Annotations.IsMarked(resolved);

    void Unresolved(MemberReference reference)
    {
        if (!Context.Resolver.IgnoreUnresolved)
            throw new ResolutionException(reference);
        Context.UnresolvedReferences.Add(reference);
    }

    void MarkType(TypeReference type, object reason)
    {
        while (type is TypeSpecification specification)
        {
            if (specification is GenericInstanceType generic)
                foreach (var argument in generic.GenericArguments)
                    MarkType(argument, reason);
            if (specification is IModifierType modifier)
                MarkType(modifier.ModifierType, reason);
            type = specification.ElementType;
        }
        if (type == null || type is GenericParameter)
            return;
        if (type.Resolve() is { } resolved)
            Mark(resolved, reason);
        else
            Unresolved(type);
    }

    void MarkMethod(MethodReference method, object reason)
    {
        if (method is GenericInstanceMethod generic)
        {
            foreach (var argument in generic.GenericArguments)
                MarkType(argument, reason);
            method = generic.ElementMethod;
        }
        MarkType(method.DeclaringType, reason);
        if (method.DeclaringType is ArrayType)
            return;
        if (method.Resolve() is { } resolved)
            Mark(resolved, reason);
        else
            Unresolved(method);
    }

    void MarkField(FieldReference field, object reason)
    {
        MarkType(field.DeclaringType, reason);
        if (field.Resolve() is { } resolved)
            Mark(resolved, reason);
        else
            Unresolved(field);
    }

    void MarkAttributes(ICustomAttributeProvider provider)
    {
        if (!provider.HasCustomAttributes)
            return;
        if (Context.KeepUsedAttributeTypesOnly)
            _pendingAttributes.AddRange(provider.CustomAttributes);
        else
            foreach (var attribute in provider.CustomAttributes)
                MarkAttribute(attribute);
    }

    void MarkAttribute(CustomAttribute attribute)
    {
        MarkMethod(attribute.Constructor, attribute.AttributeType);
        var type = attribute.AttributeType.Resolve();
        foreach (var argument in attribute.ConstructorArguments.Concat(attribute.Fields.Concat(attribute.Properties).Select(n => n.Argument)))
        {
            MarkType(argument.Type, attribute.AttributeType);
            if (argument.Value is TypeReference value)
                MarkType(value, attribute.AttributeType);
        }
        foreach (var named in attribute.Properties)
            Mark(type?.Properties.FirstOrDefault(p => p.Name == named.Name), attribute.AttributeType);
        foreach (var named in attribute.Fields)
            Mark(type?.Fields.FirstOrDefault(f => f.Name == named.Name), attribute.AttributeType);
    }

    void MarkGenericParameters(IGenericParameterProvider provider)
    {
        foreach (var constraint in provider.GenericParameters.SelectMany(p => p.Constraints))
            MarkType(constraint.ConstraintType, provider);
    }

    void Process(IMetadataTokenProvider item)
    {
        switch (item)
        {
            case TypeDefinition type:
                ProcessType(type);
                break;
            case MethodDefinition method:
                ProcessMethod(method);
                break;
            case FieldDefinition field:
                Mark(field.DeclaringType, field);
                MarkType(field.FieldType, field);
                MarkAttributes(field);
                break;
            case PropertyDefinition property:
                Mark(property.DeclaringType, property);
                Mark(property.GetMethod, property);
                Mark(property.SetMethod, property);
                MarkAttributes(property);
                break;
            case EventDefinition e:
                Mark(e.DeclaringType, e);
                Mark(e.AddMethod, e);
                Mark(e.RemoveMethod, e);
                Mark(e.InvokeMethod, e);
                MarkAttributes(e);
                break;
        }
    }

    void ProcessType(TypeDefinition type)
    {
        var assembly = type.Module.Assembly;
        if (_assembliesWithAttributes.Add(assembly))
        {
            MarkAttributes(assembly);
            MarkAttributes(assembly.MainModule);
        }
        Mark(type.DeclaringType, type);
        MarkType(type.BaseType, type);
        if (!Context.Optimizations.IsEnabled(CodeOptimizations.InterfaceFolding, assembly))
            foreach (var implementation in type.Interfaces)
                MarkType(implementation.InterfaceType, type);
        MarkAttributes(type);
        MarkGenericParameters(type);
        Mark(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic), type);
        foreach (var method in type.Methods)
            if (Context.Annotations.BaseMethods.TryGetValue(method, out var bases) && bases.Any(Context.Annotations.IsMarked))
                Mark(method, type);
        if (type.IsValueType)
            foreach (var field in type.Fields.Where(f => !f.IsStatic))
                Mark(field, type);
        if (Context.KeepMembersForDebugger || Context.EnableDebugger)
            MarkDebuggerMembers(type);
    }

    void MarkDebuggerMembers(TypeDefinition type)
    {
        foreach (var attribute in type.CustomAttributes.Where(a => a.HasConstructorArguments))
        {
            var argument = attribute.ConstructorArguments[0].Value;
            if (attribute.AttributeType.Name == "DebuggerDisplayAttribute" && argument is string display)
                foreach (Match match in Regex.Matches(display, @"\{(\w+)"))
                    foreach (var member in type.Fields.Concat<IMemberDefinition>(type.Properties).Concat(type.Methods).Where(m => m.Name == match.Groups[1].Value))
                        Mark(member, attribute.AttributeType);
            if (attribute.AttributeType.Name == "DebuggerTypeProxyAttribute" && argument is TypeReference proxy && proxy.Resolve() is { } resolved)
                foreach (var member in resolved.Methods.Concat<IMetadataTokenProvider>(resolved.Fields).Prepend(resolved))
                    Mark(member, attribute.AttributeType);
        }
    }

    void ProcessMethod(MethodDefinition method)
    {
        Mark(method.DeclaringType, method);
        MarkType(method.ReturnType, method);
        MarkAttributes(method);
        MarkAttributes(method.MethodReturnType);
        MarkGenericParameters(method);
        foreach (var parameter in method.Parameters)
        {
            MarkType(parameter.ParameterType, method);
            MarkAttributes(parameter);
        }
        foreach (var overridden in method.Overrides)
            MarkMethod(overridden, method);
        if (Context.Annotations.Overrides.TryGetValue(method, out var overrides))
            foreach (var over in overrides.Where(o => Context.Annotations.IsMarked(o.DeclaringType)))
                Mark(over, method);
        if (Context.Annotations.PreservedDependencies.TryGetValue(method, out var dependencies))
            foreach (var dependency in dependencies)
                Mark(dependency, method);
        if (!method.HasBody)
            return;
        foreach (var variable in method.Body.Variables)
            MarkType(variable.VariableType, method);
        foreach (var handler in method.Body.ExceptionHandlers)
            MarkType(handler.CatchType, method);
        foreach (var instruction in method.Body.Instructions)
        {
            switch (instruction.Operand)
            {
                case TypeReference type:
                    MarkType(type, method);
                    break;
                case MethodReference callee:
                    MarkMethod(callee, method);
                    break;
                case FieldReference field:
                    MarkField(field, method);
                    break;
            }
        }
        if (Context.EnableImprovedReflection)
            MarkReflection(method);
    }

    // Type.GetType("literal") and typeof(T).GetMethod/GetField/GetProperty("literal") keep what they name.
    void MarkReflection(MethodDefinition method)
    {
        foreach (var load in method.Body.Instructions.Where(i => i.OpCode.Code == Code.Ldstr && i.Next?.Operand is MethodReference { DeclaringType.FullName: "System.Type" }))
        {
            var name = (string)load.Operand;
            var call = (MethodReference)load.Next.Operand;
            if (call.Name == "GetType")
            {
                var parts = name.Split(',', 2);
                var module = parts.Length > 1 ? Context.TryResolve(parts[1].Trim())?.MainModule : method.Module;
                var typeName = parts[0].Trim().Replace('+', '/');
                MarkReflected(module?.GetType(typeName) ?? Context.CoreLibrary.MainModule.GetType(typeName));
            }
            else if (call.Name is "GetMethod" or "GetField" or "GetProperty" && load.Previous?.Operand is MethodReference { Name: "GetTypeFromHandle" }
                && load.Previous.Previous?.Operand is TypeReference reference && reference.Resolve() is { } type)
            {
                foreach (var member in type.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).Where(m => m.Name == name))
                    MarkReflected(member);
            }
        }
    }

    void MarkReflected(IMemberDefinition member)
    {
        if (member == null)
            return;
        Mark(member, "reflection");
        _reflected.Add((member as TypeDefinition ?? member.DeclaringType).Module.Assembly);
    }

    void AnnotateReflection()
    {
        var attribute = Context.CoreLibrary?.MainModule.GetType("System.Runtime.CompilerServices", "DisablePrivateReflectionAttribute");
        if (attribute == null)
            return;
        foreach (var assembly in Context.GetAssemblies().Where(a => Context.IsLinked(a) && !_reflected.Contains(a)))
        {
            var module = assembly.MainModule;
            var type = new TypeReference(attribute.Namespace, attribute.Name, module, module.TypeSystem.CoreLibrary);
            var constructor = new MethodReference(".ctor", module.TypeSystem.Void, type) { HasThis = true };
            assembly.CustomAttributes.Add(new CustomAttribute(constructor));
            MarkMethod(constructor, "reflection annotations");
        }
    }
}
