/*
 * Defines the script updater contract: it takes sources with compile parameters, returns the
 * rewritten files and reports how many it inspected.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Core;

namespace APIUpdater.Framework
{
    public record UpdaterParameters(string OutputAssemblyPath, IEnumerable<string> Defines, IEnumerable<AssemblyReference> References, IDictionary<string, string> CompileOptions);

    public interface IScriptUpdater
    {
        IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters);
        int VisitedSourcesCount { get; }
    }
}
