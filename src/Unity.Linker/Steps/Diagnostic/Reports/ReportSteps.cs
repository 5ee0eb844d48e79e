/*
 * Diagnostic steps that write text reports through WriteReport. Early on they record the raw
 * arguments and each assembly's name, action and file, and before marking the marked roots. The
 * last report lists each assembly's action followed by the member names the sweep step recorded in
 * Context.Removed.
 */
namespace Unity.Linker.Steps.Diagnostic.Reports;

public class EarlyReportGenerationStep(string[] arguments) : UnityStep
{
    protected override void Process()
    {
        WriteReport("arguments.txt", arguments ?? []);
        WriteReport("inputs.txt", Context.GetAssemblies().Select(a => $"{a.Name.Name} {Annotations.Actions[a]} {a.MainModule.FileName}"));
    }
}

public class BeforeMarkReportGenerationStep : UnityStep
{
    protected override void Process() => WriteReport("roots.txt", Annotations.Marked.Select(m => m.ToString()));
}

public class ReportGenerationStep : UnityStep
{
    protected override void Process() => WriteReport("report.txt", Context.GetAssemblies().SelectMany(a =>
        Context.Removed.GetValueOrDefault(a, []).Select(r => "    removed " + r).Prepend($"{a.Name.Name}: {Annotations.Actions[a]}")));
}
