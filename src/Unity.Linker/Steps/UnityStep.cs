/*
 * Base class for the Unity linker steps. It exposes the context as UnityLinkContext and lists a
 * type's methods, fields, properties and events. It finds files matching a pattern in the
 * resolver's search directories that exist, and writes report files only when reports are enabled.
 */
namespace Unity.Linker.Steps;

public abstract class UnityStep : BaseStep
{
    protected new UnityLinkContext Context => (UnityLinkContext)base.Context;

    protected static IEnumerable<IMemberDefinition> Members(TypeDefinition type) => type.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).Concat(type.Events);

    protected IEnumerable<string> SearchFiles(string pattern) => Context.Resolver.GetSearchDirectories().Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, pattern));

    protected void WriteReport(string fileName, IEnumerable<string> lines)
    {
        if (LinkerOptions.EnableReport)
            File.WriteAllLines(Context.DiagnosticsOutputDirectory.Combine(fileName).EnsureParentDirectoryExists().ToString(), lines);
    }
}
