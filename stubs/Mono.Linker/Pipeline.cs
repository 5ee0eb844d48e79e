// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: the driver, pipeline, steps and settings.
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using Mono.Cecil;

namespace Mono.Linker;

[Flags]
public enum I18nAssemblies { None = 0, CJK = 1, MidEast = 2, Other = 4, Rare = 8, West = 16, All = 31 }

public enum CodeOptimizations { BeforeFieldInit, IPConstantPropagation, FoldConstBranches, InterfaceFolding }

public enum MessageImportance { Low, Normal, High }

public interface ILogger
{
    void LogMessage(MessageImportance importance, string format, params object[] args);
}

public class ConsoleLogger : ILogger
{
    public void LogMessage(MessageImportance importance, string format, params object[] args) => Console.WriteLine(format, args);
}

public class Driver
{
    protected Driver(Queue<string> arguments) { }

    protected virtual LinkContext GetDefaultContext(Pipeline pipeline) => new(pipeline);

    protected static void AddCustomStep(Pipeline pipeline, string arg)
    {
        if (arg[0] != '-' && arg[0] != '+')
        {
            pipeline.AppendStep(ResolveStep(arg));
            return;
        }
        var pos = arg.IndexOf(':');
        var existing = pipeline.Steps.First(s => s.GetType().Name == arg.Substring(1, pos - 1)).GetType();
        var step = ResolveStep(arg.Substring(pos + 1));
        if (arg[0] == '-')
            pipeline.AddStepBefore(existing, step);
        else
            pipeline.AddStepAfter(existing, step);
    }

    static IStep ResolveStep(string arg)
    {
        var parts = arg.Split(',', 2);
        var type = Assembly.LoadFrom(Path.GetFullPath(parts[1].Trim())).GetType(parts[0].Trim(), true);
        return (IStep)Activator.CreateInstance(type);
    }

    protected static I18nAssemblies ParseI18n(string value) =>
        value.Split(',').Aggregate(I18nAssemblies.None, (all, name) => all | Enum.Parse<I18nAssemblies>(name.Trim(), true));
}

public interface IStep
{
    void Process(LinkContext context);
}

public abstract class BaseStep : IStep
{
    public LinkContext Context { get; private set; }

    public void Process(LinkContext context)
    {
        Context = context;
        Process();
        foreach (var assembly in context.GetAssemblies())
            ProcessAssembly(assembly);
    }

    protected virtual void Process() { }
    protected virtual void ProcessAssembly(AssemblyDefinition assembly) { }
}

public class Pipeline
{
    public readonly List<IStep> Steps = new();

    public void AppendStep(IStep step) => Steps.Add(step);
    public void AddStepBefore(Type target, IStep step) => Steps.Insert(Steps.FindIndex(s => s.GetType() == target), step);
    public void AddStepAfter(Type target, IStep step) => Steps.Insert(Steps.FindIndex(s => s.GetType() == target) + 1, step);
    public void RemoveStep(Type target) => Steps.RemoveAll(s => s.GetType() == target);

    public void Process(LinkContext context)
    {
        for (int i = 0; i < Steps.Count; i++)
            ProcessStep(context, Steps[i]);
    }

    protected virtual void ProcessStep(LinkContext context, IStep step) => step.Process(context);
}

public class OptimizationsSettings
{
    readonly Dictionary<(CodeOptimizations, string), bool> _settings = new();

    public void Enable(CodeOptimizations optimization, string assemblyName) => _settings[(optimization, assemblyName)] = true;
    public void Disable(CodeOptimizations optimization, string assemblyName) => _settings[(optimization, assemblyName)] = false;

    public bool IsEnabled(CodeOptimizations optimization, AssemblyDefinition assembly) =>
        _settings.TryGetValue((optimization, assembly.Name.Name), out var enabled) ? enabled : !_settings.TryGetValue((optimization, null), out enabled) || enabled;
}

public class Tracer
{
    readonly LinkContext _context;
    readonly List<XmlDependencyRecorder> _recorders = new();
    readonly HashSet<object> _targets = new();

    public Tracer(LinkContext context) => _context = context;

    public void AddRecorder(XmlDependencyRecorder recorder) => _recorders.Add(recorder);

    public void AddDependency(object source, object target)
    {
        if (_recorders.Count == 0 || _context.EnableReducedTracing && !_targets.Add(target))
            return;
        foreach (var recorder in _recorders)
            recorder.RecordDependency(source, target);
    }

    public void Finish()
    {
        foreach (var recorder in _recorders)
            recorder.Finish();
        _recorders.Clear();
    }
}

public class XmlDependencyRecorder
{
    readonly string _path;
    readonly XElement _root = new("dependencies");

    public XmlDependencyRecorder(LinkContext context, string path) => _path = path;

    public void RecordDependency(object source, object target) =>
        _root.Add(new XElement("edge", new XAttribute("b", source?.ToString() ?? ""), new XAttribute("e", target.ToString())));

    public void Finish()
    {
        using var file = File.Create(_path);
        using var stream = _path.EndsWith(".gz") ? new GZipStream(file, CompressionLevel.Fastest) : (Stream)file;
        _root.Save(stream);
    }
}
