using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mono.Linker.Steps;

namespace Unity.Linker.Steps.Resolution;

public class UnityResolveFromXmlStep(string path) : UnityStep
{
    protected override void Process() => ProcessXml(Context, XDocument.Load(path));

    public static void ProcessXml(LinkContext context, XDocument document)
    {
        // Children, optionally filtered by element name, minus those whose feature attribute is
        // listed in ExcludedFeatures.
        IEnumerable<XElement> Included(XElement e, string name = null) => e.Elements().Where(x => (name == null || x.Name == name) && !context.ExcludedFeatures.Contains((string)x.Attribute("feature")));
        foreach (var assemblyNode in Included(document.Root, "assembly"))
        {
            // An assembly that does not resolve yields no types instead of failing.
            var types = context.Resolve((string)assemblyNode.Attribute("fullname"))?.MainModule.GetTypes().ToList() ?? new();
            var preserve = (string)assemblyNode.Attribute("preserve");
            // preserve="all", or no preserve attribute and no child elements, keeps every type.
            var all = preserve == "all" || preserve == null && !assemblyNode.HasElements;
            foreach (var type in types.Where(t => all || Included(assemblyNode, "namespace").Any(n => t.Namespace == (string)n.Attribute("fullname"))))
                context.MarkType(type, "link.xml");
            foreach (var typeNode in Included(assemblyNode, "type"))
            {
                // The star is a wildcard over the whole full name, e.g. "A.*" matches "A.B" and
                // the nested "A.B/C".
                var pattern = new Regex("^" + Regex.Escape((string)typeNode.Attribute("fullname")).Replace("\\*", ".*") + "$");
                var members = Included(typeNode).ToList();
                foreach (var type in types.Where(t => pattern.IsMatch(t.FullName)))
                {
                    // Without a preserve attribute, a type with no member children keeps
                    // everything and otherwise nothing. Parsing ignores case, and unknown values
                    // throw.
                    context.MarkType(type, "link.xml", Enum.Parse<TypePreserve>((string)typeNode.Attribute("preserve") ?? (members.Count == 0 ? "all" : "nothing"), true));
                    foreach (var node in members)
                        foreach (var member in Members(type).Where(m => m.GetType().Name.ToLower().StartsWith(node.Name.LocalName) && (m.Name == (string)node.Attribute("name") || m is MethodDefinition method && method.Signature() == (string)node.Attribute("signature"))))
                            context.Mark(member, type);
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

public class ResolveAssemblyDirectoryStep(NPath directory) : UnityStep
{
    protected override void Process()
    {
        // Only the top directory is searched, and the suffix match is case-sensitive.
        foreach (var file in Directory.GetFiles(directory.ToString()).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            new ResolveFromAssemblyStep(file, ResolveFromAssemblyStep.RootVisibility.Any).Process(Context);
    }
}

public class ResolveForDebuggerStep : UnityStep
{
    protected override void Process() => Context.MarkType(Context.CoreLibrary.MainModule.GetType("System.Diagnostics", "Debugger"), "debugger");
}

public class ResolveTestsStep : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        foreach (var member in type.Methods.Prepend<IMemberDefinition>(type).Where(m => m.CustomAttributes.Any(a => a.AttributeType.Namespace == "NUnit.Framework")))
            Context.Mark(member, "test");
    }
}

public class ResolveFromPreserveAttribute : UnityStep
{
    protected override void ProcessType(TypeDefinition type)
    {
        static bool Preserved(ICustomAttributeProvider p) => p.CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");
        var members = Members(type).Prepend(type);
        // The assembly-level attribute marks every type but none of its members.
        foreach (var member in members.Where(m => Preserved(m) || m == type && Preserved(type.Module.Assembly)))
            Context.Mark(member, "[Preserve]");
    }
}
