/*
 * Two ILogger sinks. One prints to the console only messages at or above its threshold importance.
 * The other ignores importance and appends each formatted message to linker.log in the diagnostics
 * directory, creating the directory first.
 */
namespace Unity.Linker.Logging;

public class FilteredLogger(MessageImportance importance) : ILogger
{
    public void LogMessage(MessageImportance messageImportance, string format, params object[] args)
    {
        if (messageImportance >= importance)
            Console.WriteLine(format, args);
    }
}

public class DiagnosticLogger(UnityLinkContext context) : ILogger
{
    public void LogMessage(MessageImportance importance, string format, params object[] args) =>
        File.AppendAllText(context.DiagnosticsOutputDirectory.Combine("linker.log").EnsureParentDirectoryExists().ToString(), string.Format(format, args) + Environment.NewLine);
}
