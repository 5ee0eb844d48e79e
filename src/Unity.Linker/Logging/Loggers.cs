using Mono.Linker;

namespace Unity.Linker.Logging;

public class FilteredLogger : ILogger
{
    readonly MessageImportance _importance;

    public FilteredLogger(MessageImportance importance) => _importance = importance;

    public void LogMessage(MessageImportance importance, string format, params object[] args)
    {
        if (importance >= _importance)
            Console.WriteLine(format, args);
    }
}

public class DiagnosticLogger : ILogger
{
    readonly UnityLinkContext _context;

    public DiagnosticLogger(UnityLinkContext context) => _context = context;

    public void LogMessage(MessageImportance importance, string format, params object[] args)
    {
        var log = _context.DiagnosticsOutputDirectory.Combine("linker.log").EnsureParentDirectoryExists();
        File.AppendAllText(log.ToString(), string.Format(format, args) + Environment.NewLine);
    }
}
