using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Linker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MarkerStep : IStep
{
    public static bool OutputWritten;
    public void Process(LinkContext context) => OutputWritten = File.Exists(context.OutputDirectory + "/TestApp.dll");
}

public class LinkerTests : ILogger
{
    static readonly string Bin = AppContext.BaseDirectory, App = Bin + "TestApp.dll", Lib = Bin + "TestLib.dll",
        Framework = Path.GetDirectoryName(typeof(object).Assembly.Location), Printed = "9 square hello True 8 False 2", Default = Link("");
    string _messages = "";

    public LinkerTests() => Directory.SetCurrentDirectory(Bin);

    public void LogMessage(MessageImportance importance, string format, params object[] args) => _messages += string.Format(format, args);

    static string Temp() => Directory.CreateTempSubdirectory().FullName + "/";

    static string Copy(string file, string dir = null)
    {
        File.Copy(file, dir = (dir ?? Temp()) + Path.GetFileName(file));
        return dir;
    }

    static string Link(string args, string roots = null, ILogger logger = null)
    {
        var output = Temp();
        new UnityDriver($"{roots ?? "-a " + App} {args} -d {Framework} -o {output}".Split(' ', StringSplitOptions.RemoveEmptyEntries)).RunDriverWithoutErrorHandling(logger);
        return output;
    }

    // The names, attributes and IL of a linked assembly.
    static string Dump(string output, string assembly = "TestApp")
    {
        var module = ModuleDefinition.ReadModule(output + assembly + ".dll");
        return string.Join("\n", module.GetTypes().SelectMany(t => t.Methods.Concat<IMemberDefinition>(t.Fields).Concat(t.Properties).Append(t)).SelectMany(m => m.CustomAttributes
            .Select(a => m.Name + "[" + a.AttributeType.Name).Append(m.FullName).Concat((m as MethodDefinition)?.Body?.Instructions.Select(i => i + "") ?? []))
            .Concat(module.Assembly.CustomAttributes.Select(a => a.AttributeType.Name)).Append(module.Resources.Count + " resources"));
    }

    static void Has(string text, params string[] parts)
    {
        foreach (var part in parts)
            Assert.Contains(part, text);
    }

