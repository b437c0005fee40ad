using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Analysis;

/// <summary>
/// A reference to a symbol at a specific position.
/// </summary>
public sealed record Reference
{
    public required string Name { get; init; }
    /// <summary>
    /// The start line and column are used together as the key that matches a reference to a
    /// createco argument.
    /// </summary>
    public required Range Range { get; init; }
    public required string Uri { get; init; }
    /// <summary>
    /// The call graph keeps Call references, and Argument references only when they are coroutine
    /// entries.
    /// </summary>
    public required ReferenceContext Context { get; init; }
}
