/*
 * Runs a script-updating pass driven by a compiler response file. Main first checks for a
 * configuration-dump mode, then requires five positional arguments. It parses the response file
 * and builds a configuration provider from the referenced assemblies whose paths match a regex. It
 * then runs a C# updater over the listed sources, together with their defines and references.
 * Changed sources are written to an output folder along with an updates.txt mapping, and a timing
 * summary is printed. Parse and config-collection times are measured up front and passed down so
 * the final summary can add them to the update and save times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;
using Assembly = System.Reflection.Assembly;

namespace ScriptUpdater
{
    class Program
    {
        /// <summary>
        /// Positional order of the normal command line; Main reads each argument by these indices.
        /// </summary>
        const byte LanguageToUpdateArgumentIndex = 0;
        const byte UnityDataPathArgumentIndex = 1;
        const byte OutputPathArgumentIndex = 2;
        const byte ConfigurationSourcesFilterArgumentIndex = 3;
        const byte ResponseFileArgumentIndex = 4;
        /// <summary>
        /// Main only checks for at least this many arguments, so any extra arguments are ignored.
        /// </summary>
        const byte ExpectedArgumentCount = 5;

        /// <summary>
        /// Returns the delegate's result and reports its wall-clock duration in milliseconds
        /// through the out parameter; if the delegate throws, the exception propagates.
        /// </summary>
        private static T Profile<T>(Func<T> toProfile, out long elapsedTime)
        {
            var sw = Stopwatch.StartNew();
            var retVal = toProfile();
            sw.Stop();
            elapsedTime = sw.ElapsedMilliseconds;
            return retVal;
        }

        static int Main(string[] args)
        {
            // Exactly two arguments with this flag print the configuration found in the assembly
            // at args[1] and exit with Success, skipping the five-argument check.
            if (args.Length == 2 && args[0] == "--dump-config")
            {
                DumpConfiguration(args[1]);
                return ReturnValues.Success;
            }

            if (args.Length < ExpectedArgumentCount)
            {
                Console.Error.WriteLine("Too few arguments provided to ScriptUpdater. Expected {0} (source extension, unity editor path, output path, configuration sources regex filter and response file path ) got {1} ({2})", ExpectedArgumentCount, args.Length, string.Join(",", args));
                return ReturnValues.InvalidCommandLineArguments;
            }

            // Parsing the response file, collecting the configuration and choosing the updater all
            // happen before the try block. Exceptions from these steps therefore leave Main
            // instead of being mapped to InternalError.
            var responseFile = Profile(
                () => CompilerResponseFileParser.Parse(new StreamReader(args[ResponseFileArgumentIndex].Unquote())),
                out var responseFileParseTime);
            var logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Script Updater", LogLevel.Info);
            // The fourth argument, once unquoted, becomes the regex that decides which reference
            // paths are scanned for updater configurations.
            var configProvider = Profile(
                () => ConfigurationProviderFor(
                    responseFile,
                    new Regex(args[ConfigurationSourcesFilterArgumentIndex].Unquote(), RegexOptions.Compiled),
                    logger
                ),
                out var collectConfigTime);

            // Any language other than "cs" makes ScriptUpdaterFor throw here, outside the try.
            var updater = ScriptUpdaterFor(args[LanguageToUpdateArgumentIndex], configProvider, logger);

            string outputPath = args[OutputPathArgumentIndex].Unquote();

            try
            {
                // Any exception from updating or saving is printed to stderr after a blank line
                // and turned into InternalError (130).
                return UpdateLanguage(updater, responseFile, args[UnityDataPathArgumentIndex].Unquote(), outputPath, responseFileParseTime, collectConfigTime);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{Environment.NewLine}{e}");
                return ReturnValues.InternalError;
            }
        }

        private static void DumpConfiguration(string assemblyPath)
        {
            // Each entry of the resulting configuration is printed in yellow, and the previous
            // console colour is restored afterwards.
            var configurationFactory = new ObsoleteAttributeBasedConfigurationFactory(assemblyPath, Utils.GetCachePathRoot(), true, Array.Empty<string>(), Array.Empty<string>());
            var oldColor = Console.ForegroundColor;
            
            Console.ForegroundColor = ConsoleColor.Yellow;
            foreach(var config in configurationFactory.Configuration.All)
                Console.WriteLine(config);

            Console.ForegroundColor = oldColor;
        }

        /// <summary>
        /// This file and the enclosing class are the only places allowed to use System.Console, all others should take
        /// an IAPIUpdaterListener in a constructor argument and use that to log.
        /// </summary>
        private static IScriptUpdater ScriptUpdaterFor(string targetLanguage, ConfigurationProvider configProvider, IAPIUpdaterListener logger)
        {
            //note: Currently only support C#. In the future, it might make sense to support updating C++ and Python as well.
            if (targetLanguage != "cs")
                throw new Exception($"Unsupported language specified to script updater: {targetLanguage}");

            return new CSharpUpdater.CSharpUpdater(configProvider, false, logger);
        }

        private static ConfigurationProvider ConfigurationProviderFor(CompilerResponseFile responseFile, Regex configSourceFilter, IAPIUpdaterListener logger)
        {
            // allAssemblies is materialized once, but the filtered sequence below is lazy. The
            // regex is therefore re-run every time that sequence is enumerated: in the alias
            // check, in the verbose log and in the provider computation.
            var allAssemblies = responseFile.References.Select(r => r.AssemblyPath).ToArray();
            var assembliesWithPotentialUpdaterConfigurations = allAssemblies.Where(assemblyPath => configSourceFilter.IsMatch(assemblyPath)); //note: hacky way to stop us from looking for configs in random system libraries (it makes the updater slow)

            //To fully support aliased references we would need to support type name resolution. This is pretty complicated,
            //so for now let's just not support configurations from aliased assemblies.
            var aliasedAssembliesWithConfigurations = responseFile.References.Where(@ref => (@ref.Aliases?.Count ?? 0) > 0 && assembliesWithPotentialUpdaterConfigurations.Any(a => @ref.AssemblyPath == a));
            if (aliasedAssembliesWithConfigurations.Any())
            {
                // Builds one tab-indented line per reference, starting from a newline. For
                // example, aliases A and B on x.dll give "\tA,B : x.dll".
                var assembliesWithAliases = aliasedAssembliesWithConfigurations
                    .Aggregate(Environment.NewLine, (acc, curr) => acc + $"\t{string.Join(",", curr.Aliases)} : {curr.AssemblyPath}" + Environment.NewLine);
                logger.Log(LogLevel.Warning, $"ApiUpdater configurations defined in the following assembly(ies) with aliases will not be applied:{ assembliesWithAliases }");
            }

            LogSourcesOfUpdates(logger, allAssemblies, assembliesWithPotentialUpdaterConfigurations, configSourceFilter.ToString());

            // Only the filtered assemblies are searched for configurations, while the full
            // reference list is passed alongside them.
            return assembliesWithPotentialUpdaterConfigurations.ComputeConfigurationProvider(Utils.GetCachePathRoot(), DefaultConfiguration.Provider, allAssemblies, null);
        }

        private static void LogSourcesOfUpdates(IAPIUpdaterListener logger, IEnumerable<string> allAssemblies, IEnumerable<string> assembliesWithPotentialUpdaterConfigurations, string filter)
        {
            // Returning early avoids computing the set difference when verbose output would be
            // discarded.
            if (logger.WillLog(LogLevel.Verbose) == false)
                return;

            // Except is a set difference, so duplicate paths appear only once in the log.
            var assembliesNotConsidered = allAssemblies.Except(assembliesWithPotentialUpdaterConfigurations);

            logger.Log(LogLevel.Verbose,
                $"The following assemblies were not considered when looking for ApiUpdater configurations (does not match filter `{filter}`):" +
                $"{Environment.NewLine}\t{string.Join($"{Environment.NewLine}\t", assembliesNotConsidered)}");
        }

        private static int UpdateLanguage(IScriptUpdater updater, CompilerResponseFile responseFile, string unityDataPath, string outputPath, long responseFileParseTime, long collectConfigTime)
        {
            var updateTimer = new Stopwatch();
            updateTimer.Start();
            // The response file's references are extended with default framework assemblies that
            // it does not already reference.
            var allReferences = responseFile.References
                .Concat(DefaultUniqueAssemblies(unityDataPath, responseFile.References)
                .Select(AssemblyReference.FromPath));
            var compileOptions = new Dictionary<string, string>();
            // The response file's unsafe switch is forwarded to the updater as the compile option
            // "unsafe" = "+".
            if (responseFile.Unsafe)
                compileOptions["unsafe"] = "+";
            var output = updater.Update(responseFile.SourceFiles
                .Select(SourceFile.For)
                .ToArray(),
                new UpdaterParameters(
                        responseFile.OutputAssemblyPath,
                        responseFile.Defines,
                        allReferences,
                        compileOptions));

            updateTimer.Stop();
            // VisitedSourcesCount is read after Update returns, so it reflects this run.
            return SaveUpdatedSourcesAndReportTiming(output, outputPath, responseFile.OutputAssemblyPath, updateTimer.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, updater.VisitedSourcesCount, responseFile.SourceFiles.Count());
        }

        private static IEnumerable<string> DefaultUniqueAssemblies(string unityDataPath, IEnumerable<AssemblyReference> referencedAssemblies)
        {
            // Each of these four assemblies is added only when no existing reference has the same
            // file name, compared case-insensitively. For example, a reference ending in
            // MSCORLIB.DLL suppresses mscorlib.dll. The other three are then resolved under
            // unityDataPath/MonoBleedingEdge/lib/mono/4.5/.
            var dotnetDlls = new[]
            {
                "mscorlib.dll",
                "System.dll",
                "System.Core.dll",
                "System.Xml.dll"
            };

            // The method is a lazy iterator, so it scans the references once per name each time it
            // is enumerated.
            foreach (var assemblyName in dotnetDlls)
                if (!referencedAssemblies.Any(@ref => Path.GetFileName(@ref.AssemblyPath).Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase)))
                    yield return Path.Combine(unityDataPath, "MonoBleedingEdge/lib/mono/4.5/" + assemblyName);
        }

        private static int SaveUpdatedSourcesAndReportTiming(IEnumerable<SourceFile> files, string outputPath, string containingAssemblyPath, long timeToUpdate, long responseFileParseTime, long collectConfigTime, int visitedCount, int totalFileCount)
        {
            var saveTimer = new Stopwatch();
            saveTimer.Start();

            // The save timer covers only the writing of files; logging the timings is not
            // included.
            var returnCode = SaveUpdatedSources(files, outputPath);

            saveTimer.Stop();

            // Timings are printed even when saving failed, and the save return code is passed
            // through unchanged.
            LogTimings(containingAssemblyPath, timeToUpdate, saveTimer.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, files, visitedCount, totalFileCount);

            return returnCode;
        }

        private static void LogTimings(string containingAssemblyPath, long timeToUpdate, long timeToSave, long responseFileParseTime, long collectConfigTime, IEnumerable<SourceFile> output, int visitedCount, int totalFileCount)
        {
            // The output holds only the sources the updater changed, so its count is the number of
            // modified files.
            var fileModCount = output.Count();
            // The plural suffix depends on the total file count, not on how many files were
            // modified.
            var modificationUnit = totalFileCount > 1 ? "s" : "";
            // Total time is the sum of the four measured phases: parse, collect, update and save.
            Console.WriteLine($"[ApiUpdater] Total time: {timeToUpdate + timeToSave + responseFileParseTime + collectConfigTime}ms, " +
                $"Parse response file: {responseFileParseTime}ms, " +
                $"Collect updater configs: {collectConfigTime}ms, " +
                $"Update: {timeToUpdate}ms, Save: {timeToSave}ms " +
                $"File{modificationUnit}: {fileModCount} modified / {visitedCount} visited / {totalFileCount} total " +
                $"({containingAssemblyPath}).");
        }

        private static int SaveUpdatedSources(IEnumerable<SourceFile> output, string outputPath)
        {
            // When nothing changed, the method succeeds without writing any file, including
            // updates.txt.
            if (!output.Any())
                return ReturnValues.Success;

            var updateLog = new List<(string, string)>();

            foreach (var oFile in output)
            {
                // The name is the absolute hash of the original path, an underscore, then the bare
                // file name. Same-named sources from different folders therefore get different
                // saved names unless their hashes match.
                var outputName = $"{Math.Abs(oFile.FileName.GetHashCode())}_{ Path.GetFileName(oFile.FileName) }";
                var savePath = Path.Combine(outputPath, outputName);
                // The first failed write stops the loop and returns an error code. Files already
                // written stay on disk, and updates.txt is not written.
                try
                {
                    oFile.WriteToFile(savePath);
                    updateLog.Add((savePath, oFile.FileName));
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.Error.WriteLine("Unable to save updated script: {0}", e.Message); //note: This currently only occurs if the output file is Read-Only on disk.
                    return ReturnValues.AccessDenied;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error saving updated script: {0}", e.Message);
                    return ReturnValues.ErrorSavingScript;
                }
            }

            // updates.txt lists one "savedPath => originalPath" pair per line, letting a caller
            // map each saved file back to its source.
            var updatesFilePath = Path.Combine(outputPath, "updates.txt");

            try
            {
                File.WriteAllText(updatesFilePath, string.Join(Environment.NewLine, updateLog.Select(u => u.Item1 + " => " + u.Item2)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error saving " + updatesFilePath + ": " + e.Message);
                return ReturnValues.ErrorSavingScript;
            }
            
            return ReturnValues.Success;
        }

        /// <summary>
        /// These are the process exit codes; Main returns them as int, widened from byte.
        /// </summary>
        public struct ReturnValues
        {
            public const byte Success = 0;
            public const byte AccessDenied = 2;
            public const byte InvalidCommandLineArguments = 129;
            public const byte InternalError = 130;
            public const byte ErrorSavingScript = 131;
        }
    }
}
