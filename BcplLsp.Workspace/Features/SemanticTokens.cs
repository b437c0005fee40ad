using System.Collections.Generic;
using System.Threading;
using BcplLsp.Workspace;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace.Features;

/// <summary>
/// Computes semantic token positions from parser tokens and resolved symbols.
///
/// Each token is encoded as 5 plain integers (LSP integer encoding):
///   [0] deltaLine      — line offset from the previous token
///   [1] deltaStart     — column offset from the previous token (or from column 0 if new line)
///   [2] length         — token length in characters
///   [3] tokenType      — index into TokenTypes
///   [4] tokenModifiers — bitmask into TokenModifiers
/// </summary>
public static class SemanticTokens
{
    /// <summary>Token type names in index order, matching the legend sent to the client.</summary>
    public static readonly IReadOnlyList<string> TokenTypes =
        ["function", "variable", "parameter", "namespace", "enumMember", "property", "keyword", "comment", "string", "number"];

    /// <summary>Token modifier names in bitmask order.</summary>
    public static readonly IReadOnlyList<string> TokenModifiers =
        ["declaration", "definition", "readonly"];

    /// <summary>
    /// Keywords and word-form operators share the keyword colour; any token type not listed here
    /// and not an identifier is skipped, so adding a keyword to the lexer without adding it here
    /// leaves it uncoloured.
    /// </summary>
    private static readonly HashSet<TokenType> KeywordTypes =
    [
        TokenType.Let, TokenType.And, TokenType.Global, TokenType.Manifest,
        TokenType.Static, TokenType.Be, TokenType.If, TokenType.Test,
        TokenType.Unless, TokenType.Then, TokenType.Else, TokenType.While,
        TokenType.Until, TokenType.Do, TokenType.For, TokenType.To,
        TokenType.By, TokenType.Repeat, TokenType.RepeatWhile, TokenType.RepeatUntil,
        TokenType.Break, TokenType.Loop, TokenType.Endcase, TokenType.Return,
        TokenType.Finish, TokenType.Valof, TokenType.ResultIs, TokenType.Goto,
        TokenType.Abs, TokenType.Eq, TokenType.Eqv, TokenType.Neq, TokenType.Ge,
        TokenType.Gt, TokenType.Hash, TokenType.Le, TokenType.Lt, TokenType.At,
        TokenType.Neqv, TokenType.LogAnd, TokenType.LogOr, TokenType.Case,
        TokenType.Default, TokenType.Rem, TokenType.Vec, TokenType.Mod,
    ];

    /// <summary>
    /// Produces the LSP semantic token data array (multiple of 5 integers).
    /// When <paramref name="scopeResolver"/> is null, identifier tokens are emitted
    /// as <c>variable</c> without multi-document / interprocedural information.
    /// </summary>
    public static IReadOnlyList<int> ComputeSemanticTokens(
        IReadOnlyList<Token> tokens, ScopeResolver? scopeResolver,
        string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // ── Build a lookup from (line, col) → resolved symbol ────────────────
        // Only identifier tokens need resolution; all others get fixed categories.
        var resolvedMap = new Dictionary<(int line, int col), ResolvedReference>();
        // Keyed by start position only, so an identifier counts as a declaration whenever some
        // symbol's range begins at the same line and column.
        var declSet = new HashSet<(int line, int col)>();

        if (scopeResolver != null)
        {
            var resolved = scopeResolver.Resolve(path);
            foreach (var rr in resolved.ResolvedRefs)
            {
                var range = rr.Reference.Range;
                // A later reference with the same start position overwrites an earlier one; only
                // the start is matched against the token, never the length.
                resolvedMap[(range.StartLine, range.StartCol)] = rr;
            }

            // Track which positions are declaration sites so we can add the "declaration" modifier.
            foreach (var sym in resolved.Symbols)
                declSet.Add((sym.Range.StartLine, sym.Range.StartCol));
        }

        // ── Emit one group of 5 ints per semantic token ──────────────────────
        var data = new List<int>();
        // Deltas are relative to the previous emitted token, not the previous lexed token, because
        // skipped tokens never update these.
        int prevLine = 0, prevCol = 0;

        foreach (var token in tokens)
        {
            // Skip EOF, newlines, and any unlexable (Error) tokens
            if (token.Type == TokenType.Eof || token.Type == TokenType.Newline ||
                token.Type == TokenType.Error)
                continue;

            int tokenType = 0;
            int modifiers  = 0;

            if (KeywordTypes.Contains(token.Type))
            {
                // Index 6 must stay aligned with the position of "keyword" in TokenTypes; the same
                // holds for every literal index here and in MapSymbolKind.
                tokenType = 6; // keyword
            }
            else if (token.Type == TokenType.Ident)
            {
                var key = (token.Line, token.Column);
                if (resolvedMap.TryGetValue(key, out var rr) && rr.Symbol is not null)
                {
                    tokenType = MapSymbolKind(rr.Symbol.Kind);
                    if (declSet.Contains(key))
                        modifiers |= (1 << 0) | (1 << 1); // declaration | definition
                    if (rr.Symbol.Kind == SymbolKind.Constant)
                        modifiers |= (1 << 2); // readonly
                }
                else
                {
                    // Unresolved identifiers, and everything when no resolver is given, fall back
                    // to variable with no modifiers.
                    tokenType = 1; // variable (fallback)
                }
            }
            else
            {
                continue; // operators, punctuation, and literal brackets are skipped
            }

            int deltaLine = token.Line - prevLine;
            // On a new line the column is absolute; for example tokens at (3,4) then (3,10) give
            // delta 0,6, and then (5,2) gives delta 2,2.
            int deltaCol  = deltaLine == 0 ? token.Column - prevCol : token.Column;

            data.Add(deltaLine);
            data.Add(deltaCol);
            // Length comes from the token text, so a token spanning lines would report more
            // characters than fit on its start line.
            data.Add(token.Text.Length);
            data.Add(tokenType);
            data.Add(modifiers);

            prevLine = token.Line;
            prevCol  = token.Column;
        }

        return data;
    }

    /// <summary>
    /// Label and any unmapped kind share the variable index, so the client cannot tell them apart
    /// by type.
    /// </summary>
    private static int MapSymbolKind(SymbolKind kind) => kind switch
    {
        SymbolKind.Function  => 0, // function
        SymbolKind.Variable  => 1, // variable
        SymbolKind.Parameter => 2, // parameter
        SymbolKind.Constant  => 4, // enumMember (named constant)
        SymbolKind.Global    => 5, // property  (global table slot)
        SymbolKind.Label     => 1, // variable  (label)
        _                    => 1,
    };
}
