using BcplLsp.Analysis;
using BcplLsp.Parser;
using System;

namespace BcplLsp.Workspace.Features;

/// <summary>
/// Code lens entry with resolve handle.
/// </summary>
public sealed record BcplCodeLens
{
    public required BcplLsp.Parser.Range Range { get; init; }
    public required string SymbolName { get; init; }
    public required SymbolKind Kind { get; init; }
    /// <summary>
    /// Null for symbols that have no global slot, such as functions.
    /// </summary>
    public int? GlobalNumber { get; init; }
}

/// <summary>
/// Result of resolving code lens reference count.
/// </summary>
public sealed record BcplCodeLensResolution
{
    public required int Count { get; init; }
    public required IReadOnlyList<Location> Locations { get; init; }
}

/// <summary>
/// Static class for code lens functionality.
/// </summary>
public static class CodeLensFeature
{
    /// <summary>
    /// Compute: emit one BcplCodeLens per declared function or global in the current file.
    /// Built-in and manifest symbols are excluded.
    /// </summary>
    public static List<BcplCodeLens> Compute(
        ScopeResolver scopeResolver,
        string path,
        CancellationToken cancellationToken = default)
    {
        var lenses = new List<BcplCodeLens>();

        // Resolve the file (populates Symbols)
        var resolvedFile = scopeResolver.Resolve(path);

        // Lens order follows the resolver's symbol order for the file.
        foreach (var symbol in resolvedFile.Symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only emit lenses for function and global symbols
            if (symbol.Kind == SymbolKind.Function || symbol.Kind == SymbolKind.Global)
            {
                lenses.Add(new BcplCodeLens
                {
                    Range = symbol.Range,
                    SymbolName = symbol.Name,
                    Kind = symbol.Kind,
                    GlobalNumber = symbol.GlobalNumber
                });
            }
        }

        return lenses;
    }

    /// <summary>
    /// ResolveReferenceCount: for a given code lens, collect all reference locations.
    /// </summary>
    public static BcplCodeLensResolution ResolveReferenceCount(
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string path,
        string symbolName,
        SymbolKind kind,
        int? globalNumber,
        CancellationToken cancellationToken = default)
    {
        var locations = new List<Location>();

        // For globals, match by (name, slot) to avoid cross-section bugs
        int? matchGlobalSlot = kind == SymbolKind.Global ? globalNumber : null;

        // First, find the target symbol itself in the current file
        var resolvedFileForTarget = scopeResolver.Resolve(path);
        Symbol? targetSymbol = null;
        // Only the current file is searched; if nothing matches, targetSymbol stays null and every
        // same-named reference is counted.
        foreach (var symbol in resolvedFileForTarget.Symbols)
        {
            if (symbol.Name == symbolName && symbol.Kind == kind)
            {
                // For globals, also check the slot matches
                if (matchGlobalSlot != null && symbol.GlobalNumber != matchGlobalSlot)
                    continue;
                targetSymbol = symbol;
                break;
            }
        }

        // Resolve all files and collect references to this symbol
        foreach (var filePath in workspaceIndex.ParsedFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = scopeResolver.Resolve(filePath);

            // Check all resolved references for this symbol
            foreach (var resolvedRef in file.ResolvedRefs)
            {
                // The name test runs first, so IsMatchingSymbol only sees references spelled like
                // the target.
                if (resolvedRef.Reference.Name == symbolName &&
                    IsMatchingSymbol(resolvedRef.Symbol, targetSymbol, matchGlobalSlot))
                {
                    locations.Add(new Location
                    {
                        Uri = ToFileUri(resolvedRef.Reference.Uri, filePath),
                        Range = resolvedRef.Reference.Range
                    });
                }
            }
        }

        // Count always equals Locations.Count.
        return new BcplCodeLensResolution
        {
            Count = locations.Count,
            Locations = locations
        };
    }

    private static bool IsMatchingSymbol(Symbol? candidate, Symbol? target, int? matchGlobalSlot)
    {
        // For globals the slot alone decides, so same-named globals declared in different files
        // but sharing a slot all count as one.
        if (matchGlobalSlot != null)
            return candidate is { Kind: SymbolKind.Global } && candidate.GlobalNumber == matchGlobalSlot;

        // With no target, or a reference that resolved to no symbol, the name check alone decides.
        if (target == null || candidate == null)
            return true;

        // Two symbols match only when they are in the same file and their definitions start at the
        // same line and column; end positions are ignored.
        if (candidate.Uri != target.Uri)
            return false;

        var candidateRange = candidate.DefinitionRange ?? candidate.Range;
        var targetRange = target.DefinitionRange ?? target.Range;
        return candidateRange.StartLine == targetRange.StartLine &&
               candidateRange.StartCol == targetRange.StartCol;
    }

    private static string ToFileUri(string uri, string fallbackPath)
    {
        var candidate = string.IsNullOrEmpty(uri) ? fallbackPath : uri;
        // Ordinal prefix test; a value already in file URI form is returned unchanged.
        if (candidate.StartsWith("file://", StringComparison.Ordinal))
            return candidate;

        try
        {
            // Relative paths are made absolute against the process working directory before
            // conversion.
            return new Uri(System.IO.Path.GetFullPath(candidate)).AbsoluteUri;
        }
        catch
        {
            // Paths that GetFullPath or Uri reject are returned as given rather than failing the
            // whole resolution.
            return candidate;
        }
    }
}
