/*
 * Rewrites C# sources by compiling them with Roslyn and renaming identifiers that bind to a type
 * or member that has a rule. Only files whose raw text contains a rule's simple name are analysed,
 * and matches in comments and strings count. In those files each matching name is bound through
 * the semantic model, mapped to the Cecil-style name the rules use, and replaced in place. Only
 * files that received at least one change are returned.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    public class CSharpUpdater(ConfigurationProvider configProvider, bool logCompilationErrors, IAPIUpdaterListener logger) : IScriptUpdater
    {
        public int VisitedSourcesCount { get; private set; }

        public IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters)
        {
            //note: a rule's simple name is its last part without the generic arity: Ns.Outer/Inner`1::Member -> Member, Ns.Sack`1 -> Sack
            var simpleNames = new HashSet<string>(configProvider.All.Select(rule => rule.Source.Split(':', '.', '/').Last().Split('`')[0]));
            // Defines drive the preprocessor, so code in inactive #if branches is never parsed
            // into nodes and stays untouched.
            var parseOptions = new CSharpParseOptions(preprocessorSymbols: parameters.Defines);
            var trees = sources.Select(source => CSharpSyntaxTree.ParseText(source.Text, parseOptions, source.FileName)).ToArray();
            var references = parameters.References.Select(r => MetadataReference.CreateFromFile(r.AssemblyPath, new MetadataReferenceProperties(aliases: r.Aliases.ToImmutableArray())));
            // Unsafe code is allowed only when CompileOptions maps "unsafe" exactly to "+".
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: parameters.CompileOptions.TryGetValue("unsafe", out var value) && value == "+");
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath), trees, references, options);

            if (logCompilationErrors)
                foreach (var error in compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error))
                    logger.Log(LogLevel.Warning, error.ToString());

            var visited = trees.Where((tree, i) => simpleNames.Any(sources[i].Text.Contains)).ToArray();
            VisitedSourcesCount = visited.Length;

            var updated = new List<SourceFile>();
            foreach (var tree in visited)
            {
                var model = compilation.GetSemanticModel(tree);
                var changes = new List<TextChange>();
                // SimpleNameSyntax covers plain and generic names, and only the identifier span is
                // replaced, so in Sack<Hero> the outer name and Hero are each renamed by their own
                // rule.
                foreach (var name in tree.GetRoot().DescendantNodes().OfType<SimpleNameSyntax>().Where(n => !n.IsVar && simpleNames.Contains(n.Identifier.ValueText)))
                {
                    var symbolInfo = model.GetSymbolInfo(name);
                    // When binding fails or is ambiguous, the first candidate symbol is tried
                    // instead.
                    var rule = RuleFor(symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault());
                    if (rule != null)
                        changes.Add(new TextChange(name.Identifier.Span, rule.Target));
                }

                if (changes.Count > 0)
                    updated.Add(new SourceFile(tree.FilePath, tree.GetText().WithChanges(changes).ToString()));
            }
            return updated;
        }

        private UpdateRule RuleFor(ISymbol symbol)
        {
            // A name in new Hero() binds to the constructor, so it is looked up under the type's
            // rule.
            if (symbol is IMethodSymbol { MethodKind: MethodKind.Constructor })
                symbol = symbol.ContainingType;

            if (symbol is INamedTypeSymbol type)
                return configProvider.RuleFor(CecilNameOf(type));

            if (symbol is IMethodSymbol || symbol is IPropertySymbol || symbol is IFieldSymbol || symbol is IEventSymbol)
                return configProvider.RuleFor($"{CecilNameOf(symbol.ContainingType)}::{symbol.Name}");

            return null;
        }

        //note: rules name types as Mono.Cecil does: Ns.Outer/Inner, generics with their arity (Ns.Sack`1)
        private static string CecilNameOf(INamedTypeSymbol type)
        {
            if (type.ContainingType != null)
                return $"{CecilNameOf(type.ContainingType)}/{type.MetadataName}";

            // Tools.Inner becomes Game.Tools/Inner and Sack<T> becomes Game.Sack`1 through
            // MetadataName; a type in the global namespace gets no prefix.
            return type.ContainingNamespace.IsGlobalNamespace ? type.MetadataName : $"{type.ContainingNamespace.ToDisplayString()}.{type.MetadataName}";
        }
    }
}
