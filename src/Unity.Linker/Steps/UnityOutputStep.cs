/*
 * Writes the link results. Copy assemblies are copied file for file, Link assemblies are rewritten
 * through Cecil, and any other action writes nothing. When PInvokesListFile is set, it also writes
 * a JSON list of module and entry point pairs for marked P/Invoke methods in Link or Copy
 * assemblies.
 */
using System.Text.Json;

namespace Unity.Linker.Steps;

public class UnityOutputStep : UnityStep
{
    protected override void Process()
    {
        Directory.CreateDirectory(Context.OutputDirectory);
        foreach (var assembly in Context.GetAssemblies())
        {
            var module = assembly.MainModule;
            var target = Path.Combine(Context.OutputDirectory, Path.GetFileName(module.FileName));
            var action = Annotations.Actions[assembly];
            if (action == AssemblyAction.Copy)
                File.Copy(module.FileName, target, true);
            if (action != AssemblyAction.Link)
                continue;
            // Sets the ILOnly module flag and clears ILLibrary before writing.
            module.Attributes = (module.Attributes | ModuleAttributes.ILOnly) & ~ModuleAttributes.ILLibrary;
            // Symbols are written only when symbol linking is requested and the module actually
            // has symbols.
            assembly.Write(target, new WriterParameters { WriteSymbols = Context.LinkSymbols && module.HasSymbols, DeterministicMvid = Context.DeterministicOutput });
            Context.LogMessage(MessageImportance.Normal, "Linked {0}", target);
        }
        if (Context.PInvokesListFile != null)
            File.WriteAllText(Context.PInvokesListFile, JsonSerializer.Serialize(Context.GetAssemblies().Where(a => Annotations.Actions[a] is AssemblyAction.Link or AssemblyAction.Copy)
                .SelectMany(a => a.MainModule.GetTypes()).SelectMany(t => t.Methods).Where(m => m.IsPInvokeImpl && Annotations.IsMarked(m))
                .Select(m => new { moduleName = m.PInvokeInfo.Module.Name, entryPoint = m.PInvokeInfo.EntryPoint }).Distinct()));
    }
}
