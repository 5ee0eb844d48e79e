using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;

namespace Unity.Linker.Steps.Resolution;

public class UnityResolveFromXmlStep : UnityStep
{
    readonly string _path;

    public UnityResolveFromXmlStep(string path) => _path = path;

    protected override void Process() => ProcessXml(Context, XDocument.Load(_path));

    // The link.xml format, shared by -x files, descriptor folders and embedded link.xml resources.
    public static void ProcessXml(LinkContext context, XDocument document)
    {
        bool Included(XElement e) => !context.ExcludedFeatures.Contains((string)e.Attribute("feature"));
        foreach (var assemblyNode in document.Root.Elements("assembly").Where(Included))
        {
            var assembly = context.Resolve((string)assemblyNode.Attribute("fullname"));
            if (assembly == null)
                continue;
            var types = assembly.MainModule.GetTypes().ToList();
            var preserve = (string)assemblyNode.Attribute("preserve");
            if (preserve == "all" || preserve == null && !assemblyNode.HasElements)
                foreach (var type in assembly.MainModule.Types)
                    context.MarkType(type, "link.xml");
            foreach (var ns in assemblyNode.Elements("namespace").Where(Included))
                foreach (var type in types.Where(t => t.Namespace == (string)ns.Attribute("fullname")))
                    context.MarkType(type, "link.xml");
            foreach (var typeNode in assemblyNode.Elements("type").Where(Included))
            {
                var pattern = new Regex("^" + Regex.Escape((string)typeNode.Attribute("fullname")).Replace("\\*", ".*") + "$");
                var members = typeNode.Elements().Where(Included).ToList();
                var typePreserve = Enum.Parse<TypePreserve>((string)typeNode.Attribute("preserve") ?? (members.Count == 0 ? "all" : "nothing"), true);
                foreach (var type in types.Where(t => pattern.IsMatch(t.FullName)))
                {
                    context.MarkType(type, "link.xml", typePreserve);
                    foreach (var node in members)
                    {
                        string name = (string)node.Attribute("name"), signature = (string)node.Attribute("signature");
                        var candidates = node.Name.LocalName switch
                        {
                            "method" => type.Methods,
                            "field" => type.Fields,
                            "property" => type.Properties,
                            "event" => type.Events,
                            _ => Enumerable.Empty<IMemberDefinition>()
                        };
                        foreach (var member in candidates.Where(m => m.Name == name || m is MethodDefinition method && method.Signature() == signature))
                            context.Mark(member, type);
                    }
                }
            }
        }
    }
}

public class ResolveFromDescriptorsStep : UnityStep
{
    protected override void Process()
    {
        foreach (var file in Context.DescriptorDirectories.SelectMany(d => Directory.GetFiles(d.ToString(), "*.xml")))
            UnityResolveFromXmlStep.ProcessXml(Context, XDocument.Load(file));
    }
}

public class ResolveAssemblyDirectoryStep : UnityStep
{
    readonly NPath _directory;

    public ResolveAssemblyDirectoryStep(NPath directory) => _directory = directory;

    protected override void Process()
    {
        foreach (var file in Directory.GetFiles(_directory.ToString()).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            new ResolveFromAssemblyStep(file, ResolveFromAssemblyStep.RootVisibility.Any).Process(Context);
    }
}

public class ResolveForDebuggerStep : UnityStep
{
    protected override void Process() =>
        Context.MarkType(Context.CoreLibrary.MainModule.GetType("System.Diagnostics", "Debugger"), "debugger");
}

public class ResolveTestsStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        var types = assembly.MainModule.GetTypes().ToList();
        foreach (var member in types.Concat<IMemberDefinition>(types.SelectMany(t => t.Methods)))
            if (member.CustomAttributes.Any(a => a.AttributeType.Namespace == "NUnit.Framework"))
                Context.Mark(member, "test");
    }
}

public class ResolveFromPreserveAttribute : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        if (!Context.IsLinked(assembly))
            return;
        static bool Preserved(ICustomAttributeProvider p) => p.CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");
        var types = assembly.MainModule.GetTypes().ToList();
        var members = types.SelectMany(t => t.Methods.Concat<IMemberDefinition>(t.Fields).Concat(t.Properties).Concat(t.Events));
        foreach (var member in Preserved(assembly) ? types : types.Concat(members).Where(Preserved))
            Context.Mark(member, "[Preserve]");
    }
}
