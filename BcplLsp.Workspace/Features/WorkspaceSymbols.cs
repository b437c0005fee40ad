using System.Collections.Generic;
using System.Threading;
using BcplLsp.Workspace;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace.Features;

/// <summary>
/// A symbol entry returned by a workspace-wide search, enriched with its
/// document URI so the LSP layer can construct a full Location.
/// </summary>
public sealed record WorkspaceSymbolItem
{
    /// <summary>Display name of the symbol.</summary>
    public required string Name { get; init; }

    /// <summary>Mapped kind for LSP SymbolKind.</summary>
    public required DocumentSymbolKind Kind { get; init; }

    /// <summary>Document URI (file:// form) where the symbol is declared.</summary>
    public required string Uri { get; init; }

    /// <summary>Range of the symbol's declaration.</summary>
    public required BcplLsp.Parser.Range Range { get; init; }
}

/// <summary>
/// Queries the workspace index for symbols whose name contains
/// the search string (case-insensitive).
/// </summary>
public static class WorkspaceSymbols
{
    /// <summary>
    /// Returns symbols across all indexed documents that match
    /// <paramref name="query"/>.
    /// </summary>
    public static IReadOnlyList<WorkspaceSymbolItem> Search(
        WorkspaceIndex index, string query, CancellationToken cancellationToken = default)
    {
        var items = new List<WorkspaceSymbolItem>();

        foreach (var path in index.Files())
        {
            // Cancellation is checked once per file, so a single large file is scanned to
            // completion before the check runs again.
            cancellationToken.ThrowIfCancellationRequested();

            var state = index.GetState(path);
            if (state is null) continue;

            foreach (var sym in state.Symbols)
            {
                // Parameters are excluded because they are local to one function and would flood
                // the results.
                if (sym.Kind is SymbolKind.Parameter) continue;
                if (string.IsNullOrEmpty(sym.Name)) continue;
                // An empty query matches every remaining symbol, since IndexOf of an empty string
                // returns 0.
                if (sym.Name.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Kinds with no entry in the map are shown as variables.
                var kind = DocumentSymbols.KindMap.TryGetValue(sym.Kind, out var k)
                    ? k : DocumentSymbolKind.Variable;

                // Prefer the symbol's own URI; otherwise build one from the file path
                string uri = sym.Uri;
                if (string.IsNullOrEmpty(uri))
                {
                    try
                    {
                        // The path is made absolute first so the resulting URI does not depend on
                        // a relative form.
                        uri = new System.Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
                    }
                    catch (System.Exception)
                    {
                        // Fallback: the URI is used for navigation only, not parsing.
                        uri = path;
                    }
                }

                items.Add(new WorkspaceSymbolItem
                {
                    Name  = sym.Name,
                    Kind  = kind,
                    Uri   = uri,
                    Range = sym.Range,
                });
            }
        }

        return items;
    }
}
