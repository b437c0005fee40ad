using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Analysis;

/// <summary>
/// A diagnostic emitted by the analyzer.
/// </summary>
public sealed record Diagnostic
{
    /// <summary>
    /// The start and end are copied from ParseError Line/Column and EndLine/EndColumn with no
    /// conversion, so they share its indexing base.
    /// </summary>
    public required Range Range { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Parse errors keep this default, so every diagnostic from FromParseErrors is an error.
    /// </summary>
    public DiagnosticSeverity Severity { get; init; } = DiagnosticSeverity.Error;
    public string Source { get; init; } = "bcpl-lsp";
}

/// <summary>
/// Converts parser errors into analysis Diagnostics.
/// </summary>
public static class Diagnostics
{
    public static IReadOnlyList<Diagnostic> FromParseErrors(IEnumerable<ParseError> errors)
    {
        // The list is built eagerly, so the error sequence is enumerated exactly once, right here.
        return errors.Select(e => new Diagnostic
        {
            Range = new Range(e.Line, e.Column, e.EndLine, e.EndColumn),
            Message = e.Message
        }).ToList();
    }
}
