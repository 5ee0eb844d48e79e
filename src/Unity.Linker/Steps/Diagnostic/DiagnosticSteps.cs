/*
 * Pipeline steps that capture the linker's inputs and outputs under the snapshot run directory.
 * Input capture copies each loaded assembly file and each included link XML file into a named
 * subfolder. The test-bundle step reuses that copy and writes its arguments rewritten to point at
 * the copies. Output capture copies the whole output directory. ProcessSnapshots then writes a
 * text IL dump for each output dll and, where one exists, its input counterpart.
 */
namespace Unity.Linker.Steps.Diagnostic;

public class CaptureInputSnapshot : UnityStep
{
    protected override void Process() => Copy(Context, "input");

    internal static NPath Copy(UnityLinkContext context, string folder)
    {
        var target = context.SnapshotRunOutputDirectory.Combine(folder);
        // Files are taken from each assembly's main module path plus the absolute link XML paths,
        // or none when that option is null. Each is copied under its bare file name.
        foreach (var file in context.GetAssemblies().Select(a => a.MainModule.FileName).Concat(LinkerOptions.IncludeLinkXml?.Select(x => (string)x.MakeAbsolute()) ?? []))
            file.ToNPath().Copy(target.Combine(Path.GetFileName(file)));
        return target;
    }
}

public class BuildTestBundle(string[] arguments) : UnityStep
{
    protected override void Process()
    {
        var bundle = CaptureInputSnapshot.Copy(Context, "TestBundle");
        File.WriteAllLines(bundle.Combine("arguments.txt").ToString(), (arguments ?? []).Select(argument =>
        {
            // Split at the first '=' only, and [^1] takes the text after it, or the whole argument
            // when there is no '='. For example, --out=dir gives dir, and the Substring below
            // keeps the --out= prefix in front of the replacement.
            var value = argument.Split('=', 2)[^1];
            var moved = File.Exists(value) ? bundle.Combine(Path.GetFileName(value)).ToString() : Directory.Exists(value) ? bundle.ToString() : value;
            return argument.Substring(0, argument.Length - value.Length) + moved;
        }));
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
        // Only dlls present in the output folder drive the loop. An input dump is written only
        // when an input file of the same name exists.
        foreach (var file in Directory.GetFiles(run.Combine("output").ToString(), "*.dll").Select(Path.GetFileName))
        foreach (var side in new[] { "input", "output" }.Where(s => run.Combine(s, file).Exists()))
        {
            using var module = ModuleDefinition.ReadModule(run.Combine(side, file).ToString());
            // Each method with a body is written as its full name followed by one line per
            // instruction, indented four spaces.
            File.WriteAllLines(run.Combine("ildump", side, Path.ChangeExtension(file, ".il")).EnsureParentDirectoryExists().ToString(),
                module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions.Select(i => "    " + i).Prepend(m.FullName)));
        }
        Console.WriteLine("peverify is not available here: {0} is not verified", run.Combine("ildump"));
    }
}
