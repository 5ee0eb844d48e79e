namespace Unity.Linker.Steps.Diagnostic.Reports;

public class EarlyReportGenerationStep : UnityStep
{
    readonly string[] _arguments;

    public EarlyReportGenerationStep(string[] arguments) => _arguments = arguments;

    protected override void Process()
    {
        WriteReport("arguments.txt", _arguments ?? Array.Empty<string>());
        WriteReport("inputs.txt", Context.GetAssemblies().Select(a => $"{a.Name.Name} {Context.Annotations.GetAction(a)} {a.MainModule.FileName}"));
    }
}

public class BeforeMarkReportGenerationStep : UnityStep
{
    protected override void Process() => WriteReport("roots.txt", Context.Annotations.Marked.Select(m => m.ToString()));
}

public class ReportGenerationStep : UnityStep
{
    protected override void Process() => WriteReport("report.txt", Context.GetAssemblies().SelectMany(a =>
        Context.Removed.GetValueOrDefault(a, new List<string>()).Select(r => "    removed " + r).Prepend($"{a.Name.Name}: {Context.Annotations.GetAction(a)}")));
}
