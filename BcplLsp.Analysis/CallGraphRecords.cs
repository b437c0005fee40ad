/*
 * Immutable records carry analysis results: each resolved file's path, its symbols and its
 * references paired with the symbols they resolve to, plus call sites linking a caller and callee
 * by name and URI.
 */
using System.Collections.Immutable;
using BcplLsp.Parser;

namespace BcplLsp.Analysis;

public sealed record CallGraphResolvedFile
{
    public required string Path { get; init; }
    public IReadOnlyList<Symbol> Symbols { get; init; } = [];
    public IReadOnlyList<CallGraphResolvedRef> ResolvedRefs { get; init; } = [];
}

public sealed record CallGraphResolvedRef
{
    public required Reference Reference { get; init; }
    /// <summary>
    /// Nullable, so a reference may carry no symbol.
    /// </summary>
    public Symbol? Symbol { get; init; }
}

public sealed record CallSite
{
    public required string CallerName { get; init; }
    public required string CallerUri { get; init; }
    public required string CalleeName { get; init; }
    public required string CalleeUri { get; init; }
    /// <summary>
    /// The full qualification picks the parser's Range type rather than System.Range.
    /// </summary>
    public required BcplLsp.Parser.Range Range { get; init; }
}
