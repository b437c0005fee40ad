/*
 * Converts the ScopeResolver result for one path into the call-graph resolver types. Each resolved
 * reference's Reference and Symbol are copied into a new list, while the path and symbols pass
 * through unchanged.
 */
namespace BcplLsp.Workspace;

using System.Collections.Generic;
using BcplLsp.Analysis;

/// <summary>
/// Adapts <see cref="ScopeResolver"/> to the call-graph resolver contract.
/// </summary>
public sealed class WorkspaceCallGraphResolver : ICallGraphResolver
{
    private readonly ScopeResolver _scope;

    public WorkspaceCallGraphResolver(ScopeResolver scope) => _scope = scope;

    public CallGraphResolvedFile Resolve(string path)
    {
        var resolvedFile = _scope.Resolve(path);
        var resolvedRefs = new List<CallGraphResolvedRef>();
        // The order follows the scope resolver's list, and an empty list gives an empty result
        // list.
        foreach (var resolvedReference in resolvedFile.ResolvedRefs)
        {
            resolvedRefs.Add(new CallGraphResolvedRef
            {
                Reference = resolvedReference.Reference,
                Symbol = resolvedReference.Symbol,
            });
        }

        return new CallGraphResolvedFile
        {
            Path = resolvedFile.Path,
            Symbols = resolvedFile.Symbols,
            ResolvedRefs = resolvedRefs,
        };
    }
}
