// Stand-in for Unity.Options, Unity's command line option parser.
using System.Collections;
using System.Reflection;
using NiceIO;

namespace Unity.Options;

[AttributeUsage(AttributeTargets.Class)]
public class ProgramOptionsAttribute : Attribute { }

public class HelpDetailsAttribute : Attribute
{
    public readonly string Details;
    public HelpDetailsAttribute(string details) => Details = details;
}

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class OptionAliasAttribute : Attribute
{
    public readonly string Alias;
    public OptionAliasAttribute(string alias) => Alias = alias;
}

public class HideFromHelpAttribute : Attribute { }

public static class OptionsFormatter
{
    public static string NameFor<T>(string fieldName) => Dashed(Kebab(fieldName));
    internal static string Kebab(string name) => string.Concat(name.Select((c, i) => (i > 0 && char.IsUpper(c) ? "-" : "") + char.ToLowerInvariant(c)));
    internal static string Dashed(string name) => (name.Length == 1 ? "-" : "--") + name;
}

public static class OptionsParser
{
    public static bool HelpRequested(string[] args) => args.Contains("--help") || args.Contains("-h");

    static IEnumerable<FieldInfo> Options(Assembly assembly) => assembly.GetTypes()
        .Where(t => t.IsDefined(typeof(ProgramOptionsAttribute)))
        .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));

    static IEnumerable<string> Names(FieldInfo field) => field.GetCustomAttributes<OptionAliasAttribute>()
        .Select(a => a.Alias).Prepend(OptionsFormatter.Kebab(field.Name)).Select(OptionsFormatter.Dashed);

    public static void DisplayHelp(Assembly assembly, bool includeHidden)
    {
        foreach (var field in Options(assembly).Where(f => includeHidden || !f.IsDefined(typeof(HideFromHelpAttribute))))
            Console.WriteLine("{0,-44} {1}", string.Join(", ", Names(field)), field.GetCustomAttribute<HelpDetailsAttribute>()?.Details);
    }

    public static string[] Prepare(string[] args, Assembly assembly, bool includeHidden, Func<Type, string, object> customParser)
    {
        var options = Options(assembly).ToList();
        var left = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            var parts = args[i].Split('=', 2);
            var field = options.FirstOrDefault(f => Names(f).Contains(parts[0]));
            if (field == null)
            {
                left.Add(args[i]);
                continue;
            }
            var value = parts.Length > 1 ? parts[1] : field.FieldType == typeof(bool) ? "true" : i + 1 < args.Length ? args[++i] : null;
            field.SetValue(null, Parse(field.FieldType, value, field.GetValue(null), customParser));
        }
        return left.ToArray();
    }

    static object Parse(Type type, string value, object current, Func<Type, string, object> customParser)
    {
        var element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
        if (element != null)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (var item in ((IEnumerable)current ?? list).Cast<object>().ToList())
                list.Add(item);
            foreach (var item in SplitValues(value))
                list.Add(Parse(element, item, null, customParser));
            if (!type.IsArray)
                return list;
            var array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
        if (type == typeof(string)) return value;
        if (type == typeof(bool)) return bool.Parse(value);
        if (type == typeof(NPath)) return new NPath(value);
        if (type.IsEnum) return Enum.Parse(type, value, true);
        return customParser(type, value);
    }

    // A value is a comma separated list, but `Type,File.dll` (a step and the assembly that holds it) stays one value.
    static List<string> SplitValues(string value)
    {
        static bool IsAssemblyFile(string s) => s.EndsWith(".dll") || s.EndsWith(".exe");
        var values = new List<string>();
        foreach (var part in value.Split(','))
        {
            if (values.Count > 0 && IsAssemblyFile(part) && !IsAssemblyFile(values[^1]))
                values[^1] += "," + part;
            else
                values.Add(part);
        }
        return values;
    }
}
