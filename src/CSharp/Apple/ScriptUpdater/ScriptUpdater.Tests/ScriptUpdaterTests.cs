/*
 * Exercises the updater end to end. A small library whose declarations carry "(UnityUpgradable) ->
 * X" obsolete messages is compiled once into a temp folder, and each update test writes scripts
 * and a response file that references it beside that library. The program's entry point is then
 * invoked in-process with its console output captured. The static fields must initialise in their
 * textual order, since CompileRules reads both UnityData and Work. Update tests share that one
 * folder, so every RunUpdate call overwrites 0.cs, 1.cs and csc.rsp.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace ScriptUpdater.Tests
{
    public class ScriptUpdaterTests
    {
        /// <summary>
        /// Four marked declarations give rules, including a nested type's property and a generic
        /// type; Old's message lacks the marker and must yield none.
        /// </summary>
        private const string RulesSource = @"using System;
namespace Game
{
    [Obsolete(""(UnityUpgradable) -> Player"")] public class Hero { }
    public class Tools
    {
        [Obsolete(""(UnityUpgradable) -> Run"")] public static void Walk() { }
        [Obsolete(""(UnityUpgradable) -> count"")] public static int total;
        [Obsolete(""plain"")] public static void Old() { }
        public class Inner { [Obsolete(""(UnityUpgradable) -> Go"")] public static int Stop { get; } }
    }
    [Obsolete(""(UnityUpgradable) -> Bag"")] public class Sack<T> { }
}";

        private static readonly string UnityData = FindUnityData();
        private static readonly string Work = Directory.CreateTempSubdirectory().FullName;
        private static readonly string RulesAssembly = CompileRules();

        [Fact]
        public void UpdateRewritesTheUsesWithRulesAndSavesTheUpdatedCopy()
        {
            // Walk, total, Stop, Sack and Hero bind to rule members, while the comment, the string
            // literal and the call in the inactive #if branch must stay as written, because
            // RunUpdate defines DEFINED.
            var script = "using Game;\nclass A\n{\n    void M()\n    {\n        Tools.Walk(); // Walk\n        Tools.total = Tools.Inner.Stop;\n        Sack<Hero> s = null;\n        Tools.Old();\n        var text = \"Walk\";\n#if !DEFINED\n        Tools.Walk();\n#endif\n    }\n}\n";
            // Script 1 mentions Walk only in a comment, so it is visited but unchanged; script 2
            // names nothing from the rules, giving 1 modified, 2 visited, 3 total.
            var output = RunUpdate(script, "// Walk\nclass B { }", "class C { }");

            var saved = Directory.GetFiles(Path.Combine(Work, "out"), "*_0.cs").Single();
            Assert.Contains("1 modified / 2 visited / 3 total", output);
            Assert.Equal(script.Replace("Tools.Walk(); //", "Tools.Run(); //").Replace("total = Tools.Inner.Stop", "count = Tools.Inner.Go").Replace("Sack<Hero>", "Bag<Player>"), File.ReadAllText(saved));
            Assert.Equal($"{saved} => {Path.Combine(Work, "0.cs")}", File.ReadAllText(Path.Combine(Work, "out", "updates.txt")));
        }

        [Fact]
        public void UpdateLeavesLocalsAndOtherTypesMembersNamedLikeARule()
        {
            // Both names appear in the text, so the file counts as visited, but they bind to A's
            // own field and to a local, which match no rule.
            Assert.Contains("0 modified / 1 visited / 1 total", RunUpdate("class A { int Walk; void M() { var total = 1; Walk = total; } }"));
        }

        [Fact]
        public void DumpConfigPrintsEachRuleOfTheAssembly()
        {
            var (exitCode, output) = Run("--dump-config", RulesAssembly);

            Assert.Equal(0, exitCode);
            // Property Stop yields one line under its nested declaring type, and Old is absent
            // because its message has no marker.
            Assert.Equal(new[] { "Game.Hero -> Player", "Game.Tools::Walk -> Run", "Game.Tools::total -> count", "Game.Tools/Inner::Stop -> Go", "Game.Sack`1 -> Bag" }, output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void TooFewArgumentsReturnsInvalidCommandLineArguments()
        {
            Assert.Equal(129, Run("cs", UnityData).exitCode);
        }

        [Fact]
        public void ResponseFileParserReadsReferencesDefinesOutputUnsafeAndSources()
        {
            // -target is not a handled option and is ignored, the blank line is skipped, and the
            // second reference puts aliases before '=' and a quoted path after it.
            var responseFile = CompilerResponseFileParser.Parse(new StringReader(string.Join("\n",
                "-target:library", "-out:\"Temp/A.dll\"", "-define:A;B", "-d:C,D", "-unsafe",
                "-r:\"Lib/One.dll\"", "-reference:X,Y=\"Lib/Two.dll\"", "", "\"Assets/A B.cs\"", "Assets/C.cs")));

            Assert.Equal("Temp/A.dll", responseFile.OutputAssemblyPath);
            Assert.Equal(new[] { "A", "B", "C", "D" }, responseFile.Defines);
            Assert.True(responseFile.Unsafe);
            Assert.Equal(new[] { "Lib/One.dll", "Lib/Two.dll" }, responseFile.References.Select(r => r.AssemblyPath));
            Assert.Equal(new[] { "X", "Y" }, responseFile.References[1].Aliases);
            Assert.Equal(new[] { "Assets/A B.cs", "Assets/C.cs" }, responseFile.SourceFiles);
        }

        private static string RunUpdate(params string[] scripts)
        {
            var sources = scripts.Select((script, i) => Path.Combine(Work, $"{i}.cs")).ToArray();
            for (var i = 0; i < scripts.Length; i++)
                File.WriteAllText(sources[i], scripts[i]);
            var responseFilePath = Path.Combine(Work, "csc.rsp");
            File.WriteAllLines(responseFilePath, new[] { "-out:Temp/Assembly-CSharp.dll", "-define:DEFINED", $"-r:\"{RulesAssembly}\"" }.Concat(sources));
            Directory.CreateDirectory(Path.Combine(Work, "out"));

            var (exitCode, output) = Run("cs", UnityData, Path.Combine(Work, "out"), "Game", responseFilePath);
            Assert.Equal(0, exitCode);
            return output;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter while the program runs, and restores it in finally
        /// so an exception from the entry point does not leave later output redirected.
        /// </summary>
        private static (int exitCode, string output) Run(params string[] args)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return ((int)typeof(Utils).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Walks up from the test binaries' folder until one contains stubs; at the file system
        /// root GetDirectoryName returns null and Path.Combine throws, so some ancestor must hold
        /// stubs.
        /// </summary>
        private static string FindUnityData()
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs", "UnityData");
        }

        private static string CompileRules()
        {
            var path = Path.Combine(Work, "Game.dll");
            // The rule library is compiled against the stub mscorlib under UnityData.
            var mscorlib = MetadataReference.CreateFromFile(Path.Combine(UnityData, "MonoBleedingEdge/lib/mono/4.5/mscorlib.dll"));
            var compilation = CSharpCompilation.Create("Game", new[] { CSharpSyntaxTree.ParseText(RulesSource) }, new[] { mscorlib }, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            Assert.True(compilation.Emit(path).Success);
            return path;
        }
    }
}
