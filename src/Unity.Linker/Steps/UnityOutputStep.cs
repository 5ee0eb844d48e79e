using System.Text.Json;
using Mono.Cecil;
using Mono.Linker;

namespace Unity.Linker.Steps;

public class UnityOutputStep : UnityStep
{
    protected override void Process()
    {
        Directory.CreateDirectory(Context.OutputDirectory);
        foreach (var assembly in Context.GetAssemblies())
        {
            var target = Path.Combine(Context.OutputDirectory, Path.GetFileName(assembly.MainModule.FileName));
            var action = Context.Annotations.GetAction(assembly);
            if (action == AssemblyAction.Link)
            {
                // ReadyToRun code of framework assemblies is dropped: only the IL is written.
                assembly.MainModule.Attributes = (assembly.MainModule.Attributes | ModuleAttributes.ILOnly) & ~ModuleAttributes.ILLibrary;
                assembly.Write(target, new WriterParameters { WriteSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols, DeterministicMvid = Context.DeterministicOutput });
            }
            else if (action == AssemblyAction.Copy)
                File.Copy(assembly.MainModule.FileName, target, true);
            else
                continue;
            Context.LogMessage(MessageImportance.Normal, "{0} {1}", action == AssemblyAction.Link ? "Linked" : "Copied", target);
        }
        if (Context.PInvokesListFile == null)
            return;
        var pinvokes = Context.GetAssemblies().Where(a => Context.Annotations.GetAction(a) is AssemblyAction.Link or AssemblyAction.Copy)
            .SelectMany(a => a.MainModule.GetTypes()).SelectMany(t => t.Methods)
            .Where(m => m.IsPInvokeImpl && m.PInvokeInfo != null && Context.Annotations.IsMarked(m))
            .Select(m => new { moduleName = m.PInvokeInfo.Module.Name, entryPoint = m.PInvokeInfo.EntryPoint }).Distinct();
        File.WriteAllText(Context.PInvokesListFile, JsonSerializer.Serialize(pinvokes));
    }
}
