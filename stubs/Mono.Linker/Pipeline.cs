// Stand-in for the Mono linker (mono/linker) that Unity's linker extends: the driver, pipeline, steps and settings.
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;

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
    /// <summary>
    /// This stub ignores the argument queue, whereas the Mono linker's Driver keeps it for parsing
    /// options.
    /// </summary>
    protected Driver(Queue<string> arguments) { }

    protected virtual LinkContext GetDefaultContext(Pipeline pipeline) => new(pipeline);

    protected static void AddCustomStep(Pipeline pipeline, string arg)
    {
        var position = arg[0] is '-' or '+' ? arg.IndexOf(':') : -1;
        var parts = arg.Substring(position + 1).Split(',', 2);
        var step = (IStep)Activator.CreateInstance(Assembly.LoadFrom(Path.GetFullPath(parts[1].Trim())).GetType(parts[0].Trim(), true));
        var index = position < 0 ? pipeline.Steps.Count : pipeline.Steps.FindIndex(s => s.GetType().Name == arg.Substring(1, position - 1)) + (arg[0] == '+' ? 1 : 0);
        pipeline.Steps.Insert(index, step);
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
    protected AnnotationStore Annotations => Context.Annotations;

    /// <summary>
    /// Unlike the Mono linker's BaseStep, this stub has no ConditionToProcess or EndProcess hooks.
    /// It also sends every type of linked assemblies through a ProcessType hook, which the
    /// library's BaseStep does not have.
    /// </summary>
    public void Process(LinkContext context)
    {
        Context = context;
        Process();
        foreach (var assembly in context.GetAssemblies())
        {
            ProcessAssembly(assembly);
            if (context.IsLinked(assembly))
                foreach (var type in assembly.MainModule.GetTypes().ToList())
                    ProcessType(type);
        }
    }

    protected virtual void Process() { }
    protected virtual void ProcessAssembly(AssemblyDefinition assembly) { }
    protected virtual void ProcessType(TypeDefinition type) { }
}

public class Pipeline
{
    public readonly List<IStep> Steps = [];

    public void AppendStep(IStep step) => Steps.Add(step);
    public void AddStepBefore(Type target, IStep step) => Steps.Insert(Steps.FindIndex(s => s.GetType() == target), step);
    public void AddStepAfter(Type target, IStep step) => Steps.Insert(Steps.FindIndex(s => s.GetType() == target) + 1, step);
    public void RemoveStep(Type target) => Steps.RemoveAll(s => s.GetType() == target);

    /// <summary>
    /// The Mono linker removes each step from the pipeline after running it. This stub leaves all
    /// steps in the list.
    /// </summary>
    public void Process(LinkContext context)
    {
        for (int i = 0; i < Steps.Count; i++)
            ProcessStep(context, Steps[i]);
    }

    protected virtual void ProcessStep(LinkContext context, IStep step) => step.Process(context);
}

public class OptimizationsSettings
{
    readonly Dictionary<(CodeOptimizations, string), bool> _settings = [];

    public void Enable(CodeOptimizations optimization, string assemblyName) => _settings[(optimization, assemblyName)] = true;
    public void Disable(CodeOptimizations optimization, string assemblyName) => _settings[(optimization, assemblyName)] = false;

    public bool IsEnabled(CodeOptimizations optimization, AssemblyDefinition assembly) =>
        _settings.GetValueOrDefault((optimization, assembly.Name.Name), _settings.GetValueOrDefault((optimization, null), true));
}

public class Tracer(LinkContext context)
{
    readonly List<XmlDependencyRecorder> _recorders = [];
    readonly HashSet<object> _targets = [];

    public void AddRecorder(XmlDependencyRecorder recorder) => _recorders.Add(recorder);

    public void AddDependency(object source, object target)
    {
        if (_recorders.Count > 0 && (!context.EnableReducedTracing || _targets.Add(target)))
            _recorders.ForEach(r => r.Root.Add(new XElement("edge", new XAttribute("b", source ?? ""), new XAttribute("e", target))));
    }

    public void Finish() => _recorders.ForEach(r => r.Finish());
}

public class XmlDependencyRecorder(LinkContext context, string path)
{
    public readonly XElement Root = new("dependencies");

    public void Finish()
    {
        using var file = File.Create(path);
        using var stream = path.EndsWith(".gz") ? new GZipStream(file, CompressionLevel.Fastest) : (Stream)file;
        Root.Save(stream);
    }
}
