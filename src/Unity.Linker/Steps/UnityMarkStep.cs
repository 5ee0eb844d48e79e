/*
 * Computes what to keep as a worklist closure. Everything already marked seeds a queue, and copied
 * or skipped assemblies are marked whole. Each dequeued type, method or other member then marks
 * what it references: declaring types, signatures, attributes, overrides, IL operands and simple
 * reflection strings. Mark queues an item only when Context.Mark reports it as newly marked, so
 * each item is processed once. Attributes may be deferred until their type is marked by something
 * else. Drain repeats until neither the queue nor those deferrals yields more work. Finally,
 * linked assemblies where no reflection target was found receive
 * DisablePrivateReflectionAttribute.
 */
using System.Text.RegularExpressions;

namespace Unity.Linker.Steps;

public class UnityMarkStep : UnityStep
{
    /// <summary>
    /// Items marked but not yet traced. The queue is created in Process from the set marked by
    /// earlier steps.
    /// </summary>
    Queue<IMetadataTokenProvider> _queue;
    /// <summary>
    /// Attributes held back under KeepUsedAttributeTypesOnly until their attribute type is marked.
    /// </summary>
    readonly List<CustomAttribute> _pendingAttributes = [];
    /// <summary>
    /// `_processedAssemblies` makes assembly- and module-level attributes handled once per
    /// assembly. `_reflected` collects assemblies in which MarkReflection found a target.
    /// </summary>
    readonly HashSet<AssemblyDefinition> _processedAssemblies = [], _reflected = [];

