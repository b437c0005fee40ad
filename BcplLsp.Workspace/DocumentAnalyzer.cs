namespace BcplLsp.Workspace;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BcplLsp.Parser;
using BcplLsp.Analysis;

/// <summary>
/// Sniffs whether a document contains BCPL code by looking for distinctive
/// BCPL tokens: GET, SECTION, LET, AND, MANIFEST, GLOBAL, $(, $).
/// </summary>
public static partial class DocumentSniffer
{
    /// <summary>Max characters to check for BCPL tokens.</summary>
    private const int SniffChars = 4096;

    /// <summary>BCPL sentinel regex — matches distinctive BCPL tokens.</summary>
    [GeneratedRegex(@"(?mx)
        ^ \s* (?: GET \s+ "" | SECTION \s+ "" | LET \s+ | AND \s+ | MANIFEST \s* \n | GLOBAL \s* \n )
        | \$\( | \$\)
        ")]
    private static partial Regex BcplSniffRegex();

    /// <summary>
    /// Returns true when the source text contains BCPL tokens.
    /// Checks only the first <see cref="SniffChars"/> characters for speed.
    /// </summary>
    public static bool LooksLikeBcpl(string source)
    {
        var span = source.Length <= SniffChars ? source : source[..SniffChars];
        return BcplSniffRegex().IsMatch(span);
    }

    /// <summary>
    /// Resolves a file URI to a local filesystem path.
    /// </summary>
    internal static string? ToFsPath(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        try
        {
            return uri.StartsWith("file://", StringComparison.Ordinal)
                ? new Uri(uri).LocalPath
                : uri;
        }
        catch (System.UriFormatException) { return null; }
        catch (System.InvalidOperationException) { return null; }
    }
}

/// <summary>Per-document state held by the workspace.</summary>
public sealed class DocumentState
{
    public required string Uri { get; init; }
    public string Source { get; set; } = "";
    public Program? Ast { get; set; }
    public IReadOnlyList<Token> Tokens { get; set; } = Array.Empty<Token>();
    public IReadOnlyList<Symbol> Symbols { get; set; } = Array.Empty<Symbol>();
    public IReadOnlyList<LocalScope> LocalScopes { get; set; } = Array.Empty<LocalScope>();
    public IReadOnlyList<Diagnostic> Diagnostics { get; set; } = Array.Empty<Diagnostic>();
}

/// <summary>Parses a document and builds its symbol table.</summary>
public static class DocumentAnalyzer
{
    /// <summary>Parse source and produce a document state with symbols.</summary>
    public static DocumentState AnalyzeDocument(string uri, string source)
    {
        var state = new DocumentState { Uri = uri, Source = source };

        // Sniff: a file without an extension is only parsed when its
        // source contains BCPL tokens.
        var path = DocumentSniffer.ToFsPath(uri);
        if (path is not null && string.IsNullOrEmpty(System.IO.Path.GetExtension(path))
            && !DocumentSniffer.LooksLikeBcpl(source))
        {
            return state; // no extension + no BCPL tokens — skip
        }

        var lexer = new Lexer(source);
        var tokens = lexer.Tokenize();
        state.Tokens = tokens;

        var parser = new Parser(tokens);
        state.Ast = parser.Parse();

        var symbolBuilder = new SymbolTableBuilder(uri);
        symbolBuilder.Build(state.Ast);
        state.Symbols = symbolBuilder.AllSymbols;
        state.LocalScopes = symbolBuilder.LocalScopes;

        // Extract parse errors as diagnostics
        state.Diagnostics = Diagnostics.FromParseErrors(parser.Errors);

        return state;
    }
}
