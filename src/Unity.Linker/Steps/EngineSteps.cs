/*
 * Handles engine assemblies. It loads UnityEngine and its module assemblies and marks members
 * tagged as needed by native code. When module stripping is on, it also marks types listed in
 * editor scene data and loads module dependency data. After linking, it writes back the names of
 * the engine modules that were not deleted. Windows metadata files are loaded as skipped. Every
 * `link.xml` embedded as a resource in an assembly is applied, and the resource is optionally
 * stripped.
 */
using System.Text.Json;
using System.Xml.Linq;
using Unity.Linker.Steps.Resolution;

namespace Unity.Linker.Steps;

public class SetupAndRegisterUnityEngineSteps : UnityStep
{
    protected override void Process()
    {
        if (!Context.IncludeUnityEngine)
            return;
        static bool Required(ICustomAttributeProvider p) => p.CustomAttributes.Any(a => a.AttributeType.Name is "RequiredByNativeCodeAttribute" or "UsedByNativeCodeAttribute");
        foreach (var file in SearchFiles("UnityEngine.dll").Concat(SearchFiles("UnityEngine.*Module.dll")))
        foreach (var type in Context.Load(file, Context.EnableEngineModuleStripping ? AssemblyAction.Link : Context.CoreAction).MainModule.GetTypes())
        {
            // With KeepOverloadsOfRequiredByNative, one tagged method keeps every method of the
            // same name. For example, tagging one of two `Foo` overloads keeps both. Repeats are
            // harmless because marking an already-marked item only records another reason.
            var methods = type.Methods.Where(Required).SelectMany(m => Context.KeepOverloadsOfRequiredByNative ? type.Methods.Where(o => o.Name == m.Name) : new[] { m });
            var members = Context.DisableRequiredByNativeForFieldsAndProperties ? methods : methods.Concat<IMemberDefinition>(type.Fields.Where(Required)).Concat(type.Properties.Where(Required));
            // The type itself is included only if it carries one of the attributes. The list is
            // materialized before marking starts.
            foreach (var member in members.Concat(new[] { type }.Where(Required)).ToList())
                Context.Mark(member, "required by native code");
        }
        // Scene data and module dependencies are read only when stripping is on and module support
        // is not disabled.
        if (!Context.EnableEngineModuleStripping || Context.DisableEngineModuleSupport)
            return;
        if (Context.EditorDataFile != null)
            foreach (var name in JsonDocument.Parse(File.ReadAllText((string)Context.EditorDataFile)).RootElement.GetProperty("typesInScenes").EnumerateArray())
                foreach (var type in Context.GetAssemblies().Select(a => a.MainModule.GetType(name.GetString())).Where(t => t != null))
                    Context.Mark(type, "types in scenes");
        if (Context.EngineModulesAssetFile != null)
            Context.EngineModuleDependencies = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText((string)Context.EngineModulesAssetFile));
    }
}

public class LinkerToEditorDataGenerationStep : UnityStep
{
    protected override void Process()
    {
        if (!Context.EnableEngineModuleStripping)
            return;
        // The result is sorted and written as an object with a single `modules` array.
        var modules = Context.GetAssemblies().Where(a => Annotations.Actions[a] != AssemblyAction.Delete).Select(a => a.Name.Name)
            .Where(n => n.StartsWith("UnityEngine.") && n.EndsWith("Module")).Order();
        File.WriteAllText(Path.Combine(Context.OutputDirectory, "UnityLinkerToEditorData.json"), JsonSerializer.Serialize(new { modules }));
    }
}

public class WindowsRuntimeSupportStep : UnityStep
{
    protected override void Process()
    {
        foreach (var file in SearchFiles("*.winmd"))
            Context.Load(file, AssemblyAction.Skip);
    }
}

public class UnityBlacklistStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        // The list is copied first because resources are removed from the collection inside the
        // loop.
        foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith("link.xml")).ToList())
        {
            using (var stream = resource.GetResourceStream())
                UnityResolveFromXmlStep.ProcessXml(Context, XDocument.Load(stream));
            if (Context.StripResources)
                assembly.MainModule.Resources.Remove(resource);
        }
    }
}
