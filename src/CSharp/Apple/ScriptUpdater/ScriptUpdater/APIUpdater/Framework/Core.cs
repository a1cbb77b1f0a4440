/*
 * Holds the input model: assembly references with extern aliases, source files as a path plus
 * text, and a compiler response file parsed line by line into sources, references, defines, output
 * path and an unsafe flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Core
{
    public record AssemblyReference(string AssemblyPath, IList<string> Aliases)
    {
        public static AssemblyReference FromPath(string path)
        {
            return new AssemblyReference(path, Array.Empty<string>());
        }
    }

    public record SourceFile(string FileName, string Text)
    {
        public static SourceFile For(string path)
        {
            return new SourceFile(path, File.ReadAllText(path));
        }

        public void WriteToFile(string path)
        {
            File.WriteAllText(path, Text);
        }
    }

    public class CompilerResponseFile
    {
        public List<AssemblyReference> References { get; } = new List<AssemblyReference>();
        public List<string> SourceFiles { get; } = new List<string>();
        public List<string> Defines { get; } = new List<string>();
        public string OutputAssemblyPath { get; set; }
        public bool Unsafe { get; set; }
    }

    public static class CompilerResponseFileParser
    {
        /// <summary>
        /// Each trimmed, non-blank line is either an option starting with '-' or a source path;
        /// option names match case-sensitively, and unknown ones such as -target are ignored.
        /// </summary>
        public static CompilerResponseFile Parse(TextReader reader)
        {
            var responseFile = new CompilerResponseFile();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;

                if (!line.StartsWith("-"))
                {
                    responseFile.SourceFiles.Add(line.Unquote());
                    continue;
                }

                // Only the first colon splits, so -out:C:\x keeps "C:\x" as the value; an option
                // with no colon gets an empty value.
                var colon = line.IndexOf(':');
                var option = colon < 0 ? line.Substring(1) : line.Substring(1, colon - 1);
                var value = colon < 0 ? "" : line.Substring(colon + 1).Unquote();
                switch (option)
                {
                    case "r":
                    case "reference":
                        var equals = value.IndexOf('=');
                        // -r:X,Y="Lib/Two.dll" gives aliases X and Y and the path Lib/Two.dll;
                        // without '=' the index is -1, so Substring(0) keeps the whole value as
                        // the path.
                        var aliases = equals < 0 ? Array.Empty<string>() : value.Substring(0, equals).Split(',');
                        responseFile.References.Add(new AssemblyReference(value.Substring(equals + 1).Unquote(), aliases));
                        break;
                    case "d":
                    case "define":
                        // Both ';' and ',' separate defines and empty entries are dropped, so
                        // -define:A;B then -d:C,D add A, B, C, D in that order.
                        responseFile.Defines.AddRange(value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "out":
                        responseFile.OutputAssemblyPath = value;
                        break;
                    case "unsafe":
                    case "unsafe+":
                        responseFile.Unsafe = true;
                        break;
                }
            }
            return responseFile;
        }
    }
}
