using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using Unity.Linker;
using Unity.Linker.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MarkerStep : IStep
{
    public static bool OutputWritten;
    public void Process(LinkContext context) => OutputWritten = File.Exists(Path.Combine(context.OutputDirectory, "TestApp.dll"));
}

public class LinkerTests : ILogger
{
    static readonly string Bin = AppContext.BaseDirectory, App = Bin + "TestApp.dll", Lib = Bin + "TestLib.dll",
        Framework = Path.GetDirectoryName(typeof(object).Assembly.Location), Printed = "9 square hello True 8 False 2";
    static readonly Lazy<string> Default = new(() => Link("-a", App));
    readonly List<string> _messages = new();

    public LinkerTests() => Directory.SetCurrentDirectory(Bin);

    public void LogMessage(MessageImportance importance, string format, params object[] args) => _messages.Add(string.Format(format, args));

    static string Temp() => Directory.CreateTempSubdirectory("ul").FullName + "/";

    static string Link(params string[] args)
    {
        var output = Temp();
        new UnityDriver(args.Where(a => a != "").Concat(new[] { "-d", Framework, "-o", output }).ToArray()).RunDriverWithoutErrorHandling();
        return output;
    }

    static ModuleDefinition Read(string output, string assembly) => ModuleDefinition.ReadModule(output + assembly + ".dll");

    // Every type, member and attribute use of a linked assembly.
    static HashSet<string> Names(string output, string assembly = "TestApp")
    {
        var module = Read(output, assembly);
        var members = module.GetTypes().SelectMany(t => t.Methods.Concat<IMemberDefinition>(t.Fields).Concat(t.Properties).Concat(t.Events).Append(t));
        return members.SelectMany(m => m.CustomAttributes.Select(a => m.Name + "[" + a.AttributeType.Name + "]").Append(m.FullName))
            .Concat(module.Assembly.CustomAttributes.Select(a => "[" + a.AttributeType.Name + "]")).ToHashSet();
    }

    static MethodBody Body(string output, string method, string assembly = "TestApp") =>
        Read(output, assembly).GetTypes().SelectMany(t => t.Methods).First(m => m.FullName.Contains(method)).Body;

    static string Il(string output, string method) => string.Join(" ", Body(output, method).Instructions);