    static string Start(string program, string args = "") => Process.Start(new ProcessStartInfo("dotnet",
        $"exec --runtimeconfig {Bin}TestApp.runtimeconfig.json {program} {args}") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd().Trim();

    static string Linker(string args) => Start(Bin + "UnityLinker.dll", $"{args} -d {Framework} -o {Temp()}");

    static string Run(string output) => Start(Copy(output + "TestApp.dll", Path.GetDirectoryName(Copy(output + "TestLib.dll")) + "/"));

    static string Capture(Action action)
    {
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); } catch (ArgumentException e) { writer.Write(e.Message); }
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        return writer.ToString();
    }

    static string Write(string text, string name = "link.xml")
    {
        File.WriteAllText(name = Temp() + name, text.Replace('\'', '"'));
        return name;
    }

    static string Compile(string file, string source, params string[] references)
    {
        Assert.True(CSharpCompilation.Create(Path.GetFileNameWithoutExtension(file), [CSharpSyntaxTree.ParseText(source)], Directory.GetFiles(Framework, "*.dll")
            .Concat(references).Select(r => MetadataReference.CreateFromFile(r)), new(OutputKind.DynamicallyLinkedLibrary)).Emit(file).Success);
        return file;
    }

    // A small Unity engine: the host's own assemblies are not on this machine.
    static string Engine()
    {
        var dir = Temp();
        var engine = Compile(dir + "UnityEngine.dll", "namespace UnityEngine { public class Object { } class RequiredByNativeCodeAttribute : System.Attribute { } public class Native "
            + "{ [RequiredByNativeCode] public void Call() { } public void Call(int x) { } [RequiredByNativeCode] public int Field; public void Unused() { } } }");
        foreach (var module in new[] { "Core", "Physics", "Audio" })
            Compile($"{dir}UnityEngine.{module}Module.dll", $"namespace UnityEngine {{ public class {module} {{ }} }}");
        Compile(dir + "Game.dll", "public class Behaviour : UnityEngine.Object { public void Update() { } } public class Plain { }", engine);
        return dir;
    }

    [Theory]
    [InlineData("", "--search-directory, -d")]
    [InlineData("--bogus", "--bogus")]
    [InlineData("-g x", "--new-mvid")]
    public void Help_unknown_legacy_and_invalid_arguments_stop_the_run(string args, string message) =>
        Assert.Contains(message, Capture(() => Assert.False(LinkerOptions.InitAndSetup(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)))));

    [Fact]
    public void Version_is_printed() => Assert.StartsWith("Unity CIL Linker Version", Start(Bin + "UnityLinker.dll", "-v"));

    [Fact]
    public void Presets_set_what_they_imply()
    {
        LinkerOptions.InitAndSetup("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp --rule-set=experimental --platform=webgl".Split(' '));
        Assert.Equal("remoting sre com etw", string.Join(" ", LinkerOptions.DisablePreserveFeature));
        LinkerOptions.InitAndSetup("--use-dots-options --dotnetprofile=unitytiny --architecture=arm64".Split(' '));
        Assert.True(LinkerOptions.DoNotDeleteAssemblies && LinkerOptions.Architecture.PointerSize == 8);
    }

    [Fact]
    public void Pauses_wait_until_the_file_is_deleted()
    {
        var output = Temp();
        var run = Task.Run(() => new UnityDriver(["-a", App, "-d", Framework, "-o", output, "--enable-pause", "--enable-exit-pause"]).RunDriverWithoutErrorHandling());
        foreach (var linked in new[] { false, true })
        {
            while (!File.Exists(output + "DeleteToResume.txt"))
                Thread.Sleep(50);
            Assert.Equal(linked, File.Exists(output + "TestApp.dll"));
            File.Delete(output + "DeleteToResume.txt");
        }
        run.Wait();
    }

    [Fact]
    public void A_program_keeps_what_it_uses_and_still_runs()
    {
        Has(Dump(Default), "Square::Area", "Square::Name");
        Assert.DoesNotMatch("Square::Unused|UnusedType", Dump(Default));
        Assert.Equal(Printed, Run(Default));
        Assert.DoesNotContain("Hidden", Dump(Link("", "-r " + Lib), "TestLib"));
        Assert.False(File.Exists(Link("-p skip,TestLib") + "TestLib.dll"));
        Assert.Contains("Failed to resolve assembly: 'TestLib", Linker($"-a {Copy(App)} --no-default-search-dirs"));
    }

    [Fact]
    public void Roots_come_from_link_xml_descriptors_attributes_tests_and_api_lists()
    {
        var xml = Write("<linker><assembly fullname='TestLib'><type fullname='TestLib.Wild1' preserve='fields' /><type fullname='Test*.Wild2' />"
            + "<type fullname='TestLib.Lib' preserve='nothing'><method name='Hidden' /></type><type fullname='TestLib.Members'><method signature='System.Void M(System.String)' />"
            + "<property name='P' /></type><namespace fullname='TestLib.Ns' feature='com' /></assembly></linker>");
        var output = Link($"--disable-preserve-feature=com -x {xml} -f {Path.GetDirectoryName(Write("<linker><assembly fullname='TestLib'><type fullname='TestLib.Internal' /></assembly></linker>"))}"
            + " -i " + Write("<assemblies><assembly name='TestLib'><namespaces><namespace name='TestLib'><classes><class name='Members'><fields><field name='G' /></fields>"
            + "</class></classes></namespace></namespaces></assembly></assemblies>"));
        Has(Dump(output, "TestLib"), "Wild1::X", "Wild2::.ctor", "Lib::Hidden", "Internal", "Embedded", "M(System.String)", "Members::G", "get_P");
        Assert.DoesNotMatch("Wild1::.ctor|M.System.Int32|InNs", Dump(output, "TestLib"));
        Has(Dump(output), "Preserved", "Program::Depended", "Program::Test");
    }

    [Theory]
    [InlineData("UltraConservative", true)]
    [InlineData("LessConservative", false)]
    public void Unity_root_assemblies_follow_the_strategy(string strategy, bool plainKept)
    {
        var dir = Engine();
        var dump = Dump(Link($"-d {dir} --unity-root-strategy {strategy}", $"--include-unity-root-assembly {dir}Game.dll"), "Game");
        Assert.True(dump.Contains("Behaviour::Update") && dump.Contains("Plain") == plainKept);
    }

    [Fact]
    public void I18n_assemblies_and_calendars_are_kept()
    {
        var dir = Temp();
        foreach (var name in new[] { "I18N", "I18N.CJK", "I18N.West" })
            Compile(dir + name + ".dll", "class C { }");
        var output = Link($"-d {dir} -l cjk --enable-report");
        Assert.True(File.Exists(output + "I18N.CJK.dll") && !File.Exists(output + "I18N.West.dll") && !File.Exists(Link($"-d {dir} -l none") + "I18N.dll"));
        Assert.Contains("System.Globalization.JapaneseCalendar\n", File.ReadAllText(output + "UnityLinker_Diagnostics/roots.txt"));
    }

    [Fact]
    public void Output_settings()
    {
        var pinvokes = Temp() + "pinvokes.json";
        var output = Link($"--link-symbols --new-mvid --no-sweep --output-pinvokes {pinvokes} --keep-link-time-attributes --keep-dep-attributes --keep-debug-members --enable-improved-reflection --disable-strip-resources");
        Has(Dump(output), "Preserved[PreserveAttribute", "Main[PreserveDependency", "Square::get_Label", "\nReflected\n", "UnusedType");
        Has(Dump(output, "TestLib"), "1 resources");
        var annotated = Link("--explicit-reflection --used-attrs-only");
        Assert.Matches("DisablePrivateReflection", Dump(annotated, "TestLib"));
        Assert.DoesNotMatch("MarkerAttribute", Dump(annotated));
        Assert.DoesNotMatch("DisablePrivateReflection|\\[PreserveAttribute|Label|\nReflected\n|Main.PreserveDependency", Dump(Default, "TestLib") + Dump(Default));
        Assert.NotEqual(ModuleDefinition.ReadModule(App).Mvid, ModuleDefinition.ReadModule(output + "TestApp.dll").Mvid);
        Assert.True(File.Exists(output + "TestApp.pdb") && File.ReadAllText(pinvokes).Contains("\"entryPoint\":\"getpid\""));
    }

    [Fact]
    public void Reports_dependencies_and_logs_are_written()
    {
        var diagnostics = Link("--enable-report --editor-settings-flag=AllowDebugging") + "UnityLinker_Diagnostics/";
        Assert.True(new[] { "linkreport.xml.gz", "arguments.txt", "inputs.txt", "linker.log" }.All(f => File.Exists(diagnostics + f)));
        Has(File.ReadAllText(diagnostics + "report.txt") + File.ReadAllText(diagnostics + "roots.txt"), "TestApp: Link", "System.Diagnostics.Debugger\n");
        long Size(string option) => new FileInfo(Link("--dump-dependencies --dependencies-file=deps.xml " + option) + "deps.xml").Length;
        Assert.True(Size("--reduced-tracing") < Size(""));
        Link("--verbose", null, this);
        Assert.True(_messages.Contains("Linked") && Linker($"-a {App} --silent") == "");
    }

    [Fact]
    public void Profiling_writes_an_event_per_step() =>
        Assert.Contains("\"UnityMarkStep\"", File.ReadAllText(Link("--enable-profiling") + "UnityLinker_Diagnostics/profile.json"));

    [Fact]
    public void Snapshots_copy_inputs_and_outputs()
    {
        var snapshots = Temp();
        Assert.Contains("peverify", Capture(() => Link($"--enable-snapshot --snapshot-out={snapshots} --build-test-bundle --enable-ildump")));
        var run = Directory.GetDirectories(snapshots).Single() + "/";
        Assert.True(new[] { "input/TestApp.dll", "output/TestApp.dll", "ildump/output/TestApp.il" }.All(f => File.Exists(run + f)));
        Assert.Contains(run + "TestBundle/TestApp.dll", File.ReadAllLines(run + "TestBundle/arguments.txt"));
    }

    [Fact]
    public void The_engine_keeps_what_native_code_and_scenes_need()
    {
        var output = Link($"-d {Engine()} --include-unity-engine --enable-engine-module-stripping --keep-overloads-of-required-by-native --engine-modules-asset-file="
            + Write("{'UnityEngine.PhysicsModule': ['UnityEngine.CoreModule']}", "m.json") + " --editor-data-file=" + Write("{'typesInScenes': ['UnityEngine.Physics']}", "e.json"));
        Has(Dump(output, "UnityEngine"), "Call()", "Call(System.Int32)", "Native::Field");
        Assert.False(File.Exists(output + "UnityEngine.AudioModule.dll"));
        Assert.Equal("{\"modules\":[\"UnityEngine.CoreModule\",\"UnityEngine.PhysicsModule\"]}", File.ReadAllText(output + "UnityLinkerToEditorData.json"));
    }

    [Fact]
    public void Windows_runtime_metadata_resolves_and_is_not_written()
    {
        var dir = Temp();
        Compile(dir + "WinApp.dll", "public class UsesWinRT { public Windows.Uri Field; }", Compile(dir + "Windows.winmd", "namespace Windows { public class Uri { } }"));
        var output = Link("-d " + dir, $"-a {dir}WinApp.dll");
        Assert.True(Dump(output, "WinApp").Contains("Windows.Uri UsesWinRT::Field") && !File.Exists(output + "Windows.winmd"));
    }

    [Fact]
    public void Profile_folders_are_searched()
    {
        Environment.SetEnvironmentVariable("UNITYLINKER_PROFILES_DIR", Temp());
        Copy(Lib, Directory.CreateDirectory(Environment.GetEnvironmentVariable("UNITYLINKER_PROFILES_DIR") + "unityaot").FullName + "/");
        Assert.DoesNotContain("Fatal", Linker($"-a {Copy(App)} --no-default-search-dirs --dotnetprofile=unityaot --include-profile-search-dirs"));
    }

    [Fact]
    public void Bodies_are_rewritten()
    {
        Assert.DoesNotMatch("Run.SecurityCritical|Program::Dead|Holder::.cctor", Dump(Default));
        Assert.Contains("Never::Hi()\nIL_0000: newobj System.Void System.NotSupportedException", Dump(Default));
        Assert.True(ModuleDefinition.ReadModule(Default + "TestApp.dll").GetType("Square").IsSealed);
        Has(Dump(Link("--disable-opt=ipconstprop --disable-opt=beforefieldinit:TestApp --disable-preserve-feature=etw,com --substitutions=" + Write("<linker><assembly "
            + "fullname='TestApp'><type fullname='Mods'><method signature='System.Int32 Two()' body='stub' value='5' /><method signature='System.Void Empty()' body='remove' />"
            + "</type></assembly></linker>"))), "Program::Dead", "Holder::.cctor", "Two()\nIL_0000: ldc.i4 5", "Empty()\nIL_0000: newobj", "Write(System.Int32)\nIL_0000: ret",
            "Com::.ctor()\nIL_0000: newobj System.Void System.PlatformNotSupportedException");
    }

    [Fact]
    public void Unresolved_members_get_stubs_that_throw()
    {
        var dir = Temp();
        using (var lib = AssemblyDefinition.ReadAssembly(Lib))
        {
            var type = lib.MainModule.GetType("TestLib.Lib");
            type.Methods.Remove(type.Methods.First(m => m.Name == "Missing"));
            lib.Write(dir + "TestLib.dll");
        }
        var roots = $"-a {Copy(App, dir)} -d {dir} --no-default-search-dirs";
        Assert.Throws<ResolutionException>(() => Link("", roots));
        Assert.Contains("Missing()\nIL_0000: newobj System.Void System.NotSupportedException", Dump(Link("--skip-unresolved", roots), "TestLib"));
    }

    [Theory]
    [InlineData(1, true, 20)]
    [InlineData(0, true, 10)]
    [InlineData(1, false, 10)]
    public void Constant_branches_are_folded_and_dead_code_removed(int condition, bool branchIfTrue, int returned)
    {
        var body = new MethodDefinition("M", 0, ModuleDefinition.CreateModule("M", 0).TypeSystem.Int32).Body;
        var target = Instruction.Create(OpCodes.Ldc_I4, 20);
        new[] { Instruction.Create(OpCodes.Ldc_I4, condition), Instruction.Create(branchIfTrue ? OpCodes.Brtrue : OpCodes.Brfalse, target),
            Instruction.Create(OpCodes.Ldc_I4, 10), Instruction.Create(OpCodes.Ret), target, Instruction.Create(OpCodes.Ret) }.ToList().ForEach(body.Instructions.Add);
        RemoveUnreachableBlocksStep.FoldBranches(body, false);
        Assert.Equal(returned, body.Instructions.Single(i => i.OpCode == OpCodes.Ldc_I4).Operand);
    }

    [Fact]
    public void Experimental_rule_set_rewrites_and_the_program_still_runs()
    {
        var output = Link("--use-dots-options --dotnetprofile=unitytiny --rule-set=experimental --platform=LinuxDesktop --architecture=x64 --enable-feature=ArchitectureFixing --allow-visibility-changes");
        Assert.DoesNotMatch("get_Size|DirectorySeparatorChar|Two|Empty|_V|ceq|endfinally", Dump(output));
        Assert.Equal(Printed, Run(output));
    }

    [Theory]
    [InlineData("ConstantCompareReduction", "ldc.i4.s 30", true)]
    [InlineData("Inlining,ConstantCompareReduction", "ldc.i4.s 30", false)]
    [InlineData("InlineGetters", "get_V", true)]
    [InlineData("InlineGetters --allow-visibility-changes", "get_V", false)]
    [InlineData("PlatformFixing", "DirectorySeparatorChar", true)]
    public void Modifications_apply_only_where_their_rules_allow(string features, string code, bool left) =>
        Assert.Equal(left, Dump(Link("--enable-feature-for-user=" + features)).Contains(code));

    [Fact]
    public void Custom_steps_run_where_they_are_placed()
    {
        Link($"-s -UnityOutputStep:MarkerStep,{typeof(MarkerStep).Assembly.Location}");
        Assert.False(MarkerStep.OutputWritten);
    }
}
