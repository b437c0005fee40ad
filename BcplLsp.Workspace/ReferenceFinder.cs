using BcplLsp.Analysis;
using BcplLsp.Parser;
using System.Threading;

namespace BcplLsp.Workspace;

/// <summary>
/// A location in the workspace for a reference or declaration.
/// </summary>
public sealed record Location
{
    public required string Uri { get; init; }
    public required Parser.Range Range { get; init; }
}

/// <summary>
/// Finds all references to a symbol across the parsed files of the workspace.
/// </summary>
public static class ReferenceFinder
{
    /// <summary>
    /// Find all references to the symbol at the given position.
    /// </summary>
    public static IReadOnlyList<Location> FindReferences(
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string path,
        int line,
        int col,
        bool includeDeclaration,
        CancellationToken cancellationToken = default)
    {
        ResolvedReference? target = scopeResolver.ResolveAt(path, line, col);
        if (target == null)
            return new List<Location>();

        string name = target.Reference.Name;
        Symbol? symbol = target.Symbol;

        // Globals are matched by slot number, so different declarations sharing a slot count as
        // the same symbol.
        int? matchGlobalSlot = null;
        if (symbol != null && symbol.Kind == SymbolKind.Global)
            matchGlobalSlot = symbol.GlobalNumber;

        List<Location> locations = new List<Location>();

        // Add the declaration first if requested.
        if (includeDeclaration && symbol != null)
        {
            // The definition range is preferred over the symbol's own range when present.
            Parser.Range declRange = symbol.DefinitionRange ?? symbol.Range;
            // With no symbol URI the declaration is assumed to be in the queried file.
            string declUri = !string.IsNullOrEmpty(symbol.Uri)
                ? symbol.Uri
                : ToFileUri(path);
            if (!declUri.StartsWith("file://", StringComparison.Ordinal))
                declUri = ToFileUri(declUri);
            locations.Add(new Location
            {
                Uri = declUri,
                Range = declRange,
            });
        }

        // Walk all parsed files in the workspace.
        foreach (string filePath in workspaceIndex.ParsedFiles())
        {
            // Checked once per file, so cancellation takes effect between files, not within one.
            cancellationToken.ThrowIfCancellationRequested();

            ResolvedFile resolved = scopeResolver.Resolve(filePath);

            foreach (ResolvedReference r in resolved.ResolvedRefs)
            {
                Reference refNode = r.Reference;
                Symbol? refSym = r.Symbol;
                // Names are compared ordinally before symbols, so a differently spelled name is
                // never reported even with a shared global slot.
                if (refNode.Name != name)
                    continue;
                if (!IsMatchingSymbol(refSym, symbol, matchGlobalSlot))
                    continue;

                string refUri = refNode.Uri;
                if (!refUri.StartsWith("file://", StringComparison.Ordinal))
                    refUri = ToFileUri(refUri);

                locations.Add(new Location
                {
                    Uri = refUri,
                    Range = refNode.Range,
                });
            }

            // Also check unresolved references — text-match fallback.
            if (symbol == null)
            {
                foreach (Reference unref in resolved.UnresolvedRefs)
                {
                    if (unref.Name != name)
                        continue;
                    string unrefUri = unref.Uri;
                    if (!unrefUri.StartsWith("file://", StringComparison.Ordinal))
                        unrefUri = ToFileUri(unrefUri);
                    locations.Add(new Location
                    {
                        Uri = unrefUri,
                        Range = unref.Range,
                    });
                }
            }
        }

        return locations;
    }

    /// <summary>
    /// Two symbols match if they are the same symbol, or (for globals) share
    /// the same global slot number.
    /// </summary>
    private static bool IsMatchingSymbol(Symbol? candidate, Symbol? target, int? matchGlobalSlot)
    {
        if (target == null)
        {
            // An unresolved target matches only references that are also unresolved.
            return candidate == null;
        }
        if (candidate == null)
            return false;

        if (matchGlobalSlot != null)
        {
            return candidate.Kind == SymbolKind.Global
                && candidate.GlobalNumber == matchGlobalSlot;
        }

        // Non-global symbols are identified by file plus the start of their definition range; end
        // positions are ignored.
        if (candidate.Uri != target.Uri)
            return false;

        Parser.Range a = candidate.DefinitionRange ?? candidate.Range;
        Parser.Range b = target.DefinitionRange ?? target.Range;
        return a.StartLine == b.StartLine && a.StartCol == b.StartCol;
    }

    private static string ToFileUri(string path)
    {
        // Empty input is returned as is, and a path that cannot be made absolute is also returned
        // unchanged rather than throwing.
        if (string.IsNullOrEmpty(path))
            return path;
        if (path.StartsWith("file://", StringComparison.Ordinal))
            return path;
        try
        {
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }
        catch (Exception)
        {
            return path;
        }
    }
}

/// <summary>
/// A reference AST node paired with the symbol it resolves to (or null when
/// no declaration is in scope).
/// </summary>
public sealed record ResolvedReference
{
    public required Reference Reference { get; init; }
    public Symbol? Symbol { get; init; }
}

/// <summary>
/// Resolution outcome for one file: collected symbols plus the references
/// partitioned into resolved / unresolved.
/// </summary>
public sealed record ResolvedFile
{
    public required string Path { get; init; }
    public IReadOnlyList<Symbol> Symbols { get; init; } = Array.Empty<Symbol>();
    public IReadOnlyList<ResolvedReference> ResolvedRefs { get; init; } =
        Array.Empty<ResolvedReference>();
    public IReadOnlyList<Reference> UnresolvedRefs { get; init; } = Array.Empty<Reference>();
}
