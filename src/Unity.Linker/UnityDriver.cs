/*
 * Drives a Unity-specific run of the Mono IL linker from command-line options that LinkerOptions
 * parses when the driver is built. UnityRun gets a fixed, ordered step pipeline from
 * GetStandardPipeline and a context from GetDefaultContext. ParseArguments then copies options
 * into that context and adds, removes or inserts steps relative to the standard ones. Custom steps
 * and the I18n loader go in after parsing, because they depend on what parsing collected. The
 * pipeline is then processed against the context, inside a profiler capture. RunDriver turns any
 * exception into exit code 1; RunDriverWithoutErrorHandling lets it propagate to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using NiceIO;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome.Comparers;
using Unity.IL2CPP.Common;
using Unity.Linker.EngineStripping;
using Unity.Linker.Logging;
using Unity.Linker.Modification;
using Unity.Linker.Steps;
using Unity.Linker.Steps.Diagnostic;
using Unity.Linker.Steps.Diagnostic.Reports;
using Unity.Linker.Steps.Modification;
using Unity.Linker.Steps.Resolution;
using Unity.Linker.Steps.Rooting;
using Unity.MiniProfiling;
using Unity.Options;

namespace Unity.Linker
{
    /// <summary>
    /// Subclass of the Mono.Linker driver; the base is given null because every option comes from
    /// LinkerOptions instead.
    /// </summary>
    public class UnityDriver : Driver
    {
        private const string LinkerName = "Unity CIL Linker";

        /// <summary>
        /// Comparers handed to each UnityLinkContext this driver creates, so the context matches
        /// type and method references through them.
        /// </summary>
        private readonly IEqualityComparer<TypeReference> _typeComparer;
        private readonly IEqualityComparer<MethodReference> _methodComparer;
        /// <summary>
        /// Set only by the one-argument constructor; with the three-argument constructor it stays
        /// null. GetStandardPipeline passes it to the report and test-bundle steps.
        /// </summary>
        private readonly string[] _originalArguments;

        /// <summary>
        /// Chains to the main constructor with the default comparers, then keeps the raw arguments,
        /// because that constructor does not store them.
        /// </summary>
        public UnityDriver(string[] args)
            : this(args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
        {
            _originalArguments = args;
        }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(null)
        {
            // Option parsing happens here, before any other member runs; on failure the process
            // exits with code 1 and no driver is returned.
            if (!LinkerOptions.InitAndSetup(args))
                Environment.Exit(1);
            
            _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        /// <summary>
        /// Returns 0 on success and 1 on any exception, after printing the linker name and the
        /// exception to the console.
        /// </summary>
        public int RunDriver()
        {
            try
            {
                RunDriverWithoutErrorHandling();
            }
            catch (Exception e)
            {
                Console.WriteLine("Fatal error in " + LinkerName);
                Console.WriteLine(e);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Entry for callers that want exceptions to reach them; a non-null logger replaces the one
        /// ParseArguments would otherwise set up.
        /// </summary>
        public void RunDriverWithoutErrorHandling(ILogger customLogger = null)
        {
            try
            {
                Pauser.StartupPauseIfEnabled();
                UnityRun(customLogger);
            }
            finally
            {
                // Runs in finally, so the exit pause still happens when the run throws.
                Pauser.ExitPauseIfEnabled();
            }
        }

        void UnityRun(ILogger customLogger = null)
        {
            // The standard pipeline has to exist before ParseArguments, which removes steps from
            // it and inserts new steps next to existing ones.
            var p = GetStandardPipeline();
            // The cast holds because GetDefaultContext always builds a UnityLinkContext; disposing
            // it ends the run.
            using (var context = (UnityLinkContext)GetDefaultContext(p))
            {
                try
                {
                    // Set before parsing so that ParseArguments, told a custom logger is in use,
                    // skips SetupLogger and keeps this one.
                    if (customLogger != null)
                        context.Logger = customLogger;

                    // Overwritten by ParseArguments through its out parameter; All is that
                    // method's default when no I18n option is given.
                    I18nAssemblies assemblies = I18nAssemblies.All;
                    var custom_steps = new ArrayList();
                    ParseArguments(p, context, custom_steps, customLogger != null, out assemblies);

                    using (MiniProfiler.Capture((string)context.ProfilerOutputPath, "UnityLinker.exe"))
                    {
                        // Custom steps are added only after parsing has filled the list from
                        // LinkerOptions.CustomStep.
                        foreach (string custom_step in custom_steps)
                            AddCustomStep(p, custom_step);

                        // Uses the I18n selection parsed above, so it cannot be added any earlier.
                        p.AddRootMarkingStepAfterLoadReferences(new LoadI18nAssemblies(assemblies));

                        try
                        {
                            p.Process(context);
                        }
                        finally
                        {
                            // Runs in finally, so the tracer is finished, together with any
                            // dependency recorder attached during parsing, even when a step
                            // throws.
                            context.Tracer.Finish();
                        }
                    }
                }
                finally
                {
                    // When both snapshots and profiling are on, the profile file is copied into a
                    // UnityLinker_Diagnostics folder under the snapshot output, even after a
                    // failed run.
                    if (context.SnapshotRunOutputDirectory != null && context.ProfilerOutputPath != null)
                        context.ProfilerOutputPath.Copy(context.SnapshotRunOutputDirectory.Combine("UnityLinker_Diagnostics", context.ProfilerOutputPath.FileName));
                }
            }
        }

        /// <summary>
        /// Reads LinkerOptions into the context and reshapes the pipeline. Steps are placed
        /// relative to named anchors, such as before or after reference loading, before marking,
        /// before output, or after PreserveDependencyLookupStep. Disabled standard steps are
        /// removed by type. The I18n selection is returned through the out parameter.
        /// </summary>
        void ParseArguments(UnityPipeline p, UnityLinkContext context, ArrayList custom_steps, bool usingCustomLogger, out I18nAssemblies assemblies)
        {
            assemblies = I18nAssemblies.All;
            // Becomes true once some option supplies roots to keep; without one, Usage ends the
            // process further down.
            bool resolverCreated = false;
            
            // Version prints and exits the process, so nothing after this runs when the option is
            // set.
            if (LinkerOptions.Version)
                Version();

            context.Features.PopulateFromOptions();

            if (LinkerOptions.SearchDirectory != null)
            {
                foreach (NPath path in LinkerOptions.SearchDirectory)
                    context.Resolver.AddSearchDirectory(path.MakeAbsolute().ToString());
            }
            if (LinkerOptions.DescriptorDirectory != null)
            {
                // Search paths, descriptor paths and the output directory are made absolute, so
                // the working directory has no effect later in the run.
                context.DescriptorDirectories = LinkerOptions.DescriptorDirectory
                    .Select(path => path.MakeAbsolute())
                    .ToArray();
            }
            if (LinkerOptions.Out != null)
                context.OutputDirectory = LinkerOptions.Out.MakeAbsolute().ToString();

            // The diagnostics folder is cleared before the report, dependency or profile files
            // below are placed in it.
            context.DiagnosticsOutputDirectory.DeleteIfExists();
            // These override the Skip and Link defaults set in GetDefaultContext.
            context.CoreAction = LinkerOptions.CoreAction;
            context.UserAction = LinkerOptions.UserAction;
            if (LinkerOptions.AdditionalAction != null)
            {
                // Read in pairs: an action name, matched to AssemblyAction without regard to case,
                // then the assembly it applies to. For example, values "copy" and "Foo" map
                // assembly Foo to the Copy action.
                for (int i = 0; i < LinkerOptions.AdditionalAction.Length; i += 2)
                {
                    AssemblyAction action = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), LinkerOptions.AdditionalAction[i], true);
                    context.Actions[LinkerOptions.AdditionalAction[i + 1]] = action;
                }
            }

            if (LinkerOptions.CustomStep != null)
            {
                foreach (string step in LinkerOptions.CustomStep)
                    custom_steps.Add(step);
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                // Duplicate link.xml paths are dropped, so each file becomes one root step.
                foreach (var link in LinkerOptions.IncludeLinkXml.Distinct())
                    p.AddRootMarkingStepBeforeLoadReferences(new UnityResolveFromXmlStep((string)link));

                resolverCreated = true;
            }

            if (LinkerOptions.IncludeAssembly != null)
            {
                foreach (string file in LinkerOptions.IncludeAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(file, ResolveFromAssemblyStep.RootVisibility.Any));

                resolverCreated = true;
            }

            if (LinkerOptions.IncludePublicAssembly != null)
            {
                foreach (string publicFile in LinkerOptions.IncludePublicAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(publicFile, ResolveFromAssemblyStep.RootVisibility.PublicAndFamily));

                resolverCreated = true;
            }

            if (LinkerOptions.IncludeXApi != null)
            {
                foreach (string xml in LinkerOptions.IncludeXApi)
                    p.AddResolutionStep(new ResolveFromXApiStep(new XPathDocument(xml)));

                resolverCreated = true;
            }

            // This option counts as a root source even though its step below is added in every
            // case.
            if (LinkerOptions.IncludeUnityRootAssembly != null)
                resolverCreated = true;

            if (LinkerOptions.IncludeDirectory != null)
            {
                // Directory steps do not set resolverCreated, so directories alone still end in
                // the usage error.
                foreach (var directory in LinkerOptions.IncludeDirectory.Distinct())
                    p.AddResolutionStep(new ResolveAssemblyDirectoryStep(directory));
            }

            p.AddResolutionStep(new SetupAndRegisterUnityRootsSteps(LinkerOptions.IncludeUnityRootAssembly));

            if (!string.IsNullOrEmpty(LinkerOptions.I18n))
                assemblies = ParseI18n(LinkerOptions.I18n);

            // Calendar preservation goes right after PreserveDependencyLookupStep, and only when
            // some I18n assemblies are selected.
            if (assemblies != I18nAssemblies.None)
                p.AddStepAfter(typeof(PreserveDependencyLookupStep), new PreserveCalendarsStep(assemblies));

            // The option is refused: the exception ends the run, and RunDriver reports it as a
            // fatal error.
            if (LinkerOptions.Parameter != null)
                throw new NotImplementedException($"Support for {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.Parameter))} is not implemented yet");

            context.LinkSymbols = LinkerOptions.LinkSymbols;
            context.DeterministicOutput = LinkerOptions.DeterministicMvid;
            context.KeepMembersForDebugger = LinkerOptions.KeepDebugMembers;
            context.KeepTypeForwarderOnlyAssemblies = LinkerOptions.KeepFacades;
            context.AddReflectionAnnotations = LinkerOptions.ExplicitReflection;
            context.KeepDependencyAttributes = LinkerOptions.KeepDepAttributes;
            context.StripResources = !LinkerOptions.DisableStripResources;

            // Each standard step tied to a disabled option is removed by type, so the pipeline
            // keeps only what was asked for.
            if (!LinkerOptions.NewMvid)
                p.RemoveStep(typeof(RegenerateGuidStep));

            if (LinkerOptions.DisableEmbeddedLinkXml)
                p.RemoveStep(typeof(UnityBlacklistStep));

            if (!LinkerOptions.EnableSnapshot)
            {
                p.RemoveStep(typeof(CaptureInputSnapshot));
                p.RemoveStep(typeof(CaptureOutputSnapshot));
            }
            else
            {
                // The snapshot output is set up only when snapshots are on; the copy in UnityRun's
                // finally block relies on this.
                context.SetupSnapshotOutput(LinkerOptions.SnapshotOut);
            }

            if (!LinkerOptions.BuildTestBundle)
                p.RemoveStep(typeof(BuildTestBundle));

            if(!LinkerOptions.EnableIldump)
                p.RemoveStep(typeof(ProcessSnapshots));

            if (LinkerOptions.EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging))
                //Only add this step if direct debugging is enabled.
                p.AddRootMarkingStepBeforeLoadReferences(new ResolveForDebuggerStep());

            // Usage prints the message and help, then exits with code 1.
            if (!resolverCreated)
                Usage($"No resolver was created (use {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.IncludeLinkXml))}, {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.IncludeAssembly))} or {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.IncludeXApi))})");

            var dependenciesFile = LinkerOptions.DependenciesFile;
            NPath dependenciesFullFilePath = null;
            // A plain dependency dump is made only when reporting is off; when reporting is on,
            // the same recorder writes the report file instead.
            var dumpDependencies = LinkerOptions.DumpDependencies && !LinkerOptions.EnableReport;
            // For example, with DumpDependencies alone and no DependenciesFile, the path is
            // Out/linker-dependencies.xml.gz. With EnableReport it is linkreport.xml.gz in the
            // diagnostics folder. A relative DependenciesFile replaces only the file name, and a
            // rooted one is used as given.
            var dependenciesOutputDirectory = dumpDependencies ? LinkerOptions.Out : context.DiagnosticsOutputDirectory;
            var dependenciesFilename = dumpDependencies ? "linker-dependencies.xml.gz" : "linkreport.xml.gz";

            if (dependenciesFile == null)
                dependenciesFullFilePath = dependenciesOutputDirectory.Combine(dependenciesFilename);
            else if (Path.IsPathRooted(dependenciesFile))
                dependenciesFullFilePath = dependenciesFile.ToNPath();
            else
                dependenciesFullFilePath = dependenciesOutputDirectory.Combine(dependenciesFile);

            if (LinkerOptions.DumpDependencies || LinkerOptions.EnableReport)
            {
                if (dependenciesFullFilePath == null)
                    throw new ArgumentNullException(nameof(dependenciesFullFilePath));

                // Any file left by an earlier run is deleted, so the recorder starts from an empty
                // file.
                dependenciesFullFilePath.EnsureParentDirectoryExists();
                dependenciesFullFilePath.DeleteIfExists();

                context.DependenciesFile = dependenciesFullFilePath;
                context.Tracer.AddRecorder(new XmlDependencyRecorder(context, (string)dependenciesFullFilePath));
            }

            // With reporting on, the profile is written even when profiling was not requested on
            // its own.
            if (LinkerOptions.EnableProfiling || LinkerOptions.EnableReport)
                context.ProfilerOutputPath = context.DiagnosticsOutputDirectory.Combine("profile.json");

            context.DotnetRuntime = LinkerOptions.Dotnetruntime;
            context.Architecture = LinkerOptions.Architecture;
            context.Platform = LinkerOptions.Platform;

            context.EnableEngineModuleStripping = LinkerOptions.EnableEngineModuleStripping;
            context.DisableEngineModuleSupport = LinkerOptions.DisableEngineModuleSupport;
            context.KeepOverloadsOfRequiredByNative = LinkerOptions.KeepOverloadsOfRequiredByNative;
            context.DisableRequiredByNativeForFieldsAndProperties = LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
            context.IncludeUnityEngine = LinkerOptions.IncludeUnityEngine;
            context.NoSweepMode = LinkerOptions.NoSweep;
            context.KeepLinkTimeAttributes = LinkerOptions.KeepLinkTimeAttributes;
            context.UnityRootStrategy = LinkerOptions.UnityRootStrategy;
            // A missing flag list becomes an empty set, so later code can check membership without
            // testing for null.
            context.EngineStrippingFlags = LinkerOptions.EngineStrippingFlag == null
                ? new HashSet<EngineStrippingFlags>()
                : new HashSet<EngineStrippingFlags>(LinkerOptions.EngineStrippingFlag);
            context.EngineModulesAssetFile = LinkerOptions.EngineModulesAssetFile;
            context.EditorDataFile = LinkerOptions.EditorDataFile;
            context.DoNotDeleteAssemblies = LinkerOptions.DoNotDeleteAssemblies;
            context.PInvokesListFile = (string)LinkerOptions.OutputPinvokes;

            // All disables are applied first, then all enables, each with an optional assembly
            // name parsed from the value.
            foreach (var optimization in LinkerOptions.DisableOptimization)
            {
                ParseOptimizationValue(optimization, out var codeOptimization, out var assemblyName);
                context.Optimizations.Disable(codeOptimization, assemblyName);
            }
            foreach (var optimization in LinkerOptions.EnableOptimization)
            {
                ParseOptimizationValue(optimization, out var codeOptimization, out var assemblyName);
                context.Optimizations.Enable(codeOptimization, assemblyName);
            }
            context.EnablePredictableOutput = LinkerOptions.EnablePredictableOutput;
            context.TinyStandardGenerationMode = LinkerOptions.TinyStandardGenMode;
            context.EnableImprovedReflection = LinkerOptions.EnableImprovedReflection;

            if (LinkerOptions.ReducedTracing)
                context.EnableReducedTracing = true;

            if (LinkerOptions.UsedAttrsOnly)
                context.KeepUsedAttributeTypesOnly = true;

            if (LinkerOptions.StripSecurity)
                p.AddStepBeforeMarking(new RemoveSecurityStep());

            // The substitution step is added only when at least one substitution file was
            // registered.
            if (LinkerOptions.Substitutions != null && LinkerOptions.Substitutions.Count > 0)
            {
                foreach (string file in LinkerOptions.Substitutions)
                    context.AddSubstitutionFile(file);

                p.AddStepBeforeMarking(new BodySubstituterStep());
            }

            context.Resolver.IgnoreUnresolved = LinkerOptions.SkipUnresolved;
            context.DotnetProfile = LinkerOptions.Dotnetprofile;

            if (LinkerOptions.NoDefaultSearchDirs)
            {
                // Removes the "." and "bin" entries from the resolver's search directories.
                context.Resolver.RemoveSearchDirectory(".");
                context.Resolver.RemoveSearchDirectory("bin");
            }
            
            if (!usingCustomLogger)
                SetupLogger(context);
            
            // Verbose matters only with a custom logger, because SetupLogger already turns message
            // logging on.
            if (LinkerOptions.Verbose)
                context.LogMessages = true;

            if (LinkerOptions.DisablePreserveFeature != null)
            {
                context.ExcludedFeatures = LinkerOptions.DisablePreserveFeature.ToArray();

                // Feature removal steps are skipped in no-sweep mode; only "com" and "etw" are
                // checked by name.
                if (!LinkerOptions.NoSweep)
                {
                    p.AddStepBeforeMarking(new RemoveFeaturesStep
                    {
                        FeatureCOM = context.ExcludedFeatures.Contains("com"),
                        FeatureETW = context.ExcludedFeatures.Contains("etw")
                    });
                }
            }

            // The modification step is added only when at least one feature is on; its inner
            // pipeline holds only the enabled steps.
            if (context.Features.AnyEnabled)
            {
                var modificationPipeline = CreateModificationPipeline(context);
                p.AddStepBeforeMarking(new ModificationStep(modificationPipeline));
            }

            // The unreachable-block removal step is added before marking on every run; locals-init
            // clearing and sealing are added before output on every run.
            p.AddStepBeforeMarking(new RemoveUnreachableBlocksStep());
            p.AddStepBeforeOutput(new ClearInitLocalsStep());
            p.AddStepBeforeOutput(new SealerStep());

            context.EnableDebugger = LinkerOptions.EnableDebugger;
        }

        /// <summary>
        /// Picks the logger by option: diagnostic when reporting, high-importance filtering under
        /// editor options, and the console otherwise. Message logging is then always turned on.
        /// </summary>
        static void SetupLogger(UnityLinkContext context)
        {
            if (LinkerOptions.EnableReport)
            {
                context.Logger = new DiagnosticLogger(context);
            }
            else if (LinkerOptions.UseEditorOptions)
            {
                context.Logger = new FilteredLogger(MessageImportance.High);
            }
            else
            {
                context.Logger = new ConsoleLogger();
            }

            context.LogMessages = true;
        }

        /// <summary>
        /// Splits "name" or "name:assembly". For example, "ipconstprop:Assembly-CSharp" gives
        /// IPConstantPropagation and the assembly name "Assembly-CSharp", while "ipconstprop" alone
        /// gives a null assembly name. Any segment after the second is ignored.
        /// </summary>
        static void ParseOptimizationValue(string value, out CodeOptimizations optimization, out string assemblyName)
        {
            // Null or empty input throws ArgumentNullException; an unknown name makes Enum.Parse
            // throw.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException(nameof(value));

            var pair = value.Split(':');

            //backwards compatibility in case any code depends on ipconstprop not doing EnumParse(IpConstProp)
            if (pair[0].ToLower() == "ipconstprop")
                optimization = CodeOptimizations.IPConstantPropagation;
            else
                optimization = (CodeOptimizations)Enum.Parse(typeof(CodeOptimizations), pair[0], ignoreCase: true);

            if (pair.Length == 1)
                assemblyName = null;
            else
                assemblyName = pair[1];
        }
        
        /// <summary>
        /// Builds the inner modification pipeline, appending each enabled step in the fixed order
        /// below.
        /// </summary>
        private ModificationPipeline CreateModificationPipeline(UnityLinkContext context)
        {
            ModificationPipeline pipeline = new ModificationPipeline();

            // Platform and architecture fixing also need a value in the context; with the feature
            // on but no platform or architecture set, the step is left out.
            if (context.Features.IsEnabledForAny(Feature.PlatformFixing)
                && context.Platform != null)
                pipeline.AppendStep(new PlatformFixingStep());

            if (context.Features.IsEnabledForAny(Feature.ArchitectureFixing)
                && context.Architecture != null)
                pipeline.AppendStep(new ArchitectureFixingStep());

            if (context.Features.IsEnabledForAny(Feature.EmptyNonReturningMethodRemoval))
                pipeline.AppendStep(new RemoveNonReturningEmptyCallsStep());
            if (context.Features.IsEnabledForAny(Feature.Inlining))
                pipeline.AppendStep(new InlineDeterminableCallsStep());
            if (context.Features.IsEnabledForAny(Feature.InlineGetters))
                pipeline.AppendStep(new InlineGettersStep());
            if (context.Features.IsEnabledForAny(Feature.InlineSetters))
                pipeline.AppendStep(new InlineSettersStep());
            if (context.Features.IsEnabledForAny(Feature.ConstantCompareReduction))
                pipeline.AppendStep(new ConstantCompareReductionStep());
            if (context.Features.IsEnabledForAny(Feature.UnreachableBranchRemoval))
                pipeline.AppendStep(new UnreachableBranchRemovalStep());
            if (context.Features.IsEnabledForAny(Feature.CleanupStrandedUnusedStores))
                pipeline.AppendStep(new CleanupStrandedUnusedStoresStep());
            if (context.Features.IsEnabledForAny(Feature.CleanupEmptyBranches))
                pipeline.AppendStep(new CleanupEmptyBranchesStep());
            if (context.Features.IsEnabledForAny(Feature.CleanupUnusedLocals))
                pipeline.AppendStep(new CleanupUnusedLocalsStep());
            if (context.Features.IsEnabledForAny(Feature.EmptyScopeRemoval))
                pipeline.AppendStep(new EmptyScopeRemovalStep());
            
            return pipeline;
        }

        /// <summary>
        /// Fixed step order for every run. ParseArguments then removes steps by type and inserts
        /// new steps relative to anchors such as PreserveDependencyLookupStep, so renaming or
        /// dropping a step here changes where those insertions land.
        /// </summary>
        private UnityPipeline GetStandardPipeline()
        {
            var pipeline = new UnityPipeline();
            pipeline.AppendStep(new SetupAndRegisterUnityEngineSteps());
            pipeline.AppendStep(new WindowsRuntimeSupportStep());
            pipeline.AppendStep(new LoadReferencesStep());
            pipeline.AppendStep(new ResolveFromDescriptorsStep());
            pipeline.AppendStep(new UnityBlacklistStep());
            pipeline.AppendStep(new PreserveDependencyLookupStep());
            pipeline.AppendStep(new EarlyReportGenerationStep(_originalArguments));
            pipeline.AppendStep(new CaptureInputSnapshot());
            pipeline.AppendStep(new BuildTestBundle(_originalArguments));
            pipeline.AppendStep(new ResolveTestsStep());
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new UnityTypeMapStep());
            pipeline.AppendStep(new BeforeMarkReportGenerationStep());
            pipeline.AppendStep(new UnityMarkStep());
            pipeline.AppendStep(new UnitySweepStep());
            pipeline.AppendStep(new UnityCodeRewriterStep());
            pipeline.AppendStep(new CleanStep());
            pipeline.AppendStep(new StubifyStep());
            pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new RegenerateGuidStep());
            pipeline.AppendStep(new UnityOutputStep());
            pipeline.AppendStep(new LinkerToEditorDataGenerationStep());
            pipeline.AppendStep(new ReportGenerationStep());
            pipeline.AppendStep(new CaptureOutputSnapshot());
            pipeline.AppendStep(new ProcessSnapshots());
            return pipeline;
        }

        /// <summary>
        /// Defaults that hold until ParseArguments overwrites the core and user actions, and the
        /// output directory when Out is given.
        /// </summary>
        protected override LinkContext GetDefaultContext(Pipeline pipeline)
        {
            var context = new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
            {
                CoreAction = AssemblyAction.Skip,
                UserAction = AssemblyAction.Link,
                OutputDirectory = "output"
            };

            return context;
        }

        static void Usage(string msg)
        {
            Console.WriteLine(LinkerName);
            if (msg != null)
            {
                Console.WriteLine("Error: " + msg);
            }

            // Help is printed for the assembly that defines LinkerOptions.
            OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);

            Environment.Exit(1);
        }

        static void Version()
        {
            // The version shown is that of the running assembly; the process then exits with code
            // 1.
            Console.WriteLine("{0} Version {1}", LinkerName, Assembly.GetExecutingAssembly().GetName().Version);
            Environment.Exit(1);
        }
    }
}
