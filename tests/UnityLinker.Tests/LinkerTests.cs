/*
 * Runs the linker driver in-process on the built TestApp against the running framework directory,
 * then reads the output with Cecil to check which types, members, attributes and IL instructions
 * survive. Some tests also start linked programs with dotnet and compare their printed line. Tests
 * change Console.Out, environment variables and static linker options, so parallel runs are turned
 * off.
 */
using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Linker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LinkerTests
{
    /// <summary>
    /// Static initializers run in textual order, so App and Framework are set before Default links
    /// the app once with no extra options for tests to compare against.
    /// </summary>
    static readonly string Bin = AppContext.BaseDirectory, App = Bin + "TestApp.dll",
        Framework = Path.GetDirectoryName(typeof(object).Assembly.Location), Printed = "9 square hello True 8 False 2", Default = Link("");

    /// <summary>
    /// Each call makes a new folder and ends it with a slash, so file names append directly.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory().FullName + "/";

    static string Link(string args, string roots = null, ILogger logger = null)
    {
        var output = Temp();
        // Without roots this builds "-a {App} {args} -d {Framework} -o {output}" and splits it on
        // spaces, so empty args vanish and no path may contain a space.
        new UnityDriver($"{roots ?? "-a " + App} {args} -d {Framework} -o {output}".Split(' ', StringSplitOptions.RemoveEmptyEntries)).RunDriverWithoutErrorHandling(logger);
        return output;
    }

    /// <summary>
    /// For each type, emits its methods, fields, properties and the type itself as lines:
    /// "Name[Attribute" per attribute, then the full name, then each method's IL instructions. This
    /// is why tests can match "Run[SecurityCritical" or "Hi()\nIL_0000: ...".
    /// </summary>
    static string Dump(string output, string assembly = "TestApp") =>
        string.Join("\n", ModuleDefinition.ReadModule(output + assembly + ".dll").GetTypes().SelectMany(t => t.Methods.Concat<IMemberDefinition>(t.Fields).Concat(t.Properties).Append(t)).SelectMany(m => m.CustomAttributes
            .Select(a => m.Name + "[" + a.AttributeType.Name).Append(m.FullName).Concat((m as MethodDefinition)?.Body?.Instructions.Select(i => i + "") ?? [])));

    static void Has(string text, params string[] parts)
    {
        foreach (var part in parts)
            Assert.Contains(part, text);
    }

    /// <summary>
    /// Uses TestApp's runtimeconfig, so a linked copy in any folder runs on the same runtime;
    /// returns trimmed standard output.
    /// </summary>
    static string Start(string program, string args = "") => Process.Start(new ProcessStartInfo("dotnet",
        $"exec --runtimeconfig {Bin}TestApp.runtimeconfig.json {program} {args}") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd().Trim();

    /// <summary>
    /// Console output stays redirected afterwards; an ArgumentException yields its message instead
    /// of the captured text.
    /// </summary>
    static string Capture(Action action)
    {
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); } catch (ArgumentException e) { return e.Message; }
        return writer + "";
    }

    static string Write(string text, string name = "link.xml")
    {
        // Single quotes become double quotes, so XML and JSON can be written inline in C# strings.
        File.WriteAllText(name = Temp() + name, text.Replace('\'', '"'));
        return name;
    }

    static string Compile(string file, string source, params string[] references)
    {
        // References every framework assembly plus any given path and asserts that emitting
        // succeeds.
        Assert.True(CSharpCompilation.Create(Path.GetFileNameWithoutExtension(file), [CSharpSyntaxTree.ParseText(source)], Directory.GetFiles(Framework, "*.dll")
            .Concat(references).Select(r => MetadataReference.CreateFromFile(r)), new(OutputKind.DynamicallyLinkedLibrary)).Emit(file).Success);
        return file;
    }

    /// <summary>
    /// Each case must make setup return false: no arguments print help listing "--search-directory,
    /// -d", an unknown flag is echoed, and "-g" mentions --new-mvid.
    /// </summary>
    [Theory]
    [InlineData("", "--search-directory, -d")]
    [InlineData("--bogus", "--bogus")]
    [InlineData("-g x", "--new-mvid")]
    public void Help_unknown_and_legacy_arguments_stop_the_run(string args, string message) =>
        Assert.Contains(message, Capture(() => Assert.False(LinkerOptions.InitAndSetup(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)))));

    [Fact]
    public void Version_is_printed() => Assert.StartsWith("Unity CIL Linker Version", Start(Bin + "UnityLinker.dll", "-v"));

    [Fact]
    public void Presets_and_profiles_set_what_they_imply()
    {
        LinkerOptions.InitAndSetup("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp --rule-set=experimental --platform=webgl".Split(' '));
        // The preset, profile, runtime, rule set and platform together must disable exactly these
        // four features in this order.
        Assert.Equal("remoting sre com etw", string.Join(" ", LinkerOptions.DisablePreserveFeature));
        var profiles = Temp();
        // The stub profile reads this variable whenever it lists directories, so the unityaot
        // descriptor below is picked up.
        Environment.SetEnvironmentVariable("UNITYLINKER_PROFILES_DIR", profiles);
        File.WriteAllText(Directory.CreateDirectory(profiles + "unityaot/descriptors") + "/x.xml",
            "<linker><assembly fullname='TestLib'><type fullname='TestLib.Internal' /></assembly></linker>");
        // The descriptor roots TestLib.Internal, which must appear in the linked TestLib.
        Assert.Contains("Internal", Dump(Link("--dotnetprofile=unityaot --include-profile-search-dirs --include-profile-descriptors"), "TestLib"));
    }

    [Fact]
    public void Pauses_wait_until_the_file_is_deleted()
    {
        var output = Temp();
        var run = Task.Run(() => new UnityDriver(["-a", App, "-d", Framework, "-o", output, "--enable-pause"]).RunDriverWithoutErrorHandling());
        // Polls every 50 ms until the paused driver writes the file; deleting it lets the run
        // finish.
        while (!File.Exists(output + "DeleteToResume.txt"))
            Thread.Sleep(50);
        File.Delete(output + "DeleteToResume.txt");
        run.Wait();
    }

    [Fact]
    public void A_program_keeps_what_it_uses_overrides_and_implementations_and_still_runs()
    {
        Has(Dump(Default), "Square::Area", "Square::Name", "InArray", "Mods::Init");
        Assert.DoesNotMatch("Square::Unused|UnusedType", Dump(Default));
        // The default output must still print exactly the same line as the unlinked program.
        Assert.Equal(Printed, Start(Default + "TestApp.dll"));
        Assert.Contains("Linked", Capture(() => Link("--verbose", null, new Unity.Linker.Logging.FilteredLogger(MessageImportance.Normal))));
    }

    [Fact]
    public void Roots_come_from_link_xml_attributes_and_tests()
    {
        // Wild1 keeps only fields, Wild2 is matched by wildcard, Members keeps M(String) and P,
        // and the namespace's com feature is disabled, so InNs goes.
        var dump = Dump(Link("--disable-preserve-feature=com -x " + Write("<linker><assembly fullname='TestLib'><type fullname='TestLib.Wild1' preserve='fields' />"
            + "<type fullname='Test*.Wild2' /><type fullname='TestLib.Members'><method signature='System.Void M(System.String)' /><property name='P' /></type>"
            + "<namespace fullname='TestLib.Ns' feature='com' /></assembly></linker>")), "TestLib");
        Has(dump, "Wild1::X", "Wild2::.ctor", "Embedded", "M(System.String)", "get_P");
        Assert.DoesNotMatch("Wild1::.ctor|M.System.Int32|InNs", dump);
        // These come from the Preserve attribute, PreserveDependency("Depended") on Main, and the
        // Test attribute.
        Has(Dump(Default), "Preserved", "Program::Depended", "Program::Test");
    }

    [Fact]
    public void I18n_assemblies_and_calendars_are_kept()
    {
        var dir = Temp();
        Compile(dir + "I18N.CJK.dll", "class C { }");
        // "-l cjk" keeps the I18N.CJK assembly found in dir, and the report's roots list must name
        // JapaneseCalendar.
        var output = Link($"-d {dir} -l cjk --enable-report");
        Assert.True(File.Exists(output + "I18N.CJK.dll"));
        Assert.Contains("System.Globalization.JapaneseCalendar\n", File.ReadAllText(output + "UnityLinker_Diagnostics/roots.txt"));
    }

    /// <summary>
    /// Each option must keep something that the default link strips or rewrites; for example, with
    /// etw disabled, Log.Write's body is just ret.
    /// </summary>
    [Theory]
    [InlineData("--no-sweep", "UnusedType")]
    [InlineData("--keep-debug-members", "get_Label")]
    [InlineData("--enable-improved-reflection", "\nReflected\n")]
    [InlineData("--disable-strip-security", "Run[SecurityCritical")]
    [InlineData("--disable-opt=ipconstprop", "Program::Dead")]
    [InlineData("--disable-preserve-feature=etw", "Write(System.Int32)\nIL_0000: ret")]
    public void Options_change_what_is_kept_and_rewritten(string option, string expected)
    {
        Assert.Contains(expected, Dump(Link(option)));
        Assert.DoesNotContain(expected, Dump(Default));
    }

    [Theory]
    [InlineData("--enable-report", "UnityLinker_Diagnostics/report.txt", "TestApp: Link")]
    [InlineData("--dump-dependencies --dependencies-file=deps.xml", "deps.xml", "<edge b=\"entry point\"")]
    [InlineData("--enable-profiling", "UnityLinker_Diagnostics/profile.json", "\"UnityMarkStep\"")]
    public void Reports_dependencies_and_profiles_are_written(string options, string file, string content) =>
        Assert.Contains(content, File.ReadAllText(Link(options) + file));

    [Fact]
    public void Snapshots_copy_inputs_and_outputs()
    {
        var snapshots = Temp();
        // Capture returns the console text, which must mention peverify, and each snapshot folder
        // must hold an input copy of TestApp.
        Assert.Contains("peverify", Capture(() => Link($"--enable-snapshot --snapshot-out={snapshots} --build-test-bundle --enable-ildump")));
        Assert.True(File.Exists(Directory.GetDirectories(snapshots)[0] + "/input/TestApp.dll"));
    }

    [Fact]
    public void The_engine_keeps_what_native_code_and_scenes_need()
    {
        var dir = Temp();
        // Compile returns its file path, so UnityEngine.dll is built first and passed in as Game's
        // reference.
        Compile(dir + "Game.dll", "class Behaviour : UnityEngine.Object { } class Plain { }", Compile(dir + "UnityEngine.dll", "namespace UnityEngine { public class Object { } "
            + "class RequiredByNativeCodeAttribute : System.Attribute { } class Native { [RequiredByNativeCode] void Call() { } void Unused() { } } }"));
        foreach (var module in new[] { "Core", "Physics", "Audio" })
            Compile($"{dir}UnityEngine.{module}Module.dll", $"class {module} {{ }}");
        // PhysicsModule depends on CoreModule, and scenes use Physics, so the written module list
        // must be Core then Physics, without Audio.
        var output = Link($"-d {dir} --include-unity-engine --enable-engine-module-stripping --unity-root-strategy=LessConservative --engine-modules-asset-file="
            + Write("{'UnityEngine.PhysicsModule': ['UnityEngine.CoreModule']}", "m.json") + " --editor-data-file=" + Write("{'typesInScenes': ['Physics']}", "e.json"),
            $"--include-unity-root-assembly {dir}Game.dll");
        var dump = Dump(output, "UnityEngine") + Dump(output, "Game");
        // [^$]* matches any character including newlines, so Native::Call from the UnityEngine
        // dump must precede Behaviour from the Game dump.
        Assert.Matches("Native::Call[^$]*Behaviour", dump);
        Assert.DoesNotMatch("Unused|Plain", dump);
        Assert.Equal("{\"modules\":[\"UnityEngine.CoreModule\",\"UnityEngine.PhysicsModule\"]}", File.ReadAllText(output + "UnityLinkerToEditorData.json"));
    }

    [Fact]
    public void Windows_runtime_metadata_resolves_and_is_not_written()
    {
        var dir = Temp();
        Compile(dir + "WinApp.dll", "public class UsesWinRT { public Windows.Uri Field; }", Compile(dir + "Windows.winmd", "namespace Windows { public class Uri { } }"));
        // Only WinApp.dll may be written; Windows.winmd is used for resolving but is not copied.
        Assert.Equal(["WinApp.dll"], Directory.GetFiles(Link("-d " + dir, $"-a {dir}WinApp.dll"), "Win*").Select(Path.GetFileName));
    }

    [Fact]
    public void Bodies_are_rewritten()
    {
        // Never is never constructed, and the test expects Hi's body to start with a
        // NotSupportedException throw.
        Assert.Contains("Never::Hi()\nIL_0000: newobj System.Void System.NotSupportedException", Dump(Default));
        // The substitution stubs Two to return 5, so its body begins by loading 5.
        Assert.Contains("Two()\nIL_0000: ldc.i4 5", Dump(Link("--substitutions=" + Write("<linker><assembly fullname='TestApp'><type fullname='Mods'>"
            + "<method signature='System.Int32 Two()' body='stub' value='5' /></type></assembly></linker>"))));
        Assert.True(File.Exists(Link("--link-symbols") + "TestApp.pdb"));
    }

    [Theory]
    [InlineData(1, 20)]
    [InlineData(0, 10)]
    public void Constant_branches_are_folded_and_dead_code_removed(int condition, int returned)
    {
        // Builds M: push condition; if true jump to "push 20; ret", else "push 10; ret". Folding
        // must also drop the condition's load, because Single needs exactly one ldc.i4: 1 leaves
        // 20 and 0 leaves 10.
        var il = new MethodDefinition("M", 0, new TypeReference("", "", null, null)).Body.GetILProcessor();
        var target = il.Create(OpCodes.Ldc_I4, 20);
        il.Emit(OpCodes.Ldc_I4, condition);
        il.Emit(OpCodes.Brtrue, target);
        il.Emit(OpCodes.Ldc_I4, 10);
        il.Emit(OpCodes.Ret);
        il.Append(target);
        il.Emit(OpCodes.Ret);
        RemoveUnreachableBlocksStep.FoldBranches(il.Body, false);
        Assert.Equal(returned, il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldc_I4).Operand);
    }

    [Fact]
    public void Experimental_rule_set_rewrites_and_the_program_still_runs()
    {
        var output = Link("--use-dots-options --dotnetprofile=unitytiny --rule-set=experimental --platform=LinuxDesktop --architecture=x64 --enable-feature=ArchitectureFixing --allow-visibility-changes");
        // These names cover IntPtr.Size, the separator check, the small methods, Box's accessors,
        // the == compare and the try/finally, and the output must still print Printed.
        Assert.DoesNotMatch("get_Size|DirectorySeparatorChar|Two|Empty|_V|ceq|endfinally", Dump(output));
        Assert.Equal(Printed, Start(output + "TestApp.dll"));
    }

    [Theory]
    [InlineData("ConstantCompareReduction", "ldc.i4.s 30", true)]
    [InlineData("Inlining,ConstantCompareReduction", "ldc.i4.s 30", false)]
    [InlineData("InlineGetters", "get_V", true)]
    [InlineData("InlineGetters --allow-visibility-changes", "get_V", false)]
    public void Modifications_apply_only_where_their_rules_allow(string features, string code, bool left) =>
        Assert.Equal(left, Dump(Link("--enable-feature-for-user=" + features)).Contains(code));

    [Fact]
    public void Custom_steps_run_where_they_are_placed() => Assert.NotEqual(ModuleDefinition.ReadModule(App).Mvid,
        ModuleDefinition.ReadModule(Link($"-s -UnityOutputStep:Mono.Linker.Steps.RegenerateGuidStep,{Bin}Stubs.dll") + "TestApp.dll").Mvid);
}
