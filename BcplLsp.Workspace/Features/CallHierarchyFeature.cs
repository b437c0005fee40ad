using BcplLsp.Analysis;

namespace BcplLsp.Workspace.Features;

/// <summary>
/// Call hierarchy item per LSP 3.16.
/// </summary>
public sealed record CallHierarchyItem
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Uri { get; init; }
    public required BcplLsp.Parser.Range Range { get; init; }
    public required BcplLsp.Parser.Range SelectionRange { get; init; }
}

/// <summary>
/// Incoming call entry grouping ranges with the same caller function.
/// </summary>
public sealed record IncomingCall
{
    public required CallHierarchyItem From { get; init; }
    public required IReadOnlyList<BcplLsp.Parser.Range> FromRanges { get; init; }
}

/// <summary>
/// Outgoing call entry grouping ranges with the same callee function.
/// </summary>
public sealed record OutgoingCall
{
    public required CallHierarchyItem To { get; init; }
    public required IReadOnlyList<BcplLsp.Parser.Range> FromRanges { get; init; }
}

/// <summary>
/// Static class for call hierarchy functionality.
/// </summary>
public static class CallHierarchyFeature
{
    /// <summary>
    /// Variables are accepted with functions and globals, so Prepare, caller and callee lookup all
    /// admit the same three kinds.
    /// </summary>
    private static readonly HashSet<SymbolKind> AllowedKinds = new()
    {
        SymbolKind.Function,
        SymbolKind.Global,
        SymbolKind.Variable
    };

    /// <summary>
    /// Prepare: resolves the reference under cursor to a symbol. Returns null if no resolved symbol.
    /// </summary>
    public static CallHierarchyItem? Prepare(
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string path,
        int line,
        int col)
    {
        // Resolve the reference at cursor
        var resolved = scopeResolver.ResolveAt(path, line, col);
        // A reference that resolves to no symbol yields no item, which the client shows as no
        // hierarchy.
        if (resolved?.Symbol is null)
            return null;

        var symbol = resolved.Symbol;

        // Reject symbols of any other kind
        if (!AllowedKinds.Contains(symbol.Kind))
            return null;

        // An empty symbol Uri falls back to the file the cursor is in.
        var selectionUri = symbol.Uri.Length > 0 ? symbol.Uri : path;

        // Range and SelectionRange are both the symbol's own range; no separate body range is
        // reported.
        return new CallHierarchyItem
        {
            Name = symbol.Name,
            Kind = KindToString(symbol.Kind),
            Uri = selectionUri,
            Range = symbol.Range,
            SelectionRange = symbol.Range
        };
    }

    /// <summary>
    /// IncomingCalls: for a given function symbol, return all callers grouped by caller.
    /// </summary>
    public static IReadOnlyList<IncomingCall> IncomingCalls(
        CallGraph callGraph,
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string symbolName,
        CancellationToken cancellationToken = default)
    {
        // Get all call sites where this symbol is the callee
        var callSites = callGraph.CallersOf(symbolName, cancellationToken);

        // Group by caller name
        var grouped = new Dictionary<string, (Symbol caller, List<BcplLsp.Parser.Range> ranges)>();

        // Only the first site per caller triggers a symbol lookup; later sites reuse the cached
        // entry, so lookup cost scales with distinct callers, not call sites.
        foreach (var site in callSites)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!grouped.ContainsKey(site.CallerName))
            {
                // If no allowed symbol with this name is found in any file, nothing is cached, so
                // every site from that caller repeats the full lookup and all of them are dropped.
                var callerSymbol = FindSymbolByName(scopeResolver, workspaceIndex, site.CallerName, cancellationToken);
                if (callerSymbol is null)
                    continue;

                grouped[site.CallerName] = (callerSymbol, new List<BcplLsp.Parser.Range>());
            }

            // Sites keep their CallGraph order within each group, e.g. three calls from one caller
            // give one entry with three ranges.
            grouped[site.CallerName].ranges.Add(site.Range);
        }

        // Build IncomingCall list
        var result = new List<IncomingCall>();
        // Groups come out in Dictionary enumeration order, which with no removals follows first
        // appearance in the call sites.
        foreach (var (callerName, (callerSymbol, ranges)) in grouped)
        {
            var item = new CallHierarchyItem
            {
                Name = callerSymbol.Name,
                Kind = KindToString(callerSymbol.Kind),
                Uri = callerSymbol.Uri,
                Range = callerSymbol.Range,
                SelectionRange = callerSymbol.Range
            };

            result.Add(new IncomingCall
            {
                From = item,
                FromRanges = ranges
            });
        }

        return result;
    }

    /// <summary>
    /// OutgoingCalls: for a given function symbol, return all callees grouped by callee.
    /// </summary>
    public static IReadOnlyList<OutgoingCall> OutgoingCalls(
        CallGraph callGraph,
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string symbolName,
        CancellationToken cancellationToken = default)
    {
        // Get all call sites where this symbol is the caller
        var callSites = callGraph.CalleesOf(symbolName, cancellationToken);

        // Group by callee name
        var grouped = new Dictionary<string, (Symbol callee, List<BcplLsp.Parser.Range> ranges)>();

        foreach (var site in callSites)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Grouping is by callee name, so two same-named symbols in different files fall into
            // one group under whichever FindSymbolByName returns.
            if (!grouped.ContainsKey(site.CalleeName))
            {
                var calleeSymbol = FindSymbolByName(scopeResolver, workspaceIndex, site.CalleeName, cancellationToken);
                if (calleeSymbol is null)
                    continue;

                grouped[site.CalleeName] = (calleeSymbol, new List<BcplLsp.Parser.Range>());
            }

            // Each range is the call site's range, which lies in the caller, as FromRanges
            // requires for outgoing calls.
            grouped[site.CalleeName].ranges.Add(site.Range);
        }

        // Build OutgoingCall list
        var result = new List<OutgoingCall>();
        foreach (var (calleeName, (calleeSymbol, ranges)) in grouped)
        {
            var item = new CallHierarchyItem
            {
                Name = calleeSymbol.Name,
                Kind = KindToString(calleeSymbol.Kind),
                Uri = calleeSymbol.Uri,
                Range = calleeSymbol.Range,
                SelectionRange = calleeSymbol.Range
            };

            result.Add(new OutgoingCall
            {
                To = item,
                FromRanges = ranges
            });
        }

        return result;
    }

    /// <summary>
    /// Helper: find a symbol by name across all indexed files.
    /// Returns the symbol (function, global, or variable).
    /// </summary>
    private static Symbol? FindSymbolByName(
        ScopeResolver scopeResolver,
        WorkspaceIndex workspaceIndex,
        string name,
        CancellationToken cancellationToken)
    {
        // Returns the first match in ParsedFiles order, so a name declared in several files always
        // resolves to the earliest file; Resolve is run per file until a match.
        foreach (var filePath in workspaceIndex.ParsedFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = scopeResolver.Resolve(filePath);
            foreach (var symbol in file.Symbols)
            {
                // Name comparison is ordinal and case-sensitive.
                if (symbol.Name == name && AllowedKinds.Contains(symbol.Kind))
                    return symbol;
            }
        }

        return null;
    }

    /// <summary>
    /// Helper: convert SymbolKind to a kind string.
    /// </summary>
    private static string KindToString(SymbolKind kind)
    {
        // Any kind other than Function or Global maps to "variable".
        return kind switch
        {
            SymbolKind.Function => "function",
            SymbolKind.Global => "global",
            _ => "variable"
        };
    }
}