    protected override void Process()
    {
        _queue = new(Annotations.Marked);
        foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.Actions[a] is AssemblyAction.Copy or AssemblyAction.Skip))
        {
            // Members of a copied or skipped assembly are always marked. They are queued for
            // tracing only when the assembly references some linked assembly.
            var follow = assembly.MainModule.AssemblyReferences.Any(r => Context.Resolve(r) is { } a && Context.IsLinked(a));
            foreach (var type in assembly.MainModule.GetTypes())
                foreach (var member in Members(type).Prepend(type))
                    if (Context.Mark(member, assembly.Name.Name) && follow)
                        _queue.Enqueue(member);
        }
        Drain();
        // Without the option or the attribute type in the core library, the step ends after the
        // first drain.
        if (!Context.AddReflectionAnnotations || Context.CoreLibrary?.MainModule.GetType("System.Runtime.CompilerServices", "DisablePrivateReflectionAttribute") is not { } attribute)
            return;
        foreach (var module in Context.GetAssemblies().Where(a => Context.IsLinked(a) && !_reflected.Contains(a)).Select(a => a.MainModule))
        {
            // The constructor reference is built by hand, scoped to the core library.
            // MarkReference resolves and marks it, and the second Drain traces it.
            var constructor = new MethodReference(".ctor", module.TypeSystem.Void, new TypeReference(attribute.Namespace, attribute.Name, module, module.TypeSystem.CoreLibrary)) { HasThis = true };
            module.Assembly.CustomAttributes.Add(new CustomAttribute(constructor));
            MarkReference(constructor, "reflection annotations");
        }
        Drain();
    }

    void Drain()
    {
        // Processing the queue can defer attributes, and marking a deferred attribute can enqueue
        // more items. The loop ends only after a pass leaves the queue empty. Attributes whose
        // type is never marked stay pending and are not kept.
        do
        {
            while (_queue.TryDequeue(out var item))
                Process(item);
            foreach (var attribute in _pendingAttributes.Where(a => a.AttributeType.Resolve() is { } t && Annotations.IsMarked(t)).ToList())
            {
                _pendingAttributes.Remove(attribute);
                MarkAttribute(attribute);
            }
        } while (_queue.Count > 0);
    }

    void Mark(IMetadataTokenProvider item, object reason)
    {
        if (item != null && Context.Mark(item, reason))
            _queue.Enqueue(item);
    }

    /// <summary>
    /// Reduces a reference to something resolvable. Type specifications (arrays, pointers, generic
    /// instances, modified types) are peeled to their element type, marking generic arguments and
    /// modifier types along the way. A generic method instance marks its arguments and then its
    /// element method. For example, `List&lt;int&gt;[]` marks `int` and then `List`1`. Null and
    /// generic parameters stop the walk. A member marks its declaring type first. Members of array
    /// types have no definition, so only the array's element type is marked.
    /// </summary>
    void MarkReference(MemberReference reference, object reason)
    {
        while (reference is TypeSpecification specification)
        {
            foreach (var argument in (specification as GenericInstanceType)?.GenericArguments ?? [])
                MarkReference(argument, reason);
            MarkReference((specification as IModifierType)?.ModifierType, reason);
            reference = specification.ElementType;
        }
        if (reference is GenericInstanceMethod generic)
        {
            foreach (var argument in generic.GenericArguments)
                MarkReference(argument, reason);
            reference = generic.ElementMethod;
        }
        if (reference is null or GenericParameter)
            return;
        if (reference is not TypeReference)
            MarkReference(reference.DeclaringType, reason);
        if (reference.DeclaringType is ArrayType)
            return;
        // If the reference cannot be resolved, this throws unless unresolved references are
        // ignored. In that case the reference is recorded for AddUnresolvedStubsStep.
        if (reference.Resolve() is { } resolved)
            Mark(resolved, reason);
        else if (!Context.Resolver.IgnoreUnresolved)
            throw new ResolutionException(reference);
        else
            Context.UnresolvedReferences.Add(reference);
    }

    void MarkAttributes(ICustomAttributeProvider provider)
    {
        if (!provider.HasCustomAttributes)
            return;
        if (Context.KeepUsedAttributeTypesOnly)
            _pendingAttributes.AddRange(provider.CustomAttributes);
        else
            provider.CustomAttributes.ToList().ForEach(MarkAttribute);
    }

    void MarkAttribute(CustomAttribute attribute)
    {
        var type = attribute.AttributeType;
        MarkReference(attribute.Constructor, type);
        // Flattens attribute arguments recursively. Each argument yields its value plus its type,
        // and arrays yield their elements. For example, `[Foo(typeof(Bar))]` marks `Bar` as well
        // as `System.Type`.
        static IEnumerable<object> Values(object value) => value switch { CustomAttributeArgument a => Values(a.Value).Append(a.Type), CustomAttributeArgument[] all => all.SelectMany(a => Values(a)), _ => [value] };
        foreach (var reference in Values(attribute.ConstructorArguments.Concat(attribute.Fields.Concat(attribute.Properties).Select(n => n.Argument)).ToArray()).OfType<TypeReference>())
            MarkReference(reference, type);
        // Named arguments keep the property or field of that name. Only members declared on the
        // attribute type itself are searched.
        foreach (var named in attribute.Properties.Concat(attribute.Fields))
            foreach (var member in type.Resolve()?.Properties.Concat<IMemberDefinition>(type.Resolve().Fields).Where(m => m.Name == named.Name) ?? [])
                Mark(member, type);
    }

    void MarkGenericParameters(IGenericParameterProvider provider)
    {
        foreach (var constraint in provider.GenericParameters.SelectMany(p => p.Constraints))
            MarkReference(constraint.ConstraintType, provider);
    }

    void Process(IMetadataTokenProvider item)
    {
        if (item is TypeDefinition type)
            ProcessMarkedType(type);
        else if (item is MethodDefinition method)
            ProcessMethod(method);
        else
        {
            // Anything other than a type or method must be a field, property or event, or this
            // cast fails. Null accessors are ignored by Mark.
            var member = (IMemberDefinition)item;
            Mark(member.DeclaringType, member);
            MarkAttributes(member);
            MarkReference((member as FieldDefinition)?.FieldType, member);
            var accessors = member is PropertyDefinition p ? new[] { p.GetMethod, p.SetMethod } : member is EventDefinition e ? new[] { e.AddMethod, e.RemoveMethod, e.InvokeMethod } : [];
            foreach (var accessor in accessors)
                Mark(accessor, member);
        }
    }

    void ProcessMarkedType(TypeDefinition type)
    {
        var assembly = type.Module.Assembly;
        if (_processedAssemblies.Add(assembly))
        {
            MarkAttributes(assembly);
            MarkAttributes(assembly.MainModule);
            // The first marked type of an assembly brings in the assembly's and module's
            // attributes and `Types[0]`, which in Cecil is the module's `<Module>` type.
            Mark(type.Module.Types[0], assembly);
        }
        Mark(type.DeclaringType, type);
        MarkReference(type.BaseType, type);
        // Interface implementations are kept only when interface folding is off for the assembly.
        if (!Context.Optimizations.IsEnabled(CodeOptimizations.InterfaceFolding, assembly))
            foreach (var implementation in type.Interfaces)
                MarkReference(implementation.InterfaceType, type);
        MarkAttributes(type);
        MarkGenericParameters(type);
        Mark(type.GetStaticConstructor(), type);
        // A method is kept when any base method recorded for it is marked. ProcessMethod covers
        // the reverse order through Overrides, so overrides survive whichever side is processed
        // first.
        foreach (var method in type.Methods.Where(m => Annotations.BaseMethods.GetValueOrDefault(m)?.Any(Annotations.IsMarked) == true))
            Mark(method, type);
        // A struct keeps all its instance fields, because dropping one would change its layout and
        // size.
        foreach (var field in type.Fields.Where(f => type.IsValueType && !f.IsStatic))
            Mark(field, type);
        if (!Context.KeepMembersForDebugger && !Context.EnableDebugger)
            return;
        // For DebuggerDisplay, each name that follows `{` is kept. For example, "Count = {Count},
        // {_items.Length}" keeps `Count` and `_items`. A `typeof` argument to DebuggerTypeProxy
        // keeps the proxy type with all its methods and fields. Each such attribute is assumed to
        // have at least one constructor argument.
        foreach (var argument in type.CustomAttributes.Where(a => a.AttributeType.Name is "DebuggerDisplayAttribute" or "DebuggerTypeProxyAttribute").Select(a => a.ConstructorArguments[0].Value))
        {
            var names = Regex.Matches(argument as string ?? "", @"\{(\w+)").Select(m => m.Groups[1].Value);
            var proxy = (argument as TypeReference)?.Resolve();
            foreach (var member in type.Fields.Concat<IMemberDefinition>(type.Properties).Concat(type.Methods).Where(m => names.Contains(m.Name))
                .Concat(proxy?.Methods.Concat<IMemberDefinition>(proxy.Fields).Append(proxy) ?? []))
                Mark(member, type);
        }
    }

    void ProcessMethod(MethodDefinition method)
    {
        Mark(method.DeclaringType, method);
        MarkReference(method.ReturnType, method);
        MarkAttributes(method);
        MarkAttributes(method.MethodReturnType);
        MarkGenericParameters(method);
        foreach (var parameter in method.Parameters)
        {
            MarkReference(parameter.ParameterType, method);
            MarkAttributes(parameter);
        }
        foreach (var overridden in method.Overrides)
            MarkReference(overridden, method);
        // Overriding methods are kept only once their declaring type is marked.
        foreach (var over in Annotations.Overrides.GetValueOrDefault(method, new()).Where(o => Annotations.IsMarked(o.DeclaringType)))
            Mark(over, method);
        foreach (var dependency in Annotations.PreservedDependencies.GetValueOrDefault(method, new()))
            Mark(dependency, method);
        // Methods without a body stop here, after their signature is handled.
        if (!method.HasBody)
            return;
        foreach (var variable in method.Body.Variables)
            MarkReference(variable.VariableType, method);
        foreach (var handler in method.Body.ExceptionHandlers)
            MarkReference(handler.CatchType, method);
        // Only operands that are member references (types, fields, methods) are marked. Other
        // operands become null under `as`, and MarkReference ignores null.
        foreach (var instruction in method.Body.Instructions)
            MarkReference(instruction.Operand as MemberReference, method);
        if (Context.EnableImprovedReflection)
            MarkReflection(method);
    }

    void MarkReflection(MethodDefinition method)
    {
        // Matches an ldstr immediately followed by a call to a System.Type method, such as
        // `Type.GetType("N.T, Asm")` or `typeof(X).GetMethod("M")`.
        foreach (var load in method.Body.Instructions.Where(i => i.OpCode.Code == Code.Ldstr && i.Next?.Operand is MethodReference { DeclaringType.FullName: "System.Type" }))
        {
            // The string is split at the first comma. "Ns.Outer+Inner, MyAsm" looks up
            // "Ns.Outer/Inner", using Cecil's nesting syntax, in MyAsm. Without an assembly part,
            // the lookup uses the caller's assembly and then falls back to the core library.
            var name = ((string)load.Operand).Split(',', 2);
            // For member lookups, the type comes from the operand two instructions before the
            // string, as in ldtoken T, call GetTypeFromHandle, ldstr, call. The first method,
            // field or property with that name is taken.
            var type = (load.Previous?.Previous?.Operand as TypeReference)?.Resolve();
            var found = ((MethodReference)load.Next.Operand).Name switch
            {
                "GetType" => (name.Length > 1 ? Context.TryResolve(name[1].Trim()) : method.Module.Assembly)?.MainModule.GetType(name[0].Replace('+', '/'))
                    ?? Context.CoreLibrary.MainModule.GetType(name[0]),
                "GetMethod" or "GetField" or "GetProperty" => type?.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).FirstOrDefault(m => m.Name == name[0]),
                _ => null
            };
            if (found == null)
                continue;
            Mark(found, "reflection");
            _reflected.Add((found as TypeDefinition ?? found.DeclaringType).Module.Assembly);
        }
    }
}
