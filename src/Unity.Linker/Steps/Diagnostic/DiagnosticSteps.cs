using Mono.Cecil;
using Mono.Linker;
using NiceIO;

namespace Unity.Linker.Steps.Diagnostic;

public class CaptureInputSnapshot : UnityStep
{
    protected override void Process()
    {
        foreach (var file in InputFiles(Context))
            file.ToNPath().Copy(Context.SnapshotRunOutputDirectory.Combine("input", Path.GetFileName(file)));
    }

    internal static IEnumerable<string> InputFiles(LinkContext context) => context.GetAssemblies().Select(a => a.MainModule.FileName)
        .Concat(LinkerOptions.IncludeLinkXml?.Select(x => x.MakeAbsolute().ToString()) ?? Enumerable.Empty<string>());
}

public class BuildTestBundle : UnityStep
{
    readonly string[] _arguments;

    public BuildTestBundle(string[] arguments) => _arguments = arguments;

    protected override void Process()
    {
        var bundle = Context.SnapshotRunOutputDirectory.Combine("TestBundle");
        foreach (var file in CaptureInputSnapshot.InputFiles(Context))
            file.ToNPath().Copy(bundle.Combine(Path.GetFileName(file)));
        var arguments = (_arguments ?? Array.Empty<string>()).Select(argument =>
        {
            var value = argument.Split('=', 2)[^1];
            var moved = File.Exists(value) ? bundle.Combine(Path.GetFileName(value)).ToString() : Directory.Exists(value) ? bundle.ToString() : value;
            return argument.Substring(0, argument.Length - value.Length) + moved;
        });
        File.WriteAllLines(bundle.Combine("arguments.txt").ToString(), arguments);
    }
}

public class CaptureOutputSnapshot : UnityStep
{
    protected override void Process() => Context.OutputDirectory.ToNPath().Copy(Context.SnapshotRunOutputDirectory.Combine("output"));
}

public class ProcessSnapshots : UnityStep
{
    protected override void Process()
    {
        var run = Context.SnapshotRunOutputDirectory;
        foreach (var file in Directory.GetFiles(run.Combine("output").ToString()).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")).Select(Path.GetFileName))
        foreach (var side in new[] { "input", "output" })
        {
            var source = run.Combine(side, file).ToString();
            if (!File.Exists(source))
                continue;
            using var module = ModuleDefinition.ReadModule(source);
            var lines = module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions.Select(i => "    " + i).Prepend(m.FullName));
            File.WriteAllLines(run.Combine("ildump", side, Path.GetFileNameWithoutExtension(file) + ".il").EnsureParentDirectoryExists().ToString(), lines);
        }
        Console.WriteLine("peverify is not available on this machine: the IL dumps in {0} were not verified", run.Combine("ildump"));
    }
}
