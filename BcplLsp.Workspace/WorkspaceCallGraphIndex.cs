namespace BcplLsp.Workspace;

using System.Collections.Generic;
using BcplLsp.Analysis;
using BcplLsp.Parser;

/// <summary>
/// Adapts <see cref="WorkspaceIndex"/> to the call-graph analysis host.
/// </summary>
public sealed class WorkspaceCallGraphIndex : ICallGraphIndex
{
    private readonly WorkspaceIndex _index;

    public WorkspaceCallGraphIndex(WorkspaceIndex index) => _index = index;

    public List<string> Files() => _index.Files();

    public Program? GetAst(string path) => _index.GetState(path)?.Ast;
}
