// Stand-in for Unity.Options, Unity's command line option parser.
using System.Collections;
using System.Reflection;
using NiceIO;

namespace Unity.Options;

/// <summary>
/// Options are the public static fields of types marked ProgramOptions, named by dashing the field
/// name's words (DisablePreserveFeature gives --disable-preserve-feature) or by aliases. Prepare
/// assigns matching arguments through Parse and returns the rest, and list values are appended
/// after the field's current items.
/// </summary>
public class ProgramOptionsAttribute : Attribute { }

public class HelpDetailsAttribute(string details) : Attribute { public readonly string Details = details; }

public class OptionAliasAttribute(string alias) : Attribute { public readonly string Alias = alias; }

public class HideFromHelpAttribute : Attribute { }

public static class OptionsFormatter
{
    public static string NameFor<T>(string fieldName) => Dashed(string.Concat(fieldName.Select((c, i) => (i > 0 && char.IsUpper(c) ? "-" : "") + char.ToLowerInvariant(c))));
    internal static string Dashed(string name) => (name.Length == 1 ? "-" : "--") + name;
}

public static class OptionsParser
{
    public static bool HelpRequested(string[] args) => args.Contains("--help") || args.Contains("-h");

    static IEnumerable<FieldInfo> Options(Assembly assembly) => assembly.GetTypes()
        .Where(t => t.IsDefined(typeof(ProgramOptionsAttribute))).SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));

    static IEnumerable<string> Names(FieldInfo field) => field.GetCustomAttributes<OptionAliasAttribute>()
        .Select(a => OptionsFormatter.Dashed(a.Alias)).Prepend(OptionsFormatter.NameFor<object>(field.Name));

    public static void DisplayHelp(Assembly assembly, bool includeHidden)
    {
        foreach (var field in Options(assembly).Where(f => includeHidden || !f.IsDefined(typeof(HideFromHelpAttribute))))
            Console.WriteLine("{0,-44} {1}", string.Join(", ", Names(field)), field.GetCustomAttribute<HelpDetailsAttribute>()?.Details);
    }

    public static string[] Prepare(string[] args, Assembly assembly, bool includeHidden, Func<Type, string, object> customParser)
    {
        var options = Options(assembly).ToList();
        List<string> left = [];
        for (int i = 0; i < args.Length; i++)
        {
            var parts = args[i].Split('=', 2);
            var field = options.FirstOrDefault(f => Names(f).Contains(parts[0]));
            if (field == null)
                left.Add(args[i]);
            else
                field.SetValue(null, Parse(field.FieldType, parts.Length > 1 ? parts[1] : field.FieldType == typeof(bool) ? "true" : args[++i], field.GetValue(null), customParser));
        }
        return left.ToArray();
    }

    static object Parse(Type type, string value, object current, Func<Type, string, object> customParser)
    {
        var element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
        if (element == null)
            return type == typeof(string) ? value : type == typeof(bool) ? bool.Parse(value) : type == typeof(NPath) ? new NPath(value)
                : type.IsEnum ? Enum.Parse(type, value, true) : customParser(type, value);
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
        foreach (var item in ((IEnumerable)current ?? list).Cast<object>().ToList())
            list.Add(item);
        string previous = null;
        foreach (var part in value.Split(','))
        {
            // A comma part ending in .dll rejoins the previous part when that part does not end in
            // .dll, so "a,b.dll" yields one item.
            if (previous != null && part.EndsWith(".dll") && !previous.EndsWith(".dll"))
                list[^1] = Parse(element, previous += "," + part, null, customParser);
            else
                list.Add(Parse(element, previous = part, null, customParser));
        }
        return type.IsArray ? ((dynamic)list).ToArray() : list;
    }
}
