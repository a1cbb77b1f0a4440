/*
 * Turns "(UnityUpgradable) -> Target" obsolete messages in compiled assemblies into rename rules,
 * read through Mono.Cecil and cached as text lines keyed by assembly write time. A rule is the
 * line "Source -> Target", where Source is a Cecil-style type name or Type::Member. ToString and
 * Parse round-trip that form, which is what lets the cache file be read back. Providers chain to a
 * parent: lookups and listings use their own rules first, then the parent's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public record UpdateRule(string Source, string Target)
    {
        /// <summary>
        /// Splits at the first " -&gt; ", so "Game.Tools::Walk -&gt; Run" gives Source
        /// "Game.Tools::Walk" and Target "Run"; a line without the arrow makes Substring throw.
        /// </summary>
        public static UpdateRule Parse(string line)
        {
            var arrow = line.IndexOf(" -> ", StringComparison.Ordinal);
            return new UpdateRule(line.Substring(0, arrow), line.Substring(arrow + 4));
        }

        public override string ToString()
        {
            return $"{Source} -> {Target}";
        }
    }

    public class ConfigurationProvider(IEnumerable<UpdateRule> rules, ConfigurationProvider parent)
    {
        private readonly UpdateRule[] ownRules = rules.ToArray();

        /// <summary>
        /// Own rules come before the parent's, and a source defined at both levels is listed twice.
        /// </summary>
        public IEnumerable<UpdateRule> All => ownRules.Concat(parent?.All ?? Enumerable.Empty<UpdateRule>());

        public UpdateRule RuleFor(string source)
        {
            // The first own rule with an exactly equal Source wins; the parent is asked only when
            // none matches, and a null parent ends the search with null.
            return ownRules.FirstOrDefault(rule => rule.Source == source) ?? parent?.RuleFor(source);
        }
    }

    public static class DefaultConfiguration
    {
        public static ConfigurationProvider Provider { get; } = new ConfigurationProvider(Array.Empty<UpdateRule>(), null);
    }

    public static class ConfigurationProviderExtensions
    {
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, string cachePathRoot, ConfigurationProvider parent, string[] referencedAssemblies, string[] searchPaths)
        {
            // Rules of all assemblies are flattened into one provider in path order, so for a
            // repeated source the earlier assembly's rule is found first.
            var rules = assemblyPaths.SelectMany(path => new ObsoleteAttributeBasedConfigurationFactory(path, cachePathRoot, false, referencedAssemblies, searchPaths).Configuration.All);
            return new ConfigurationProvider(rules, parent);
        }
    }

    public class ObsoleteAttributeBasedConfigurationFactory
    {
        private const string Marker = "(UnityUpgradable) -> ";

        public ConfigurationProvider Configuration { get; }

        public ObsoleteAttributeBasedConfigurationFactory(string assemblyPath, string cachePathRoot, bool ignoreCache, string[] referencedAssemblies, string[] searchPaths)
        {
            // The cache name joins the file name with its UTC write time in ticks, as in
            // Game.dll-<ticks>.txt, so a rebuilt assembly misses its old entry and is read again.
            var cachePath = Path.Combine(cachePathRoot, $"{Path.GetFileName(assemblyPath)}-{File.GetLastWriteTimeUtc(assemblyPath).Ticks}.txt");
            var lines = !ignoreCache && File.Exists(cachePath) ? File.ReadAllLines(cachePath) : ReadAndCacheRules(assemblyPath, cachePath, referencedAssemblies, searchPaths);
            Configuration = new ConfigurationProvider(lines.Select(UpdateRule.Parse), null);
        }

        private static string[] ReadAndCacheRules(string assemblyPath, string cachePath, string[] referencedAssemblies, string[] searchPaths)
        {
            var resolver = new DefaultAssemblyResolver();
            // Bare file names give an empty directory, which is dropped before the folders are
            // added as search paths.
            foreach (var folder in referencedAssemblies.Select(Path.GetDirectoryName).Concat(searchPaths ?? Array.Empty<string>()).Where(f => f != "").Distinct())
                resolver.AddSearchDirectory(folder);

            using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath, new ReaderParameters { AssemblyResolver = resolver }))
            {
                // For each type, nested ones included, its own rule comes before those of its
                // methods, properties, fields and events; Distinct drops repeated lines.
                var lines = assembly.MainModule.GetTypes()
                    .SelectMany(type => type.Methods.Cast<IMemberDefinition>().Concat(type.Properties).Concat(type.Fields).Concat(type.Events)
                        .Select(member => RuleFor(member, $"{type.FullName}::{member.Name}"))
                        .Prepend(RuleFor(type, type.FullName)))
                    .Where(rule => rule != null)
                    .Distinct()
                    .ToArray();
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllLines(cachePath, lines);
                return lines;
            }
        }

        private static string RuleFor(IMemberDefinition member, string source)
        {
            var message = member.CustomAttributes
                .Where(attribute => attribute.AttributeType.FullName == "System.ObsoleteAttribute" && attribute.HasConstructorArguments)
                .Select(attribute => attribute.ConstructorArguments[0].Value as string)
                .FirstOrDefault(text => text != null && text.Contains(Marker));
            // Uses the first Obsolete attribute whose first argument contains the marker and keeps
            // the trimmed text after it, so "(UnityUpgradable) -> Run" on Walk gives
            // "Game.Tools::Walk -> Run".
            return message == null ? null : $"{source} -> {message.Substring(message.IndexOf(Marker) + Marker.Length).Trim()}";
        }
    }
}
