/*
 * Finds the symbol under the cursor and builds text edits that replace its definition and every
 * resolved reference to it, grouped by file URI. PrepareRename and ComputeRenameEdits both start
 * from ScopeResolver.ResolveAt and refuse labels. Variables and parameters are searched only in
 * the current file, and other kinds in every file of the workspace index. A candidate must share
 * name and kind and pass IsMatchingSymbol: globals match on their global slot number, and other
 * kinds on the same URI and definition start position. Edits are gathered through AddEdit and
 * returned as a read-only view, or null when nothing matched.
 */
using BcplLsp.Analysis;
using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Workspace.Features;

/// <summary>Text edit for a range.</summary>
public sealed record TextEdit
{
    public required Range Range { get; init; }
    public required string NewText { get; init; }
}

/// <summary>Workspace-wide rename edits keyed by file URI.</summary>
public sealed record RenameResult
{
    public required IReadOnlyDictionary<string, IReadOnlyList<TextEdit>> Changes { get; init; }
}

/// <summary>Prepare and compute workspace-wide rename edits for symbols.</summary>
public static class Rename
{
    /// <summary>Prepare rename: return the range of the identifier at the cursor.</summary>
    public static Range? PrepareRename(
        ScopeResolver scopeResolver,
        string path,
        int line,
        int col)
    {
        var resolved = scopeResolver.ResolveAt(path, line, col);
        if (resolved is null || resolved.Symbol is null) return null;
        // Labels cannot be renamed, and they get the same null answer as an unresolved position.
        if (resolved.Symbol.Kind == SymbolKind.Label) return null;
        // The range of the reference under the cursor is returned, not the range of the
        // definition.
        return resolved.Reference.Range;
    }

    /// <summary>Compute rename edits across the workspace for a symbol at the given position.</summary>
    public static RenameResult? ComputeRenameEdits(
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string path,
        int line,
        int col,
        string newName,
        CancellationToken cancellationToken = default)
    {
        var resolved = scopeResolver.ResolveAt(path, line, col);
        if (resolved is null || resolved.Symbol is null) return null;

        var target = resolved.Symbol;
        if (target.Kind == SymbolKind.Label) return null;

        var symbolName = target.Name;
        var symbolKind = target.Kind;
        // For globals the slot number becomes the match key. For other kinds it stays null, and
        // IsMatchingSymbol compares definition positions instead.
        var matchGlobalSlot = symbolKind == SymbolKind.Global ? target.GlobalNumber : null;

        var filesToCheck = symbolKind is SymbolKind.Variable or SymbolKind.Parameter
            ? new List<string> { path }
            : workspaceIndex.Files();

        var changes = new Dictionary<string, List<TextEdit>>();

        foreach (var filePath in filesToCheck)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resolvedFile = scopeResolver.Resolve(filePath);

            foreach (var symbol in resolvedFile.Symbols)
            {
                // Name and kind are filtered first, so IsMatchingSymbol only separates same-named
                // symbols of one kind.
                if (symbol.Name != symbolName || symbol.Kind != symbolKind) continue;
                if (!IsMatchingSymbol(symbol, target, matchGlobalSlot)) continue;

                var uri = EnsureFileUri(symbol.Uri, filePath);
                var defRange = symbol.DefinitionRange ?? symbol.Range;
                AddEdit(changes, uri, defRange, newName);
            }

            foreach (var r in resolvedFile.ResolvedRefs)
            {
                if (r.Symbol is null) continue;
                if (r.Symbol.Name != symbolName || r.Symbol.Kind != symbolKind) continue;
                if (!IsMatchingSymbol(r.Symbol, target, matchGlobalSlot)) continue;

                var uri = EnsureFileUri(r.Reference.Uri, filePath);
                AddEdit(changes, uri, r.Reference.Range, newName);
            }
        }

        // When nothing matched, null is returned rather than an empty result.
        if (changes.Count == 0) return null;

        // The value lists are reused as they are, and only the dictionary's declared value type
        // changes to IReadOnlyList.
        var frozen = new Dictionary<string, IReadOnlyList<TextEdit>>();
        foreach (var kv in changes)
        {
            frozen[kv.Key] = kv.Value;
        }

        return new RenameResult { Changes = frozen };
    }

    private static bool IsMatchingSymbol(Symbol candidate, Symbol target, int? matchGlobalSlot)
    {
        // Globals in any file match when they share the slot number, wherever they are defined.
        if (matchGlobalSlot is not null)
        {
            return candidate.Kind == SymbolKind.Global && candidate.GlobalNumber == matchGlobalSlot;
        }

        // Otherwise only the start line and column of the definition are compared, and end
        // positions are ignored.
        if (candidate.Uri != target.Uri) return false;
        var candRange = candidate.DefinitionRange ?? candidate.Range;
        var targetRange = target.DefinitionRange ?? target.Range;
        return candRange.StartLine == targetRange.StartLine && candRange.StartCol == targetRange.StartCol;
    }

    private static void AddEdit(
        Dictionary<string, List<TextEdit>> changes,
        string uri,
        Range range,
        string newName)
    {
        if (!changes.TryGetValue(uri, out var edits))
        {
            edits = new List<TextEdit>();
            changes[uri] = edits;
        }
        edits.Add(new TextEdit { Range = range, NewText = newName });
    }

    private static string EnsureFileUri(string uri, string fallbackPath)
    {
        if (string.IsNullOrEmpty(uri)) uri = fallbackPath;
        if (uri.StartsWith("file://", StringComparison.Ordinal)) return uri;
        try
        {
            return new Uri(Path.GetFullPath(uri)).AbsoluteUri;
        }
        catch (Exception)
        {
            return uri;
        }
    }
}
