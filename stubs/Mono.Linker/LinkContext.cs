// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: the link context, its annotations and resolver.

namespace Mono.Linker;

public enum AssemblyAction { Skip, Copy, Link, Delete }

public enum TypePreserve { Nothing, All, Fields, Methods }

public class LinkContext : IDisposable
{
    public LinkContext(Pipeline pipeline)
    {
        Resolver = new AssemblyResolver(this);
        Tracer = new Tracer(this);
    }

    public AssemblyAction CoreAction, UserAction;
    public readonly Dictionary<string, AssemblyAction> Actions = new(StringComparer.OrdinalIgnoreCase);
    public string OutputDirectory, PInvokesListFile;
    public readonly AssemblyResolver Resolver;
    public bool LinkSymbols, DeterministicOutput, KeepMembersForDebugger, KeepTypeForwarderOnlyAssemblies, AddReflectionAnnotations,
        KeepDependencyAttributes, StripResources, KeepUsedAttributeTypesOnly, EnableReducedTracing, LogMessages;
    public string[] ExcludedFeatures = [];
    public ILogger Logger = new ConsoleLogger();
    public readonly Tracer Tracer;
    public readonly OptimizationsSettings Optimizations = new();
    public readonly AnnotationStore Annotations = new();
    public readonly List<string> SubstitutionFiles = [];

    public void AddSubstitutionFile(string file) => SubstitutionFiles.Add(file);

    public IEnumerable<AssemblyDefinition> GetAssemblies() => Resolver.Cache.Values.ToArray();

    public bool IsLinked(AssemblyDefinition assembly) => Annotations.Actions[assembly] == AssemblyAction.Link;

    public AssemblyDefinition CoreLibrary => GetAssemblies().Select(a => a.MainModule.TypeSystem.Object.Resolve()?.Module.Assembly).FirstOrDefault(a => a != null);

    public static bool IsCore(string name) => name.Split('.')[0] is "mscorlib" or "netstandard" or "System" or "Mono" or "Microsoft";

    public AssemblyDefinition Resolve(string name) => Resolve(AssemblyNameReference.Parse(name));

    public AssemblyDefinition Resolve(AssemblyNameReference name) => Resolver.Resolve(name);

    public AssemblyDefinition TryResolve(string name)
    {
        try { return Resolve(name); } catch (AssemblyResolutionException) { return null; }
    }

    public AssemblyDefinition Load(string path, AssemblyAction? action = null)
    {
        var assembly = AssemblyDefinition.ReadAssembly(path, Resolver.Parameters);
        if (Resolver.Cache.TryGetValue(assembly.Name.Name, out var loaded))
        {
            assembly.Dispose();
            assembly = loaded;
        }
        Register(assembly, action);
        return assembly;
    }

    internal void Register(AssemblyDefinition assembly, AssemblyAction? action = null)
    {
        var name = assembly.Name.Name;
        Resolver.Cache[name] = assembly;
        if (action != null || !Annotations.Actions.ContainsKey(assembly))
            Annotations.Actions[assembly] = action ?? (Actions.TryGetValue(name, out var a) ? a : IsCore(name) ? CoreAction : UserAction);
    }

    public bool Mark(IMetadataTokenProvider item, object reason)
    {
        Tracer.AddDependency(reason, item);
        return Annotations.Mark(item);
    }

    public void MarkType(TypeDefinition type, object reason, TypePreserve preserve = TypePreserve.All, Func<IMemberDefinition, bool> filter = null)
    {
        Mark(type, reason);
        var all = preserve == TypePreserve.All;
        var members = (all || preserve == TypePreserve.Fields ? type.Fields : []).Concat<IMemberDefinition>(all || preserve == TypePreserve.Methods ? type.Methods : [])
            .Concat(all ? type.Properties.Concat<IMemberDefinition>(type.Events) : []);
        foreach (var member in members.Where(m => filter?.Invoke(m) != false))
            Mark(member, type);
        foreach (var nested in all ? type.NestedTypes.Where(t => filter?.Invoke(t) != false) : [])
            MarkType(nested, type, preserve, filter);
    }

    public void LogMessage(MessageImportance importance, string format, params object[] args)
    {
        if (LogMessages)
            Logger.LogMessage(importance, format, args);
    }

    public void Dispose()
    {
        foreach (var assembly in GetAssemblies())
            assembly.Dispose();
    }
}

public class AnnotationStore
{
    public readonly Dictionary<AssemblyDefinition, AssemblyAction> Actions = [];
    readonly HashSet<IMetadataTokenProvider> _marked = [];
    public readonly Dictionary<MethodDefinition, List<MethodDefinition>> Overrides = [], BaseMethods = [];
    public readonly Dictionary<MethodDefinition, List<IMemberDefinition>> PreservedDependencies = [];

    public bool Mark(IMetadataTokenProvider item) => _marked.Add(item);
    public bool IsMarked(IMetadataTokenProvider item) => _marked.Contains(item);
    public IEnumerable<IMetadataTokenProvider> Marked => _marked;
}

public class AssemblyResolver(LinkContext context) : DefaultAssemblyResolver
{
    public readonly Dictionary<string, AssemblyDefinition> Cache = new(StringComparer.OrdinalIgnoreCase);
    public bool IgnoreUnresolved;

    public ReaderParameters Parameters => new()
    {
        AssemblyResolver = this,
        ReadSymbols = context.LinkSymbols,
        SymbolReaderProvider = context.LinkSymbols ? new DefaultSymbolReaderProvider(false) : null
    };

    public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
    {
        if (Cache.TryGetValue(name.Name, out var assembly))
            return assembly;
        try
        {
            assembly = base.Resolve(name, Parameters);
        }
        catch (AssemblyResolutionException) when (IgnoreUnresolved)
        {
            context.LogMessage(MessageImportance.High, "Warning: unresolved assembly {0}", name.FullName);
            return null;
        }
        context.Register(assembly);
        return assembly;
    }
}
