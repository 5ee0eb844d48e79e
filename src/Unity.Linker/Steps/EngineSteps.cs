using System.Text.Json;
using Mono.Cecil;
using Mono.Linker;

namespace Unity.Linker.Steps;

public class SetupAndRegisterUnityEngineSteps : UnityStep
{
    protected override void Process()
    {
        if (!Context.IncludeUnityEngine)
            return;
        static bool RequiredByNative(ICustomAttributeProvider p) =>
            p.CustomAttributes.Any(a => a.AttributeType.Name is "RequiredByNativeCodeAttribute" or "UsedByNativeCodeAttribute");
        var files = Context.Resolver.GetSearchDirectories().Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "UnityEngine.dll").Concat(Directory.GetFiles(d, "UnityEngine.*Module.dll")));
        foreach (var file in files)
        {
            var assembly = Context.Load(file, Context.EnableEngineModuleStripping ? AssemblyAction.Link : Context.CoreAction);
            foreach (var type in assembly.MainModule.GetTypes())
            {
                if (RequiredByNative(type))
                    Context.Mark(type, "required by native code");
                foreach (var method in type.Methods.Where(RequiredByNative).ToList())
                    foreach (var kept in Context.KeepOverloadsOfRequiredByNative ? type.Methods.Where(m => m.Name == method.Name) : new[] { method })
                        Context.Mark(kept, "required by native code");
                if (!Context.DisableRequiredByNativeForFieldsAndProperties)
                    foreach (var member in type.Fields.Concat<IMemberDefinition>(type.Properties).Where(RequiredByNative))
                        Context.Mark(member, "required by native code");
            }
        }
        if (!Context.EnableEngineModuleStripping || Context.DisableEngineModuleSupport)
            return;
        if (Context.EditorDataFile != null)
        {
            using var editorData = JsonDocument.Parse(File.ReadAllText(Context.EditorDataFile.ToString()));
            foreach (var name in editorData.RootElement.GetProperty("typesInScenes").EnumerateArray().Select(e => e.GetString()))
                foreach (var type in Context.GetAssemblies().Select(a => a.MainModule.GetType(name)).Where(t => t != null))
                    Context.Mark(type, "types in scenes");
        }
        if (Context.EngineModulesAssetFile != null)
            Context.EngineModuleDependencies = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Context.EngineModulesAssetFile.ToString()));
    }
}

public class LinkerToEditorDataGenerationStep : UnityStep
{
    protected override void Process()
    {
        if (!Context.EnableEngineModuleStripping)
            return;
        var modules = Context.GetAssemblies().Where(a => Context.Annotations.GetAction(a) != AssemblyAction.Delete).Select(a => a.Name.Name)
            .Where(n => n.StartsWith("UnityEngine.") && n.EndsWith("Module")).OrderBy(n => n);
        Directory.CreateDirectory(Context.OutputDirectory);
        File.WriteAllText(Path.Combine(Context.OutputDirectory, "UnityLinkerToEditorData.json"), JsonSerializer.Serialize(new { modules }));
    }
}

// Windows Runtime metadata is loaded so that references to it resolve, and never linked.
public class WindowsRuntimeSupportStep : UnityStep
{
    protected override void Process()
    {
        foreach (var file in Context.Resolver.GetSearchDirectories().Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.winmd")))
            Context.Load(file, AssemblyAction.Skip);
    }
}

public class UnityBlacklistStep : UnityStep
{
    protected override void ProcessAssembly(AssemblyDefinition assembly)
    {
        foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith("link.xml")).ToList())
        {
            using (var stream = resource.GetResourceStream())
                Resolution.UnityResolveFromXmlStep.ProcessXml(Context, System.Xml.Linq.XDocument.Load(stream));
            if (Context.StripResources)
                assembly.MainModule.Resources.Remove(resource);
        }
    }
}
