/*
 * Declares the linker's command-line options as static fields and turns an argument array into a
 * checked, fully derived option set. InitAndSetup drives the whole flow. It restores defaults,
 * ends with false on a help request or unknown arguments, and throws ArgumentException for legacy
 * switches or invalid combinations. It then runs derivation steps in a fixed order, and each step
 * may overwrite values the user or an earlier step set. Editor mode and dots mode are mutually
 * exclusive presets: both call a shared common step, then add their own preserve-feature
 * exclusions, optimization switches and rule-set features. Because all state is static, the values
 * left by the last InitAndSetup call are what every reader of these fields sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Linker;
using NiceIO;
using Unity.Options;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace Unity.Linker
{
    /// <summary>
    /// Every option is a public static field, and OptionsParser.Prepare is given this assembly to
    /// fill them in. Fields without HelpDetails are either hidden or exist only to be set by the
    /// derivation steps below.
    /// </summary>
    [ProgramOptions]
    public sealed class LinkerOptions
    {
        [HelpDetails("Add a directory where the linker will look for assemblies"), OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        [HelpDetails("Add a directory where the linker will look for descriptor files"), OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'"), OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// SetToDefaults starts this at Skip, but SetupOtherArgumentsCommon forces Link in both
        /// editor and dots modes, discarding any value given on the command line.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip"), OptionAlias("c")]
        public static AssemblyAction CoreAction;

        /// <summary>
        /// Defaults to Link in SetToDefaults, and no derivation step in this class changes it.
        /// </summary>
        [HelpDetails("Action on the user assemblies, skip, copy or link, default to link"), OptionAlias("u")]
        public static AssemblyAction UserAction;

        [HelpDetails("Action per assembly"), OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline."), OptionAlias("s")]
        public static string[] CustomStep;

        [HelpDetails("Link from an XML descriptor"), OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies"), OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies"), OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;

        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public static NPath[] IncludeDirectory;

        [HelpDetails("Link from an mono-api-info descriptor"), OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// When left empty, editor and dots modes both turn it into "none". Dots mode with the
        /// UnityTiny profile rejects any other non-empty value and then forces "none" anyway.
        /// </summary>
        [HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all"), OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Defaults to Conservative. In editor and dots modes it picks which feature lists and root
        /// strategy are applied, and in editor mode any value outside the three handled cases
        /// throws NotSupportedException.
        /// </summary>
        [HelpDetails("How conservative or aggressive to be")]
        public static RuleSet RuleSet;

        [HideFromHelp, OptionAlias("m")]
        public static string[] Parameter;

        /// <summary>
        /// Forced to true by SetupOtherArgumentsCommon and by
        /// SetupOtherArgumentsForPredictableOutput, so editor, dots and predictable-output runs
        /// always link symbols.
        /// </summary>
        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        /// <summary>
        /// Besides the command line, this is only ever set to true, by
        /// SetupKeepDebugMembersIfAppropriate when the editor flags allow debugging or mark a
        /// development build.
        /// </summary>
        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Create a new unique guid for each linked module")]
        public static bool NewMvid;

        /// <summary>
        /// Forced to true in editor and dots modes by SetupOtherArgumentsCommon.
        /// </summary>
        [HelpDetails("The new unique guid for each linked module will be deterministic"), OptionAlias("deterministic")]
        public static bool DeterministicMvid;

        /// <summary>
        /// Editor mode sets this false. Predictable output sets it true, and because dots mode
        /// enables predictable output, dots runs end with facades kept.
        /// </summary>
        [HelpDetails("Facade assemblies will not be linked away")]
        public static bool KeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number"), OptionAlias("v")]
        public static bool Version;

        /// <summary>
        /// Hidden field; BlockLegacyOptionsIfUsed throws for any non-empty value and points to
        /// NewMvid instead.
        /// </summary>
        [HideFromHelp] public static string G;

        /// <summary>
        /// Hidden field; any non-empty value makes BlockLegacyOptionsIfUsed throw and name
        /// LinkSymbols as the replacement.
        /// </summary>
        [HideFromHelp] public static string B;

        /// <summary>
        /// Hidden field; any non-empty value makes BlockLegacyOptionsIfUsed throw and name
        /// KeepFacades as the replacement.
        /// </summary>
        [HideFromHelp] public static string T;

        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails(
            "Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp] public static bool DumpDependencies;

        [HelpDetails(
            "A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails(
            "The directory where snapshots should be placed.  Defaults to %TEMP%\\UnityLinker//Snapshots")]
        public static string SnapshotOut;

        [HelpDetails(
            "Creates a directory with all inputs needed to create a precompiled code size or performance test.  Requires --enable-snapshot")]
        public static bool BuildTestBundle;

        [HelpDetails(
            "UnityLinker will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnablePause;

        [HelpDetails(
            "UnityLinker will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnableExitPause;
        [HelpDetails(
             "Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly;

        [HelpDetails(
            "Keep attributes used for manual dependency tracking. Defaults to false")]
        public static bool KeepDepAttributes;

        [HelpDetails(
            "Enables performance profiling  A profile.json file will be generated in the output directory")]
        public static bool EnableProfiling;

        /// <summary>
        /// SetupArguments sets this to true whenever DisableStripSecurity is false, so passing it
        /// on the command line only matters together with DisableStripSecurity.
        /// </summary>
        [HelpDetails(
            "In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity;

        /// <summary>
        /// The only way to stop SetupArguments from forcing StripSecurity on; when true,
        /// StripSecurity keeps its command-line value.
        /// </summary>
        [HideFromHelp] public static bool DisableStripSecurity;

        [HelpDetails(
            "Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources;

        /// <summary>
        /// Hidden; turned on by editor mode.
        /// </summary>
        [HideFromHelp] public static bool SkipUnresolved;

        /// <summary>
        /// A non-null profile is what triggers SetupOtherArgumentsBasedOnProfile. Editor and dots
        /// modes require it, and IncludeProfileSearchDirs and IncludeProfileDescriptors are
        /// rejected without it.
        /// </summary>
        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        /// <summary>
        /// Editor mode requires an explicit value. Dots mode replaces Undefined with Il2Cpp before
        /// computing its preserve-feature exclusions.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        /// <summary>
        /// May stay null. The preserve-feature steps then skip their COM and Windows checks, except
        /// that editor mode with the Experimental rule set refuses a null platform.
        /// </summary>
        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;

        [HelpDetails("Enables the same set of options that are used by dots")]
        public static bool UseDotsOptions;

        [HelpDetails("Disables output to stdout")]
        public static bool Silent;

        /// <summary>
        /// Editor and dots modes append feature names such as "remoting", "sre", "com" and "etw"
        /// after any values the user gave; the list is created if it was null.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        /// <summary>
        /// Hidden; dots mode with the Experimental rule set appends its feature set here, creating
        /// the list if needed.
        /// </summary>
        [HideFromHelp] public static List<Feature> EnableFeature;

        /// <summary>
        /// Hidden; editor mode with the Experimental rule set appends its optimization feature set
        /// here, creating the list if needed.
        /// </summary>
        [HideFromHelp] public static List<Feature> EnableFeatureForCore;

        [HideFromHelp] public static List<Feature> EnableFeatureForUser;
        
        [HideFromHelp] public static List<Feature> EnableFeatureForUnity;
        
        [HideFromHelp]  public static bool SkipModificationExceptions;
        
        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool AllowVisibilityChanges;

        /// <summary>
        /// Read only by SetupKeepDebugMembersIfAppropriate, where either AllowDebugging or
        /// Development turns on KeepDebugMembers.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool EnableEngineModuleStripping;

        /// <summary>
        /// No help entry; set to true by dots mode.
        /// </summary>
        public static bool DisableEngineModuleSupport;

        /// <summary>
        /// No help entry; set to true by editor mode.
        /// </summary>
        public static bool KeepOverloadsOfRequiredByNative;

        /// <summary>
        /// No help entry; set to true by editor mode.
        /// </summary>
        public static bool DisableRequiredByNativeForFieldsAndProperties;

        [HelpDetails("Enables special engine stripping behaviors")]
        public static List<EngineStripping.EngineStrippingFlags> EngineStrippingFlag;

        [HelpDetails("Path to the modules.asset file.  Required if engine module stripping is enabled")]
        public static NPath EngineModulesAssetFile;

        [HelpDetails("Path to the file containing data from the editor.  Required if engine module stripping is enabled")]
        public static NPath EditorDataFile;

        /// <summary>
        /// No help entry; set to true by editor mode.
        /// </summary>
        public static bool IncludeUnityEngine;

        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[] IncludeUnityRootAssembly;

        /// <summary>
        /// Defaults to UltraConservative. Editor mode changes it to LessConservative for the
        /// Aggressive and Experimental rule sets.
        /// </summary>
        [HideFromHelp]  public static UnityRootResolutionStrategy UnityRootStrategy;

        public static bool NoSweep;

        public static bool KeepLinkTimeAttributes;

        /// <summary>
        /// Checked after the editor and dots presets have run, so dots mode, which sets this, also
        /// triggers SetupOtherArgumentsForPredictableOutput.
        /// </summary>
        [HelpDetails("Ensures the output is predictable.  This will enable/disable options that would normally lead to assemblies being removed")]
        public static bool EnablePredictableOutput;
        /// <summary>
        /// No help entry; set to true only by SetupOtherArgumentsForPredictableOutput.
        /// </summary>
        public static bool DoNotDeleteAssemblies;

        [HelpDetails("Enables dumping of assemblies to il and running peverify.  Requires --enable-snapshot.  Will cause noticeable increase in runtime.")]
        public static bool EnableIldump;

        /// <summary>
        /// SetupArguments creates this list if it is null and always adds InterfaceFolding. Later
        /// steps append to it without null checks, so they depend on running after SetupArguments.
        /// </summary>
        [HideFromHelp, OptionAlias("disable-opt")]
        public static List<string> DisableOptimization;

        /// <summary>
        /// SetupArguments creates this list if it is null, which the dots preset relies on when it
        /// appends BeforeFieldInit.
        /// </summary>
        [HideFromHelp, OptionAlias("enable-opt")]
        public static List<string> EnableOptimization;

        /// <summary>
        /// When set, InitAndSetup's final step also disables FoldConstBranches and BeforeFieldInit,
        /// even if a preset already added them; the list keeps duplicates.
        /// </summary>
        [HideFromHelp]
        public static bool TinyStandardGenMode;
        [HideFromHelp]
        public static bool ExplicitReflection;

        /// <summary>
        /// Hidden; turned on by editor mode.
        /// </summary>
        [HideFromHelp]
        public static bool EnableImprovedReflection;

        [HelpDetails("Indicate that this is a build with managed debugging enabled. Additional managed code may be preserved.")]
        public static bool EnableDebugger;


        [HideFromHelp]
        public static bool Verbose;

        [HelpDetails("Configuration file with field or methods substitution rules")]
        public static List<NPath> Substitutions;

        [HelpDetails("Output a JSON file with all modules and entry points of the P/Invokes found")]
        public static NPath OutputPinvokes;

        /// <summary>
        /// Returns every static option to its baseline. Static fields keep values from an earlier
        /// run in the same process, so without this reset a second InitAndSetup call would inherit
        /// them. Any new option field needs a line here too.
        /// </summary>
        static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            UserAction = AssemblyAction.Link;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludePublicAssembly = null;
            IncludeDirectory = null;
            IncludeXApi = null;
            I18n = null;
            RuleSet = RuleSet.Conservative;
            Parameter = null;
            LinkSymbols = false;
            KeepDebugMembers = false;
            NewMvid = false;
            DeterministicMvid = false;
            KeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;
            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;
            EnableSnapshot = false;
            BuildTestBundle = false;
            SnapshotOut = null;
            EnablePause = false;
            EnableExitPause = false;
            UsedAttrsOnly = false;
            EnableProfiling = false;
            StripSecurity = false;
            DisableStripSecurity = false;
            SkipUnresolved = false;
            DisableStripResources = false;
            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;
            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;
            UseEditorOptions = false;
            UseDotsOptions = false;
            Silent = false;
            NoDefaultSearchDirs = false;
            DisablePreserveFeature = null;
            EnableFeature = null;
            EnableFeatureForCore = null;
            EnableFeatureForUser = null;
            EnableFeatureForUnity = null;
            SkipModificationExceptions = false;
            AllowVisibilityChanges = false;
            EditorSettingsFlag = EditorSettingsFlags.None;
            EnableEngineModuleStripping = false;
            DisableEngineModuleSupport = false;
            KeepOverloadsOfRequiredByNative = false;
            DisableRequiredByNativeForFieldsAndProperties = false;
            EngineStrippingFlag = null;
            EngineModulesAssetFile = null;
            EditorDataFile = null;
            IncludeUnityEngine = false;
            IncludeUnityRootAssembly = null;
            UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;
            NoSweep = false;
            KeepLinkTimeAttributes = false;
            EnablePredictableOutput = false;
            DoNotDeleteAssemblies = false;
            DisableOptimization = null;
            EnableOptimization = null;
            EnableIldump = false;
            ExplicitReflection = false;
            TinyStandardGenMode = false;
            EnableImprovedReflection = false;
            EnableDebugger = false;
            KeepDepAttributes = false;
            Verbose = false;
            Substitutions = null; 
            OutputPinvokes = null;

            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false when the caller should stop without linking, either because help was shown
        /// or because unknown arguments were found. Validation failures throw instead of returning.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            // Reset must come first, before help handling or parsing, so that neither sees values
            // left from a previous call.
            SetToDefaults();

            // An empty argument array is treated like an explicit help request.
            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
                return false;
            }

            // Prepare fills the static fields and returns the arguments it could not match. For
            // example, a misspelled switch ends up in left and is printed below.
            var left = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, OptionsHelpers.CommonCustomOptionParser).ToList();

            if (left.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var l in left)
                {
                    Console.WriteLine("\t {0}", l);
                }
                return false;
            }

            // Legacy checks and validation run on the raw parsed values, before any derivation
            // step can change them.
            BlockLegacyOptionsIfUsed();

            ValidateArguments();

            // Must run before the preset steps, because it guarantees that DisableOptimization and
            // EnableOptimization are non-null lists for them to append to.
            SetupArguments();

            // Validation has already made editor and dots modes mutually exclusive, so at most one
            // of these two presets runs.
            if (UseEditorOptions) SetupOtherArgumentsForUseEditorOptions();

            if (UseDotsOptions) SetupOtherArgumentsForUseDotsOptions();
    
            // Runs after editor mode, so the IncludeProfileDescriptors value forced by editor mode
            // takes effect here and adds the profile's descriptor directories.
            if (Dotnetprofile != null) SetupOtherArgumentsBasedOnProfile();

            // Runs after the dots preset, which sets EnablePredictableOutput, so a dots run also
            // gets DoNotDeleteAssemblies, KeepFacades and LinkSymbols.
            if (EnablePredictableOutput) SetupOtherArgumentsForPredictableOutput();

            if (TinyStandardGenMode) SetupOtherArgumentsForTinyStandardGenMode();

            return true;
        }

        /// <summary>
        /// G, B and T are hidden fields whose non-empty values are rejected. An empty string counts
        /// the same as not given, because the checks use IsNullOrEmpty.
        /// </summary>
        static void BlockLegacyOptionsIfUsed()
        {
            if (!string.IsNullOrEmpty(G))
                throw new ArgumentException("The -g <bool> argument has changed.  Please use " + OptionsFormatter.NameFor<LinkerOptions>(nameof(NewMvid)) + " to enable the guid regeneration step");

            if (!string.IsNullOrEmpty(B))
                throw new ArgumentException("The -b <bool> argument has changed.  Please use " + OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkSymbols)) + " to enable symbol linking");

            if (!string.IsNullOrEmpty(T))
                throw new ArgumentException("The -t <bool> argument has changed.  Please use " + OptionsFormatter.NameFor<LinkerOptions>(nameof(KeepFacades)) + " to keeping facade assemblies");
        }

        
        /// <summary>
        /// Checks only combinations the user supplied, because it runs before any derivation step
        /// fills in values. For example, editor mode with RuleSet Experimental and no Platform
        /// throws, while the same command with Conservative passes.
        /// </summary>
        static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile)) + " is required when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions)) + " is used");

                if (Dotnetruntime == DotnetRuntime.Undefined)
                    throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetruntime)) + " is required when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions)) + " is used");

                if (RuleSet == RuleSet.Experimental && Platform == null)
                    throw new ArgumentException(string.Format("The {0} is required when {1} and the value of {2} is {3}", OptionsFormatter.NameFor<LinkerOptions>(nameof(Platform)), OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions)), OptionsFormatter.NameFor<LinkerOptions>(nameof(RuleSet)), RuleSet));
            }

            if (UseDotsOptions)
            {

                if (Dotnetprofile == null)
                    throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile)) + " is required when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(UseDotsOptions)) + " is used");

                // For example, dots mode with profile UnityTiny and I18n "cjk" throws, while an
                // empty value or "none" passes and is later forced to "none".
                if (!string.IsNullOrEmpty(I18n) && I18n != "none" && Dotnetprofile == Profile.UnityTiny)
                    throw new ArgumentException(string.Format("When using dots options and the profile is {0}, the only supported value for {1} is `none`", Profile.UnityTiny, OptionsFormatter.NameFor<LinkerOptions>(nameof(I18n))));

                if (IncludeUnityRootAssembly != null && IncludeUnityRootAssembly.Any())
                    throw new ArgumentException(OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeUnityRootAssembly)) + " cannot be used with dots options.  Use " + OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludePublicAssembly)) + " or " + OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeAssembly)) + " instead");
            }

            // This check comes after the per-mode checks, so a command that sets both modes may
            // first fail on a missing profile instead of this message.
            if (UseDotsOptions && UseEditorOptions)
            {
                throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(UseDotsOptions)) + " and " + OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions)) + " cannot be used together");
            }

            // Both profile-related switches depend on Dotnetprofile, because
            // SetupOtherArgumentsBasedOnProfile reads its directories and only runs when it is
            // non-null.
            if (Dotnetprofile == null && IncludeProfileSearchDirs)
                throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileSearchDirs)) + " can only be used when the " + OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile)) + " option is used");

            if (Dotnetprofile == null && IncludeProfileDescriptors)
                throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileDescriptors)) + " can only be used when the " + OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile)) + " option is used");

            if (Dotnetprofile == Profile.UnityTiny && IncludeProfileDescriptors)
                throw new ArgumentException("The " + OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileDescriptors)) + " is not supported with profile `" + Profile.UnityTiny.Name + "`");
        }

        /// <summary>
        /// Applies the settings every run gets, whichever preset is chosen. InterfaceFolding is
        /// always disabled, and security stripping is always on unless DisableStripSecurity is set.
        /// </summary>
        static void SetupArguments()
        {
            if (DisableOptimization == null)
                DisableOptimization = new List<string>();

            if (EnableOptimization == null)
                EnableOptimization = new List<string>();

            DisableOptimization.Add(CodeOptimizations.InterfaceFolding.ToString());


            if (!DisableStripSecurity)
                StripSecurity = true;

        }

        /// <summary>
        /// Forces on the options listed for predictable output. It runs either when the user asks
        /// for predictable output or when dots mode turns it on.
        /// </summary>
        static void SetupOtherArgumentsForPredictableOutput()
        {
            DoNotDeleteAssemblies = true;
            KeepFacades = true;
            LinkSymbols = true;
        }

        /// <summary>
        /// Appends to DisableOptimization without a null check; SetupArguments has already created
        /// the list by the time InitAndSetup reaches this step.
        /// </summary>
        static void SetupOtherArgumentsForTinyStandardGenMode()
        {
            DisableOptimization.Add(CodeOptimizations.FoldConstBranches.ToString());
            DisableOptimization.Add(CodeOptimizations.BeforeFieldInit.ToString());
        }

        /// <summary>
        /// Only called when Dotnetprofile is non-null, so the profile members used below can be
        /// read directly. The lists are created on demand and extended, so user-given directories
        /// stay in front of the profile ones.
        /// </summary>
        static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
                    DescriptorDirectory = new List<NPath>();

                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, RuleSet));
            }

            // IncludeLinkXml is only guaranteed non-null when a profile is set; without a profile
            // it stays null unless the user passed link XML files.
            if (IncludeLinkXml == null)
                IncludeLinkXml = new List<NPath>();

            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
                    SearchDirectory = new List<NPath>();

                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }

        /// <summary>
        /// Shared by the editor and dots presets. It overwrites CoreAction, LinkSymbols and
        /// DeterministicMvid whatever the user passed, and fills I18n only when it was left empty.
        /// </summary>
        static void SetupOtherArgumentsCommon()
        {
            if (string.IsNullOrEmpty(I18n))
                I18n = "none";

            CoreAction = AssemblyAction.Link;
            LinkSymbols = true;
            DeterministicMvid = true;

            // Relies on SetupArguments having created DisableOptimization.
            DisableOptimization.Add(CodeOptimizations.FoldConstBranches.ToString());
        }

        /// <summary>
        /// Builds the editor-mode list of link-XML features to ignore. For example, Experimental
        /// with Il2Cpp on a platform without COM adds remoting, sre, com and etw. With any other
        /// rule set, only etw can be added, and only for a known non-Windows platform; a null
        /// platform adds nothing.
        /// </summary>
        static void SetupDisablePreserveFeaturesForEditorMode()
        {
            if (DisablePreserveFeature == null)
                DisablePreserveFeature = new List<string>();

            if (RuleSet == RuleSet.Experimental)
            {
                if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                    DisablePreserveFeature.Add("remoting");

                // The sre entry is added either for the Il2Cpp runtime or for an AOT profile,
                // whichever runtime is chosen.
                if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
                    DisablePreserveFeature.Add("sre");

                if (Platform != null && !Platform.SupportsCom)
                    DisablePreserveFeature.Add("com");

                DisablePreserveFeature.Add("etw");
            }
            else
            {
                if (Platform != null && !Platform.IsWindows)
                    DisablePreserveFeature.Add("etw");
            }
        }

        /// <summary>
        /// Same idea as the editor version, but it does not depend on RuleSet, except for etw.
        /// Because dots mode has already defaulted the runtime to Il2Cpp, an unset runtime still
        /// yields remoting and sre.
        /// </summary>
        static void SetupDisablePreserveFeaturesForDotsMode()
        {
            if (DisablePreserveFeature == null)
                DisablePreserveFeature = new List<string>();

            if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                DisablePreserveFeature.Add("remoting");

            if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
                DisablePreserveFeature.Add("sre");

            if (Platform != null && !Platform.SupportsCom)
                DisablePreserveFeature.Add("com");

            // && binds tighter than ||, so etw is added only for an AOT profile and then either on
            // a known non-Windows platform or with the Experimental rule set. For example, an AOT
            // profile with Experimental and a null Platform adds etw, while a non-AOT profile
            // never does.
            if (Dotnetprofile is UnityAotProfile && (Platform != null && !Platform.IsWindows || RuleSet == RuleSet.Experimental))
            {
                DisablePreserveFeature.Add("etw");
            }
        }

        
        /// <summary>
        /// Applies the editor preset. The fixed assignments come first, then the common step and
        /// the preserve-feature list, then the rule-set switch, which can overwrite earlier values
        /// such as KeepFacades and UnityRootStrategy.
        /// </summary>
        static void SetupOtherArgumentsForUseEditorOptions()
        {
            IncludeProfileDescriptors = true;
            KeepFacades = false;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            EnableImprovedReflection = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;

            // Editor mode disables BeforeFieldInit, whereas dots mode enables it.
            DisableOptimization.Add(CodeOptimizations.BeforeFieldInit.ToString());

            SetupOtherArgumentsCommon();
            SetupDisablePreserveFeaturesForEditorMode();

            // Only Conservative and Aggressive consult the editor flags for debug members;
            // Experimental never turns KeepDebugMembers on here.
            switch (RuleSet)
            {
                case RuleSet.Conservative:
                {
                    SetupKeepDebugMembersIfAppropriate();

                    break;
                }

                case RuleSet.Aggressive:
                {
                    UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                    SetupKeepDebugMembersIfAppropriate();
                    
                    break;
                }

                case RuleSet.Experimental:
                {
                    KeepFacades = false;
                    UsedAttrsOnly = true;

                    UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                    if (EnableFeatureForCore == null)
                        EnableFeatureForCore = new List<Feature>();

                    // These features go only to EnableFeatureForCore, and AddRange keeps anything
                    // the user already listed.
                    EnableFeatureForCore.AddRange(new[] { Feature.EmptyNonReturningMethodRemoval, Feature.Inlining, Feature.InlineGetters, Feature.InlineSetters, Feature.ConstantCompareReduction, Feature.PlatformFixing, Feature.UnreachableBranchRemoval, Feature.CleanupStrandedUnusedStores, Feature.CleanupEmptyBranches, Feature.EmptyScopeRemoval });
                    break;
                }

                default:
                    throw new NotSupportedException(string.Format("Unsupported {0} value of {1}", nameof(RuleSet), RuleSet));
            }
        }
        
        /// <summary>
        /// Applies the dots preset. The common step runs first, so its FoldConstBranches entry and
        /// I18n default are in place. Setting EnablePredictableOutput here makes InitAndSetup run
        /// the predictable-output step afterwards.
        /// </summary>
        static void SetupOtherArgumentsForUseDotsOptions()
        {
            SetupOtherArgumentsCommon();

            EnablePredictableOutput = true;

            // Dots validation does not require a runtime, so Undefined becomes Il2Cpp here, before
            // the preserve-feature step reads it.
            if (Dotnetruntime == DotnetRuntime.Undefined)
                Dotnetruntime = DotnetRuntime.Il2Cpp;

            if (Dotnetprofile == Profile.UnityTiny)
                I18n = "none";

            UsedAttrsOnly = true;
            DisableEngineModuleSupport = true;
            
            EnableOptimization.Add(CodeOptimizations.BeforeFieldInit.ToString());

            SetupDisablePreserveFeaturesForDotsMode();

            // Unlike editor mode, every rule set other than Experimental falls to default here, so
            // no value throws.
            switch (RuleSet)
            {
                case RuleSet.Experimental:
                {
                
                    if (EnableFeature == null)
                        EnableFeature = new List<Feature>();

                    // Dots Experimental adds its features to EnableFeature rather than to the
                    // core-only list, and its set also includes CleanupUnusedLocals.
                    EnableFeature.AddRange(new[]
                        {Feature.EmptyNonReturningMethodRemoval, Feature.EmptyScopeRemoval, Feature.UnreachableBranchRemoval, Feature.PlatformFixing, Feature.Inlining, Feature.InlineGetters, Feature.InlineSetters, Feature.ConstantCompareReduction, Feature.CleanupStrandedUnusedStores, Feature.CleanupEmptyBranches, Feature.CleanupUnusedLocals});
                    break;
                }

                default:
                {
                    SetupKeepDebugMembersIfAppropriate();
                    break;
                }
            }
        }

        /// <summary>
        /// Only ever sets KeepDebugMembers to true, never false, so a value from the command line
        /// survives. Development alone, or AllowDebugging alone, is enough.
        /// </summary>
        static void SetupKeepDebugMembersIfAppropriate()
        {
            if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) || EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
                KeepDebugMembers = true;
        }
    }
}