    static string Start(string program, string args = "")
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", $"exec --runtimeconfig {Bin}TestApp.runtimeconfig.json {program} {args}") { RedirectStandardOutput = true });
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text.Trim();
    }

    static string Run(string output)
    {
        var dir = Temp();
        foreach (var name in new[] { "TestApp.dll", "TestLib.dll" })
            File.Copy(output + name, dir + name);
        return Start(dir + "TestApp.dll");
    }

    static string Capture(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        try { action(); } finally { Console.SetOut(console); }
        return writer.ToString();
    }

    static string Write(string name, string text)
    {
        var file = Temp() + name;
        File.WriteAllText(file, text);
        return file;
    }

    static string Xml(string assembly) => Write("link.xml", "<linker><assembly fullname='TestLib'>" + assembly + "</assembly></linker>");

    static string Compile(string file, string source, params string[] references)
    {
        var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(file), new[] { CSharpSyntaxTree.ParseText(source) },
            Directory.GetFiles(Framework, "*.dll").Concat(references).Select(r => MetadataReference.CreateFromFile(r)), new(OutputKind.DynamicallyLinkedLibrary));
        Assert.True(compilation.Emit(file).Success);
        return file;
    }

    // A small Unity engine: the host's own assemblies are not on this machine.
    static string Engine()
    {
        var dir = Temp();
        var engine = Compile(dir + "UnityEngine.dll", "namespace UnityEngine { public class Object { } class RequiredByNativeCodeAttribute : System.Attribute { } "
            + "public class Native { [RequiredByNativeCode] public void Call() { } public void Call(int x) { } [RequiredByNativeCode] public int Field; public void Unused() { } } }");
        foreach (var module in new[] { "Core", "Physics", "Audio" })
            Compile($"{dir}UnityEngine.{module}Module.dll", $"namespace UnityEngine {{ public class {module} {{ }} }}");
        Compile(dir + "Game.dll", "public class Behaviour : UnityEngine.Object { public void Update() { } } public class Plain { }", engine);
        return dir;
    }

    static string Profiles()
    {
        var profiles = Temp();
        Directory.CreateDirectory(profiles + "unityaot/descriptors");
        Environment.SetEnvironmentVariable("UNITYLINKER_PROFILES_DIR", profiles);
        return profiles + "unityaot/";
    }

    [Fact]
    public void Help_lists_visible_options_and_unknown_arguments_are_refused()
    {
        var help = Capture(() => Assert.False(LinkerOptions.InitAndSetup(new string[0])));
        Assert.Contains("--search-directory, -d", help);
        Assert.DoesNotContain("--parameter", help);
        Assert.Equal(help, Capture(() => LinkerOptions.InitAndSetup(new[] { "--help" })));
        Assert.Contains("--bogus", Capture(() => Assert.False(LinkerOptions.InitAndSetup(new[] { "--bogus" }))));
    }

    [Theory]
    [InlineData("-g x", "--new-mvid")]
    [InlineData("-b x", "--link-symbols")]
    [InlineData("-t x", "--keep-facades")]
    [InlineData("--use-editor-options", "--dotnetprofile is required")]
    [InlineData("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=mono --rule-set=experimental", "--platform is required")]
    [InlineData("--use-dots-options --dotnetprofile=unitytiny -l cjk", "only supported value")]
    [InlineData("--use-dots-options --use-editor-options --dotnetprofile=unityaot --dotnetruntime=mono", "cannot be used together")]
    [InlineData("--dotnetprofile=unitytiny --include-profile-descriptors", "not supported")]
    public void Legacy_options_and_invalid_combinations_are_refused(string args, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => LinkerOptions.InitAndSetup(args.Split(' '))).Message);

    [Fact]
    public void Version_is_printed() => Assert.StartsWith("Unity CIL Linker Version", Start(Bin + "UnityLinker.dll", "-v"));

    [Fact]
    public void Presets_set_what_they_imply()
    {
        LinkerOptions.InitAndSetup("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp --rule-set=experimental --platform=webgl --architecture=x64 --editor-settings-flag=Development,AllowDebugging".Split(' '));
        Assert.Equal(AssemblyAction.Link, LinkerOptions.CoreAction);
        Assert.Equal(new[] { "remoting", "sre", "com", "etw" }, LinkerOptions.DisablePreserveFeature);
        Assert.Contains(Feature.Inlining, LinkerOptions.EnableFeatureForCore);
        Assert.True(LinkerOptions.IncludeUnityEngine && LinkerOptions.UsedAttrsOnly && LinkerOptions.Architecture.PointerSize == 8);
        Assert.Equal(UnityRootResolutionStrategy.LessConservative, LinkerOptions.UnityRootStrategy);
        LinkerOptions.InitAndSetup("--use-dots-options --dotnetprofile=unitytiny --enable-predictable-output".Split(' '));
        Assert.True(LinkerOptions.DoNotDeleteAssemblies && LinkerOptions.KeepFacades && LinkerOptions.I18n == "none");
        Assert.Equal(DotnetRuntime.Il2Cpp, LinkerOptions.Dotnetruntime);
    }

    [Fact]
    public void Pauses_wait_until_the_file_is_deleted()
    {
        var output = Temp();
        var run = Task.Run(() => new UnityDriver(new[] { "-a", App, "-d", Framework, "-o", output, "--enable-pause", "--enable-exit-pause" }).RunDriverWithoutErrorHandling());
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
        var names = Names(Default.Value);
        Assert.Contains("System.String Square::Name()", names);
        Assert.Contains("System.Int32 Square::Area()", names);
        Assert.DoesNotContain("System.String Square::Unused()", names);
        Assert.DoesNotContain("UnusedType", names);
        Assert.DoesNotContain("TestLib.Internal", Names(Default.Value, "TestLib"));
        Assert.Equal(Printed, Run(Default.Value));
    }

    [Fact]
    public void A_library_keeps_its_public_surface_and_a_directory_all()
    {
        var names = Names(Link("-r", Lib), "TestLib");
        Assert.Contains("System.Void TestLib.Members::M(System.Int32)", names);
        Assert.DoesNotContain("System.Void TestLib.Lib::Hidden()", names);
        Assert.DoesNotContain("TestLib.Internal", names);
        var dir = Temp();
        File.Copy(Lib, dir + "TestLib.dll");
        Assert.Contains("TestLib.Internal", Names(Link("-a", App, "--include-directory", dir), "TestLib"));
    }

    [Theory]
    [InlineData("-p copy,TestLib", "TestLib", true)]
    [InlineData("-p skip,TestLib", "TestLib", false)]
    [InlineData("-u copy", "TestApp", true)]
    public void Actions_decide_what_is_written(string option, string assembly, bool copied)
    {
        var file = Link(("-a " + App + " " + option).Split(' ')) + assembly + ".dll";
        Assert.Equal(copied, File.Exists(file));
        if (copied)
            Assert.Equal(File.ReadAllBytes(Bin + assembly + ".dll"), File.ReadAllBytes(file));
    }

    [Fact]
    public void Missing_assemblies_fail_unless_skipped()
    {
        var args = $"-a {Temp()}TestApp.dll -d {Framework} -o {Temp()}";
        File.Copy(App, args.Split(' ')[1]);
        Assert.DoesNotContain("Fatal error", Start(Bin + "UnityLinker.dll", args));
        Assert.Contains("Failed to resolve assembly: 'TestLib", Start(Bin + "UnityLinker.dll", args + " --no-default-search-dirs"));
        Assert.DoesNotContain("Fatal error", Start(Bin + "UnityLinker.dll", args + " --no-default-search-dirs --skip-unresolved"));
    }

    [Fact]
    public void Output_settings()
    {
        Guid Mvid(string output) => Read(output, "TestApp").Mvid;
        Assert.True(File.Exists(Link("-a", App, "--link-symbols") + "TestApp.pdb"));
        Assert.Equal(Mvid(Link("-a", App, "--deterministic")), Mvid(Link("-a", App, "--deterministic")));
        Assert.Equal(Mvid(Bin), Mvid(Default.Value));
        Assert.NotEqual(Mvid(Bin), Mvid(Link("-a", App, "--new-mvid")));
        Assert.Contains("UnusedType", Names(Link("-a", App, "--no-sweep")));
        var pinvokes = Temp() + "pinvokes.json";
        Link("-a", App, "--output-pinvokes", pinvokes);
        Assert.Contains("\"entryPoint\":\"getpid\"", File.ReadAllText(pinvokes));
        var xml = Write("link.xml", "<linker><assembly fullname='TestLib' preserve='nothing' /></linker>");
        Assert.False(File.Exists(Link("-x", xml, "--disable-embedded-link-xml") + "TestLib.dll"));
        Assert.True(File.Exists(Link("-x", xml, "--disable-embedded-link-xml", "--do-not-delete-assemblies") + "TestLib.dll"));
    }

    [Fact]
    public void Facades_are_removed_unless_kept()
    {
        var dir = Temp();
        Compile(dir + "Facade.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(TestLib.Lib))]", Lib);
        using (var app = AssemblyDefinition.ReadAssembly(App))
        {
            app.MainModule.AssemblyReferences.First(r => r.Name == "TestLib").Name = "Facade";
            app.Write(dir + "TestApp.dll");
        }
        var output = Link("-a", dir + "TestApp.dll", "-d", dir);
        Assert.False(File.Exists(output + "Facade.dll"));
        Assert.Equal(Printed, Run(output));
        Assert.True(File.Exists(Link("-a", dir + "TestApp.dll", "-d", dir, "--keep-facades") + "Facade.dll"));
    }

    [Fact]
    public void A_callers_logger_receives_the_messages()
    {
        new UnityDriver(new[] { "-a", App, "-d", Framework, "-o", Temp(), "--verbose" }).RunDriverWithoutErrorHandling(this);
        Assert.Contains(_messages, m => m.StartsWith("Linked"));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("-UnityOutputStep:", false)]
    [InlineData("+UnityOutputStep:", true)]
    public void Custom_steps_run_where_they_are_placed(string position, bool afterOutput)
    {
        MarkerStep.OutputWritten = !afterOutput;
        Link("-a", App, "-s", position + "MarkerStep," + typeof(MarkerStep).Assembly.Location);
        Assert.Equal(afterOutput, MarkerStep.OutputWritten);
    }

    [Fact]
    public void Link_xml_keeps_what_it_names()
    {
        var names = Names(Link("--disable-preserve-feature=com", "-x", Xml(@"<type fullname='TestLib.Wild1' preserve='fields' /><type fullname='Test*.Wild2' />
            <type fullname='TestLib.Internal' preserve='methods' /><type fullname='TestLib.Lib' preserve='nothing'><method name='Hidden' /></type>
            <type fullname='TestLib.Members'><method signature='System.Void M(System.String)' /><field name='F' /><property name='P' /><event name='E' /></type>
            <namespace fullname='TestLib.Ns' feature='com' />")), "TestLib");
        foreach (var kept in new[] { "Wild1::X", "Wild2::.ctor()", "Internal::.ctor()", "Lib::Hidden()", "Members::M(System.String)", "Members::F", "Members::get_P()", "Members::add_E" })
            Assert.Contains(names, n => n.Contains(kept));
        foreach (var removed in new[] { "Wild1::.ctor()", "Lib::Greet()", "Members::M(System.Int32)", "Members::G", "TestLib.Ns.InNs" })
            Assert.DoesNotContain(names, n => n.Contains(removed));
    }

    [Fact]
    public void Descriptor_folders_are_read()
    {
        var xml = Xml("<type fullname='TestLib.Internal' />");
        Assert.Contains("TestLib.Internal", Names(Link("-a", App, "-f", Path.GetDirectoryName(xml)), "TestLib"));
        File.Copy(xml, Profiles() + "descriptors/link.xml");
        Assert.Contains("TestLib.Internal", Names(Link("-a", App, "--dotnetprofile=unityaot", "--include-profile-descriptors"), "TestLib"));
    }

    [Theory]
    [InlineData("", true, false)]
    [InlineData("--disable-embedded-link-xml", false, true)]
    [InlineData("--disable-strip-resources", true, true)]
    public void Embedded_link_xml_is_obeyed_and_stripped(string option, bool kept, bool resource)
    {
        var output = Link("-a", App, option);
        Assert.Equal(kept, Names(output, "TestLib").Contains("TestLib.Embedded"));
        Assert.Equal(resource, Read(output, "TestLib").HasResources);
    }

    [Fact]
    public void Attributes_and_tests_are_roots()
    {
        var names = Names(Default.Value);
        Assert.Contains("Preserved", names);
        Assert.Contains("System.Void Program::Depended()", names);
        Assert.Contains("System.Void Program::Test()", names);
    }

    [Fact]
    public void Api_descriptions_keep_what_they_list()
    {
        var api = Write("api.xml", "<assemblies><assembly name='TestLib'><namespaces><namespace name='TestLib'><classes><class name='Internal' />"
            + "<class name='Members'><fields><field name='G' /></fields><methods><method name='Void M(Int32)' /></methods></class></classes></namespace></namespaces></assembly></assemblies>");
        var names = Names(Link("-i", api), "TestLib");
        Assert.Contains("TestLib.Internal", names);
        Assert.Contains("System.Int32 TestLib.Members::G", names);
        Assert.Contains("System.Void TestLib.Members::M(System.Int32)", names);
    }

    [Theory]
    [InlineData("UltraConservative", true)]
    [InlineData("LessConservative", false)]
    public void Unity_root_assemblies_follow_the_strategy(string strategy, bool plainKept)
    {
        var dir = Engine();
        var names = Names(Link("--include-unity-root-assembly", dir + "Game.dll", "-d", dir, "--unity-root-strategy", strategy), "Game");
        Assert.Contains("System.Void Behaviour::Update()", names);
        Assert.Equal(plainKept, names.Contains("Plain"));
    }

    [Fact]
    public void I18n_assemblies_and_calendars_are_kept()
    {
        var dir = Temp();
        foreach (var name in new[] { "I18N", "I18N.CJK", "I18N.West" })
            Compile(dir + name + ".dll", "public class C { }");
        var output = Link("-a", App, "-d", dir, "-l", "cjk", "--enable-report");
        Assert.True(File.Exists(output + "I18N.CJK.dll"));
        Assert.False(File.Exists(output + "I18N.West.dll"));
        Assert.Contains("System.Globalization.JapaneseCalendar", File.ReadAllLines(output + "UnityLinker_Diagnostics/roots.txt"));
        Assert.False(File.Exists(Link("-a", App, "-d", dir, "-l", "none") + "I18N.dll"));
    }

    [Theory]
    [InlineData("--used-attrs-only", "TestApp", "MarkerAttribute", false)]
    [InlineData("--keep-dep-attributes", "TestApp", "Main[PreserveDependencyAttribute]", true)]
    [InlineData("--keep-link-time-attributes", "TestApp", "Preserved[PreserveAttribute]", true)]
    [InlineData("--keep-debug-members", "TestApp", "System.String Square::get_Label()", true)]
    [InlineData("--enable-debugger", "TestApp", "System.String Square::get_Label()", true)]
    [InlineData("--enable-improved-reflection", "TestApp", "Reflected", true)]
    [InlineData("--explicit-reflection", "TestLib", "[DisablePrivateReflectionAttribute]", true)]
    public void Options_decide_what_else_is_kept(string option, string assembly, string name, bool kept)
    {
        Assert.Equal(kept, Names(Link("-a", App, option), assembly).Contains(name));
        Assert.Equal(!kept, Names(Default.Value, assembly).Contains(name));
    }

    [Fact]
    public void Debugging_roots_the_debugger() => Assert.Contains("System.Diagnostics.Debugger",
        File.ReadAllLines(Link("-a", App, "--editor-settings-flag=AllowDebugging", "--enable-report") + "UnityLinker_Diagnostics/roots.txt"));

    [Fact]
    public void Reports_dependencies_and_log_are_written()
    {
        int Edges(string file)
        {
            using var stream = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            return XDocument.Load(stream).Root.Elements().Count();
        }
        var diagnostics = Link("-a", App, "--enable-report") + "UnityLinker_Diagnostics/";
        foreach (var file in new[] { "linkreport.xml.gz", "arguments.txt", "inputs.txt", "roots.txt", "linker.log", "profile.json" })
            Assert.True(File.Exists(diagnostics + file));
        Assert.Contains("TestApp: Link", File.ReadAllText(diagnostics + "report.txt"));
        var full = Edges(Link("-a", App, "--dump-dependencies") + "linker-dependencies.xml.gz");
        Assert.True(Edges(Link("-a", App, "--dump-dependencies", "--reduced-tracing") + "linker-dependencies.xml.gz") < full);
        Assert.True(File.Exists(Link("-a", App, "--dump-dependencies", "--dependencies-file=deps.xml.gz") + "deps.xml.gz"));
    }

    [Fact]
    public void Loggers_filter_and_silence()
    {
        var args = $"-a {App} -d {Framework} -o {Temp()}";
        Assert.Contains("Linked", Start(Bin + "UnityLinker.dll", args));
        Assert.Equal("", Start(Bin + "UnityLinker.dll", args + " --silent"));
        Assert.Equal("high", Capture(() =>
        {
            new FilteredLogger(MessageImportance.High).LogMessage(MessageImportance.Normal, "normal");
            new FilteredLogger(MessageImportance.High).LogMessage(MessageImportance.High, "high");
        }).Trim());
    }

    [Fact]
    public void Profiling_writes_an_event_per_step() =>
        Assert.Contains("\"UnityMarkStep\"", File.ReadAllText(Link("-a", App, "--enable-profiling") + "UnityLinker_Diagnostics/profile.json"));

    [Fact]
    public void Snapshots_copy_inputs_and_outputs()
    {
        var snapshots = Temp();
        Assert.Contains("peverify", Capture(() => Link("-a", App, "--enable-snapshot", "--snapshot-out=" + snapshots, "--build-test-bundle", "--enable-ildump", "--enable-profiling")));
        var run = Directory.GetDirectories(snapshots).Single() + "/";
        foreach (var file in new[] { "input/TestApp.dll", "output/TestApp.dll", "TestBundle/TestApp.dll", "ildump/output/TestApp.il", "UnityLinker_Diagnostics/profile.json" })
            Assert.True(File.Exists(run + file));
        Assert.Contains(run + "TestBundle/TestApp.dll", File.ReadAllLines(run + "TestBundle/arguments.txt"));
    }

    [Theory]
    [InlineData("", false, true)]
    [InlineData("--keep-overloads-of-required-by-native", true, true)]
    [InlineData("--disable-required-by-native-for-fields-and-properties", false, false)]
    public void Engine_members_that_native_code_needs_are_kept(string option, bool overload, bool field)
    {
        var names = Names(Link("-a", App, "-d", Engine(), "--include-unity-engine", "--enable-engine-module-stripping", option), "UnityEngine");
        Assert.Contains("System.Void UnityEngine.Native::Call()", names);
        Assert.DoesNotContain("System.Void UnityEngine.Native::Unused()", names);
        Assert.Equal(overload, names.Contains("System.Void UnityEngine.Native::Call(System.Int32)"));
        Assert.Equal(field, names.Contains("System.Int32 UnityEngine.Native::Field"));
    }

    [Fact]
    public void Unused_engine_modules_are_stripped()
    {
        var output = Link("-a", App, "-d", Engine(), "--include-unity-engine", "--enable-engine-module-stripping",
            "--engine-modules-asset-file=" + Write("modules.json", "{\"UnityEngine.PhysicsModule\": [\"UnityEngine.CoreModule\"]}"),
            "--editor-data-file=" + Write("editor.json", "{\"typesInScenes\": [\"UnityEngine.Physics\"]}"));
        Assert.False(File.Exists(output + "UnityEngine.AudioModule.dll"));
        Assert.Equal("{\"modules\":[\"UnityEngine.CoreModule\",\"UnityEngine.PhysicsModule\"]}", File.ReadAllText(output + "UnityLinkerToEditorData.json"));
    }

    [Fact]
    public void Windows_runtime_metadata_resolves_and_is_not_written()
    {
        var dir = Temp();
        var winmd = Compile(dir + "Windows.winmd", "namespace Windows { public class Uri { } }");
        Compile(dir + "WinApp.dll", "public class UsesWinRT { public Windows.Uri Field; }", winmd);
        var output = Link("-a", dir + "WinApp.dll", "-d", dir);
        Assert.Contains("Windows.Uri UsesWinRT::Field", Names(output, "WinApp"));
        Assert.False(File.Exists(output + "Windows.winmd"));
    }

    [Fact]
    public void Profile_folders_are_searched()
    {
        File.Copy(Lib, Profiles() + "TestLib.dll");
        var args = $"-a {Temp()}TestApp.dll -d {Framework} -o {Temp()} --no-default-search-dirs --dotnetprofile=unityaot";
        File.Copy(App, args.Split(' ')[1]);
        Assert.DoesNotContain("Fatal error", Start(Bin + "UnityLinker.dll", args + " --include-profile-search-dirs"));
        Assert.Contains("Fatal error", Start(Bin + "UnityLinker.dll", args));
    }

    [Fact]
    public void Bodies_are_rewritten()
    {
        var names = Names(Default.Value);
        Assert.DoesNotContain("Run[SecurityCriticalAttribute]", names);
        Assert.DoesNotContain("System.Void Program::Dead()", names);
        Assert.DoesNotContain("System.Void Holder::.cctor()", names);
        Assert.True(Read(Default.Value, "TestApp").GetType("Square").IsSealed);
        Assert.False(Body(Default.Value, "Mods::Run").InitLocals);
        Assert.StartsWith("IL_0000: newobj System.Void System.NotSupportedException::.ctor()", Il(Default.Value, "Never::Hi"));
    }

    [Theory]
    [InlineData("--disable-strip-security", "Run[SecurityCriticalAttribute]")]
    [InlineData("--disable-opt=ipconstprop", "System.Void Program::Dead()")]
    [InlineData("--disable-opt=foldconstbranches", "System.Void Program::Dead()")]
    [InlineData("--disable-opt=beforefieldinit:TestApp", "System.Void Holder::.cctor()")]
    public void Rewriting_can_be_turned_off(string option, string name) => Assert.Contains(name, Names(Link("-a", App, option)));

    [Fact]
    public void Substitutions_stub_remove_and_initialize()
    {
        var file = Write("substitutions.xml", "<linker><assembly fullname='TestApp'><type fullname='Mods'><method signature='System.Int32 Two()' body='stub' value='5' />"
            + "<method signature='System.Void Empty()' body='remove' /></type><type fullname='Holder'><field name='X' value='7' initialize='true' /></type></assembly></linker>");
        var output = Link("-a", App, "--substitutions=" + file);
        Assert.StartsWith("IL_0000: ldc.i4 5", Il(output, "Mods::Two"));
        Assert.Contains("throw", Il(output, "Mods::Empty"));
        Assert.Contains("ldc.i4 7 IL_0005: stsfld System.Int32 Holder::X", Il(output, "Holder::.cctor"));
    }

    [Fact]
    public void Disabled_features_are_removed()
    {
        var output = Link("-a", App, "--disable-preserve-feature=etw,com");
        Assert.Equal("IL_0000: ret", Il(output, "Log::Write"));
        Assert.StartsWith("IL_0000: newobj System.Void System.PlatformNotSupportedException", Il(output, "Com::.ctor"));
        Assert.False(Read(output, "TestApp").GetType("Com").IsImport);
    }

    [Fact]
    public void Unresolved_members_get_stubs_that_throw()
    {
        var dir = Temp();
        File.Copy(App, dir + "TestApp.dll");
        using (var lib = AssemblyDefinition.ReadAssembly(Lib))
        {
            var type = lib.MainModule.GetType("TestLib.Lib");
            type.Methods.Remove(type.Methods.First(m => m.Name == "Missing"));
            lib.Write(dir + "TestLib.dll");
        }
        Assert.Throws<ResolutionException>(() => Link("-a", dir + "TestApp.dll", "-d", dir, "--no-default-search-dirs"));
        var output = Link("-a", dir + "TestApp.dll", "-d", dir, "--no-default-search-dirs", "--skip-unresolved");
        Assert.Contains("throw", string.Join(" ", Body(output, "Lib::Missing", "TestLib").Instructions));
    }

    [Theory]
    [InlineData(1, true, 20)]
    [InlineData(0, true, 10)]
    [InlineData(1, false, 10)]
    public void Constant_branches_are_folded_and_dead_code_removed(int condition, bool branchIfTrue, int returned)
    {
        var method = new MethodDefinition("M", MethodAttributes.Static, ModuleDefinition.CreateModule("M", ModuleKind.Dll).TypeSystem.Int32);
        var il = method.Body.GetILProcessor();
        var target = il.Create(OpCodes.Ldc_I4, 20);
        il.Emit(OpCodes.Ldc_I4, condition);
        il.Emit(branchIfTrue ? OpCodes.Brtrue : OpCodes.Brfalse, target);
        il.Emit(OpCodes.Ldc_I4, 10);
        il.Emit(OpCodes.Ret);
        il.Append(target);
        il.Emit(OpCodes.Ret);
        RemoveUnreachableBlocksStep.FoldBranches(method.Body, false);
        Assert.Equal(returned, method.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldc_I4).Operand);
    }

    [Fact]
    public void Experimental_rule_set_rewrites_and_the_program_still_runs()
    {
        var output = Link("-a", App, "--use-dots-options", "--dotnetprofile=unitytiny", "--rule-set=experimental", "--platform=LinuxDesktop",
            "--architecture=x64", "--enable-feature=ArchitectureFixing", "--allow-visibility-changes");
        var run = Il(output, "Mods::Run");
        foreach (var gone in new[] { "get_Size", "DirectorySeparatorChar", "Two", "Empty", "_V", "ceq" })
            Assert.DoesNotContain(gone, run);
        Assert.Empty(Body(output, "Mods::Run").ExceptionHandlers);
        Assert.Equal(Printed, Run(output));
    }

    [Theory]
    [InlineData("Inlining", "Two", false)]
    [InlineData("ConstantCompareReduction", "ldc.i4.s 30", true)]
    [InlineData("Inlining,ConstantCompareReduction", "ldc.i4.s 30", false)]
    [InlineData("InlineGetters", "get_V", true)]
    [InlineData("InlineGetters --allow-visibility-changes", "get_V", false)]
    [InlineData("InlineSetters --allow-visibility-changes", "set_V", false)]
    [InlineData("EmptyNonReturningMethodRemoval", "Empty", false)]
    [InlineData("PlatformFixing", "DirectorySeparatorChar", true)]
    [InlineData("PlatformFixing --platform=WindowsDesktop", "DirectorySeparatorChar", false)]
    [InlineData("CleanupStrandedUnusedStores", "stloc", true)]
    public void Features_for_user_assemblies_rewrite_what_their_rules_allow(string features, string code, bool left)
    {
        var run = Il(Link(("-a " + App + " --enable-feature-for-user=" + features).Split(' ')), "Mods::Run");
        Assert.Equal(left, run.Contains(code));
    }
}
