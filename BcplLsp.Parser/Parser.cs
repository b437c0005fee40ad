/*
 * Turns a BCPL token list into a tree of declarations, commands and expressions, giving each node
 * a source range, and records problems in an error list instead of throwing. The constructor
 * removes comment and newline tokens into a separate list, and a single cursor, _pos, moves
 * forward through that list. Parse methods mostly read the cursor through Current and At, and
 * consume tokens through Advance, Expect or ExpectOneOf. Parse loops over top-level declarations
 * and hands commands and expressions to a recursive descent that has one method per precedence
 * level, from the conditional arrow down to primaries. Recovery depends on ParsePrimary consuming
 * any token it rejects and on ParseTopLevel skipping ahead to a declaration keyword. The
 * _inTestBody flag carries TEST context down into IF and '|' parsing.
 */
using System.Collections.Frozen;

namespace BcplLsp.Parser;

/// <summary>
/// Full recursive-descent parser for BCPL.
/// Parses the complete token stream into a typed AST with node ranges.
/// </summary>
public sealed class Parser
{
    /// <summary>
    /// Holds the input without Comment and Newline tokens. The cursor, PrevToken and every
    /// lookahead index into this list, so line layout can only be recovered from token Line values,
    /// as OnNewLine does.
    /// </summary>
    private readonly List<Token> _tokens;
    /// <summary>
    /// Holds the caller's list as given, by reference. Parsing reads only _tokens, and this list is
    /// kept solely for AllTokens.
    /// </summary>
    private readonly List<Token> _allTokens; // includes comments/newlines
    /// <summary>
    /// Collects every reported problem in order. Parsing never stops on an error, so one run can
    /// add many entries.
    /// </summary>
    private readonly List<ParseError> _errors = [];
    /// <summary>
    /// Index of the current token in _tokens. Advance never moves it past Count - 1.
    /// </summary>
    private int _pos;
    /// <summary>
    /// True only while the THEN branch of a TEST is being parsed. In that state ParseIf leaves ELSE
    /// alone and ParseOrExpr leaves a line-leading '|' alone, so both are left for TEST to take as
    /// its separator.
    /// </summary>
    private bool _inTestBody;

    /// <summary>
    /// The token list should end with an Eof token. Current falls back to the last filtered token
    /// once the cursor reaches the end, and Parse and most loops stop only when they see Eof.
    /// </summary>
    public Parser(List<Token> tokens)
    {
        _allTokens = tokens;
        // Filter out comments and newlines for parsing
        _tokens = new List<Token>(tokens.Count);
        foreach (var t in tokens)
        {
            if (t.Type != TokenType.Comment && t.Type != TokenType.Newline)
                _tokens.Add(t);
        }
        _pos = 0;
    }

    /// <summary>
    /// Filled as a side effect of Parse, so it is only complete after Parse returns.
    /// </summary>
    public IReadOnlyList<ParseError> Errors => _errors;

    /// <summary>All tokens including comments, for semantic token extraction.</summary>
    internal IReadOnlyList<Token> AllTokens => _allTokens;

    // ===== Top-level =====

    public Program Parse()
    {
        // The first real token is captured before the loop, so the Program range runs from it to
        // the last consumed token. If the input holds only Eof, the loop never runs and the range
        // is built from index 0, which is the Eof token itself.
        var start = Current();
        var decls = new List<AstNode>();

        while (!At(TokenType.Eof))
        {
            // A null result means a run of dots was skipped or an error was recovered by Sync.
            // Only real declarations are kept.
            var decl = ParseTopLevel();
            if (decl != null)
                decls.Add(decl);
        }

        return new Program { Range = RangeFrom(start), Declarations = decls };
    }

    // ===== Token helpers =====

    private Token Current() => _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];
    /// <summary>
    /// Current, which this builds on, returns the final filtered token once _pos is past the end.
    /// Lookahead at the end of input therefore keeps seeing that same token.
    /// </summary>
    private TokenType PeekType() => Current().Type;

    private bool At(TokenType type) => PeekType() == type;
    private bool At(TokenType a, TokenType b) => PeekType() == a || PeekType() == b;
    private bool At(TokenType a, TokenType b, TokenType c) => PeekType() == a || PeekType() == b || PeekType() == c;
    private bool At(TokenType a, TokenType b, TokenType c, TokenType d) =>
        PeekType() == a || PeekType() == b || PeekType() == c || PeekType() == d;
    /// <summary>
    /// Used for the longer operator sets where the fixed two-, three- and four-argument At
    /// overloads do not fit.
    /// </summary>
    private bool AtAny(params TokenType[] types)
    {
        var t = PeekType();
        foreach (var tt in types)
            if (tt == t) return true;
        return false;
    }

    /// <summary>
    /// Returns the current token and then moves on, unless the cursor is already at the last index.
    /// At the final token, repeated calls return that same token, so every loop that consumes
    /// tokens must also check for Eof to end.
    /// </summary>
    private Token Advance()
    {
        var tok = Current();
        if (_pos < _tokens.Count - 1) _pos++;
        return tok;
    }

    /// <summary>
    /// On a mismatch, logs an error at the current token and returns that token without consuming
    /// it. The caller carries on as if the expected token were present, and the unexpected token is
    /// left for the next rule to handle.
    /// </summary>
    private Token Expect(TokenType type)
    {
        if (At(type))
            return Advance();
        var cur = Current();
        Error($"expected {type}, got {cur.Type} '{cur.Text}'");
        return cur;
    }

    /// <summary>
    /// Behaves like Expect for a set of types. The error message joins the set with '/', for
    /// example "expected Else/Or".
    /// </summary>
    private Token ExpectOneOf(params TokenType[] types)
    {
        if (AtAny(types))
            return Advance();
        var cur = Current();
        var names = string.Join("/", types);
        Error($"expected {names}, got {cur.Type} '{cur.Text}'");
        return cur;
    }

    private void Error(string message)
    {
        var cur = Current();
        // The end column is the start column plus the text length, which treats the offending
        // token as lying on one line.
        _errors.Add(new ParseError(message, cur.Line, cur.Column, cur.Line, cur.Column + cur.Text.Length));
    }

    /// <summary>
    /// Ends the range at the last consumed token (_pos - 1), so it must be called right after a
    /// node's final token is consumed. Example: if RETURN sits at index 4 and has just been
    /// consumed, _pos is 5 and the range ends at the end of token 4.
    /// </summary>
    private Range RangeFrom(Token start)
    {
        var end = _tokens[Math.Max(0, _pos - 1)];
        return new Range(start.Line, start.Column, end.Line, end.Column + end.Text.Length);
    }

    /// <summary>Like RangeFrom(Token), but starting where an already parsed node starts.</summary>
    private Range RangeFrom(AstNode start)
    {
        // Used by the REPEAT forms, whose node begins where their already parsed body begins
        // rather than at a keyword.
        var end = RangeOf(PrevToken());
        return new Range(start.Range.StartLine, start.Range.StartCol, end.EndLine, end.EndCol);
    }

    private static Range RangeOf(Token tok) =>
        new(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length);

    /// <summary>
    /// Skips forward to the next declaration keyword, Dot or Eof. It is only called after
    /// ParseTopLevel has rejected a token that none of its branches handles, and such a token
    /// cannot be in SyncTokens. So at least one token is always skipped and the caller's loop keeps
    /// making progress.
    /// </summary>
    private void Sync()
    {
        while (!At(TokenType.Eof) && !SyncTokens.Contains(PeekType()))
            Advance();
    }

    /// <summary>
    /// Contains each token type that ParseTopLevel dispatches on, plus Eof.
    /// </summary>
    private static readonly FrozenSet<TokenType> SyncTokens = new HashSet<TokenType>
    {
        TokenType.Let, TokenType.And, TokenType.Section, TokenType.Global,
        TokenType.Manifest, TokenType.Static, TokenType.Get, TokenType.Needs,
        TokenType.Dot, TokenType.Eof
    }.ToFrozenSet();

    /// <summary>
    /// Read only by ParseFor. It lets the DO keyword be left out when the next token can already
    /// begin a command.
    /// </summary>
    private static readonly FrozenSet<TokenType> CommandStarters = new HashSet<TokenType>
    {
        TokenType.LBrace, TokenType.If, TokenType.Unless, TokenType.Test, TokenType.While, TokenType.Until,
        TokenType.For, TokenType.Switchon, TokenType.Case, TokenType.Default, TokenType.Return,
        TokenType.ResultIs, TokenType.Break, TokenType.Loop, TokenType.Endcase, TokenType.Let,
        TokenType.Ident, TokenType.LParen, TokenType.Bang, TokenType.Percent, TokenType.At,
        TokenType.Minus, TokenType.Plus, TokenType.Abs, TokenType.Not, TokenType.BitNot,
        TokenType.Number, TokenType.String, TokenType.CharConst, TokenType.True, TokenType.False,
        TokenType.Valof, TokenType.Vec, TokenType.Table
    }.ToFrozenSet();

    /// <summary>
    /// Returns the most recently consumed token. When _pos is 0 it returns the first token instead.
    /// </summary>
    private Token PrevToken() => _tokens[Math.Max(0, _pos - 1)];

    /// <summary>Returns true if the current token starts on a different line than the previous token ended.</summary>
    private bool OnNewLine()
    {
        var prev = PrevToken();
        int prevEndLine = prev.Line;
        foreach (var ch in prev.Text)
            if (ch == '\n') prevEndLine++;
        return Current().Line > prevEndLine;
    }

    // ===== Top-level declarations =====

    private AstNode? ParseTopLevel()
    {
        // Dispatches on the current token alone. Each branch consumes at least its keyword, so the
        // Parse and ParseSection loops always move forward.
        var type = PeekType();

        // After a Dot, this recurses so that a run of dots is skipped. A trailing Dot before Eof
        // ends the file quietly with null.
        if (type == TokenType.Dot) // skip Algol DOT marker
        {
            Advance();
            return At(TokenType.Eof) ? null : ParseTopLevel();
        }
        if (type == TokenType.Section) return ParseSection();
        if (type == TokenType.Get) return ParseGet();
        if (type == TokenType.Needs) return ParseNeeds();
        if (type == TokenType.Let) return ParseLetDecl();
        if (type == TokenType.And) return ParseAndDecl();
        if (type == TokenType.Global) return ParseGlobal();
        if (type == TokenType.Manifest) return ParseManifest();
        if (type == TokenType.Static) return ParseStatic();

        // Any token that no branch handles is reported and then skipped by Sync, which moves to
        // the next recognized declaration start.
        Error($"unexpected token '{Current().Text}' at top level");
        Sync();
        return null;
    }

    /// <summary>
    /// The name is optional and comes only from a string literal, with its quotes trimmed.
    /// Declarations are gathered until Eof, another SECTION or a Dot, so sections never nest; the
    /// Dot that stops the section is left for the Parse loop, which skips it.
    /// </summary>
    private Section? ParseSection()
    {
        var start = Advance(); // consume SECTION
        var name = "";
        if (At(TokenType.String))
            name = Advance().Text.Trim('"');

        var decls = new List<AstNode>();
        while (!At(TokenType.Eof, TokenType.Section, TokenType.Dot))
        {
            var d = ParseTopLevel();
            if (d != null) decls.Add(d);
        }

        return new Section { Range = RangeFrom(start), Name = name, Declarations = decls };
    }

    /// <summary>
    /// The filename is taken only from a string literal. Without one, the filename stays empty, no
    /// error is reported and the next token is left where it is.
    /// </summary>
    private GetDirective ParseGet()
    {
        var start = Advance(); // consume GET
        var filename = "";
        if (At(TokenType.String))
            filename = Advance().Text.Trim('"');
        return new GetDirective { Range = RangeFrom(start), Filename = filename };
    }

    /// <summary>
    /// Follows the same rule as ParseGet: a missing string literal leaves the name empty and
    /// reports no error.
    /// </summary>
    private NeedsDirective ParseNeeds()
    {
        var start = Advance(); // consume NEEDS
        var name = "";
        if (At(TokenType.String))
            name = Advance().Text.Trim('"');
        return new NeedsDirective { Range = RangeFrom(start), Name = name };
    }

    private LetDecl ParseLetDecl()
    {
        var start = Advance(); // consume LET
        // isAnd selects which concrete type ParseDeclBody builds.
        return (LetDecl)ParseDeclBody(start, isAnd: false);
    }

    private AndDecl ParseAndDecl()
    {
        var start = Advance(); // consume AND
        return (AndDecl)ParseDeclBody(start, isAnd: true);
    }

    /// <summary>
    /// Shared by LET and AND. It reads one or more names, an optional parameter list, and then
    /// either '=' or ':=' followed by an expression, or BE followed by a command.
    /// </summary>
    private AstNode ParseDeclBody(Token start, bool isAnd)
    {
        var name = "";
        var names = new List<string>();
        var nameRanges = new List<Range>();
        var parms = new List<string>();
        bool isFunction = false;

        // Parse first name
        if (At(TokenType.Ident))
        {
            var nameTok = Advance();
            name = nameTok.Text;
            names.Add(name);
            nameRanges.Add(RangeOf(nameTok));
        }
        else
        {
            // With no identifier, Name stays empty and Names has no entries, but parsing still
            // continues with the parameter and body checks.
            Error("expected identifier after LET/AND");
        }

        // Parse additional comma-separated names: LET a, b = ...
        while (At(TokenType.Comma) && IsMultiNameDecl())
        {
            // The comma is consumed only after IsMultiNameDecl has confirmed the pattern "ident
            // then ',' or '='". In any other case the comma stays for the caller.
            Advance(); // skip comma

            if (At(TokenType.Ident))
            {
                var nextNameTok = Advance();
                names.Add(nextNameTok.Text);
                nameRanges.Add(RangeOf(nextNameTok));
            }
        }

        // Parameters (function declaration): LET f(x, y) = ...
        if (At(TokenType.LParen))
        {
            // Any '(' makes the declaration a function, even an empty list: "LET f() = 1" gives an
            // empty Params list with IsFunction set to true.
            Advance(); // (
            isFunction = true;
            // Reads identifiers and the commas between them. Any other token ends the loop, and
            // Expect then reports the missing ')' without consuming that token.
            while (!At(TokenType.RParen, TokenType.Eof))
            {
                if (At(TokenType.Ident))
                    parms.Add(Advance().Text);
                if (At(TokenType.Comma))
                    Advance();
                else if (!At(TokenType.RParen))
                    break;
            }
            Expect(TokenType.RParen);
        }

        // = or BE
        AstNode? body = null;
        // Both '=' and ':=' introduce an expression body here.
        if (At(TokenType.Eq, TokenType.Assign))
        {
            Advance();
            body = ParseExpression();

            // Apply multiple init expressions if multiple names
            if (names.Count > 1)
            {
                // Additional values separated by commas
                for (int i = 0; i < names.Count - 1; i++)
                {
                    // Example: for LET a, b, c = 1, 2, 3, Body is 1, and the loop runs twice to
                    // consume ", 2" and ", 3". If fewer values follow, the missing iterations
                    // simply find no comma and do nothing.
                    if (At(TokenType.Comma))
                    {
                        Advance();
                        // Only the first value is kept as this decl's body
                        ParseExpression(); // consume and discard
                    }
                }
            }
        }
        else if (At(TokenType.Be))
        {
            // A BE body is a whole command list, so everything joined by '<>' and any REPEAT
            // suffix belong to the routine.
            Advance();
            isFunction = true;
            body = ParseCommand(); // command = command-list
        }

        // If neither '=', ':=' nor BE followed the names, Body stays null. The isAnd flag here
        // decides the node type that the callers cast to.
        if (isAnd)
            return new AndDecl
            {
                Range = RangeFrom(start),
                Name = name,
                Names = names,
                NameRanges = nameRanges,
                Params = parms,
                IsFunction = isFunction,
                Body = body
            };

        return new LetDecl
        {
            Range = RangeFrom(start),
            Name = name,
            Names = names,
            NameRanges = nameRanges,
            Params = parms,
            IsFunction = isFunction,
            Body = body
        };
    }

    /// <summary>
    /// Determine if LET a, b, c = ... (multi-name decl) vs LET f(a,b) = ... (function).
    /// A comma followed by ident and then ',' or '=' means multi-name.
    /// </summary>
    private bool IsMultiNameDecl()
    {
        // Looks two tokens past the current comma without consuming anything. Example: at the
        // first comma of LET a, b, c = ..., the next token is b and the one after is ',', so the
        // result is true; at the second comma, c is followed by '=', so it is true again. Only '='
        // counts as the terminator here, not ':='.
        if (_pos + 1 < _tokens.Count)
        {
            var next = _tokens[_pos + 1];
            if (next.Type == TokenType.Ident && _pos + 2 < _tokens.Count)
            {
                var afterIdent = _tokens[_pos + 2].Type;
                return afterIdent == TokenType.Comma || afterIdent == TokenType.Eq;
            }
        }
        return false;
    }

    /// <summary>
    /// Entries take the form "name", "name : expr" or "name : expr ?", optionally separated by
    /// semicolons. Only a literal number that fits an int is stored as the entry's Number.
    /// </summary>
    private GlobalBlock ParseGlobal()
    {
        var start = Advance(); // consume GLOBAL
        var entries = new List<GlobalEntry>();

        // If the '{' is missing, Expect does not consume anything, and the loop below then skips
        // tokens until it reaches '}' or Eof.
        Expect(TokenType.LBrace);
        while (!At(TokenType.RBrace, TokenType.Eof))
        {
            var entryStart = Current();
            if (At(TokenType.Ident))
            {
                var nameTok = Advance();
                var name = nameTok.Text;
                var nameRange = RangeOf(nameTok);
                int? number = null;

                if (At(TokenType.Colon))
                {
                    Advance();
                    // A colon followed directly by '}', Eof, ';' or '?' gives the entry no value.
                    if (!At(TokenType.RBrace, TokenType.Eof) &&
                        !At(TokenType.Semicolon, TokenType.Query))
                    {
                        // "IDENT :" here is the start of the next entry, not a value
                        bool nextIsEntry = At(TokenType.Ident) && _pos + 1 < _tokens.Count &&
                            _tokens[_pos + 1].Type == TokenType.Colon;
                        // Example: in "a : b : 5", the colon after a is followed by "b :", so a
                        // gets no number and b starts the next entry. An expression that is not a
                        // plain number literal, such as x + 1, is still parsed and consumed, but
                        // Number stays null.
                        if (!nextIsEntry)
                        {
                            // Only a literal number gives the global number
                            if (ParseExpression() is NumberLit numLit && int.TryParse(numLit.Value, out var n))
                                number = n;
                        }
                    }
                }

                // query operator
                if (At(TokenType.Query))
                    Advance();

                // The entry range runs from its name to the last consumed token, and so includes
                // any value and '?'.
                entries.Add(new GlobalEntry { Range = RangeFrom(entryStart), Name = name, NameRange = nameRange, Number = number });
            }
            else
            {
                // Tokens that cannot start an entry are dropped silently here. STATIC, by
                // contrast, reports them.
                Advance(); // skip unexpected token
            }
            // allow semicolons between entries
            while (At(TokenType.Semicolon))
                Advance();
        }
        Expect(TokenType.RBrace);

        return new GlobalBlock { Range = RangeFrom(start), Entries = entries };
    }

    /// <summary>
    /// Entries are "name" or "name = expr", separated by optional semicolons. The value is stored
    /// as an expression tree and not evaluated.
    /// </summary>
    private ManifestBlock ParseManifest()
    {
        var start = Advance(); // consume MANIFEST
        var entries = new List<ManifestEntry>();

        Expect(TokenType.LBrace);
        while (!At(TokenType.RBrace, TokenType.Eof))
        {
            var entryStart = Current();
            if (At(TokenType.Ident))
            {
                var nameTok = Advance();
                var name = nameTok.Text;
                var nameRange = RangeOf(nameTok);
                AstNode? value = null;

                // Only '=' introduces a value. A name without one is stored with Value set to
                // null.
                if (At(TokenType.Eq))
                {
                    Advance();
                    value = ParseExpression();
                }
                entries.Add(new ManifestEntry { Range = RangeFrom(entryStart), Name = name, NameRange = nameRange, Value = value });
            }
            else if (At(TokenType.Colon)) // stray colon artifact
            {
                Advance();
            }
            else
            {
                // Every other non-identifier token is skipped without an error, so the loop always
                // advances.
                Advance();
            }
            // allow semicolons between entries
            while (At(TokenType.Semicolon))
                Advance();
        }
        Expect(TokenType.RBrace);

        return new ManifestBlock { Range = RangeFrom(start), Entries = entries };
    }

    /// <summary>
    /// Has the same shape as ParseManifest, except that each token that cannot start an entry is
    /// reported before it is skipped.
    /// </summary>
    private StaticBlock ParseStatic()
    {
        var start = Advance(); // consume STATIC
        var entries = new List<StaticEntry>();

        Expect(TokenType.LBrace);
        while (!At(TokenType.RBrace, TokenType.Eof))
        {
            var entryStart = Current();
            if (At(TokenType.Ident))
            {
                var nameTok = Advance();
                var name = nameTok.Text;
                var nameRange = RangeOf(nameTok);
                AstNode? value = null;

                if (At(TokenType.Eq))
                {
                    Advance();
                    value = ParseExpression();
                }
                entries.Add(new StaticEntry { Range = RangeFrom(entryStart), Name = name, NameRange = nameRange, Value = value });
            }
            else
            {
                Error($"expected identifier in STATIC block, got '{Current().Text}'");
                Advance();
            }
            while (At(TokenType.Semicolon))
                Advance();
        }
        Expect(TokenType.RBrace);

        return new StaticBlock { Range = RangeFrom(start), Entries = entries };
    }

    // ===== Command =====

    private AstNode ParseCommand()
    {
        // Commands joined by '<>' are folded to the left into BinaryExpr nodes with Op "<>": a <>
        // b <> c becomes ((a <> b) <> c). A REPEAT-style suffix is then applied to the whole list,
        // not just to its last command.
        var first = ParseSimpleCommand();

        // command-list: commands separated by SEQ '<>'
        while (At(TokenType.Seq))
        {
            Advance(); // consume <>
            var second = ParseSimpleCommand();
            first = new BinaryExpr
            {
                Range = new Range(first.Range.StartLine, first.Range.StartCol, second.Range.EndLine, second.Range.EndCol),
                Op = "<>",
                Left = first,
                Right = second
            };
        }

        return CheckPostfixRepeat(first);
    }

    /// <summary>
    /// Checks for exactly one suffix and, if none is present, returns the command unchanged. The
    /// condition that follows the WHILE and UNTIL forms is parsed as a full expression.
    /// </summary>
    private AstNode CheckPostfixRepeat(AstNode cmd)
    {
        // REPEAT at command level: cmd REPEAT (no expr)
        if (At(TokenType.Repeat))
        {
            Advance();
            // The range starts at the body, so it covers the command that REPEAT follows.
            return new RepeatStmt { Range = RangeFrom(cmd), Body = cmd };
        }
        // REPEAT WHILE / REPEAT UNTIL at command level
        if (At(TokenType.RepeatWhile))
        {
            Advance();
            var cond = ParseExpression();
            return new RepeatWhileStmt { Range = RangeFrom(cmd), Body = cmd, Condition = cond };
        }
        if (At(TokenType.RepeatUntil))
        {
            Advance();
            var cond = ParseExpression();
            return new RepeatUntilStmt { Range = RangeFrom(cmd), Body = cmd, Condition = cond };
        }
        return cmd;
    }

    /// <summary>
    /// Chooses a form by looking only at the current token. RETURN, BREAK, LOOP and ENDCASE each
    /// become a single-token node whose range is just that keyword.
    /// </summary>
    private AstNode ParseSimpleCommand()
    {
        var type = PeekType();

        if (type == TokenType.LBrace) return ParseBlock();
        if (type == TokenType.If) return ParseIf();
        if (type == TokenType.Unless) return ParseUnless();
        if (type == TokenType.Test) return ParseTest();
        if (type == TokenType.While) return ParseWhile();
        if (type == TokenType.Until) return ParseUntil();
        if (type == TokenType.For) return ParseFor();
        if (type == TokenType.Switchon) return ParseSwitch();
        if (type == TokenType.Case) return ParseCaseLabel();
        if (type == TokenType.Default) return ParseDefaultLabel();
        if (type == TokenType.Return)
        {
            var tok = Advance();
            return new ReturnStmt { Range = RangeFrom(tok) };
        }
        if (type == TokenType.ResultIs)
            return ParseResultIs();
        if (type == TokenType.Break)
        {
            var tok = Advance();
            return new BreakStmt { Range = RangeFrom(tok) };
        }
        if (type == TokenType.Loop)
        {
            var tok = Advance();
            return new LoopStmt { Range = RangeFrom(tok) };
        }
        if (type == TokenType.Endcase)
        {
            var tok = Advance();
            return new EndcaseStmt { Range = RangeFrom(tok) };
        }
        if (type == TokenType.Goto)
        {
            // GOTO expr — parse as expression-like
            Advance(); // consume GOTO
            // No GOTO node is built. The command's result is the target expression alone.
            return ParseExpression();
        }
        // Declarations are also accepted in command position, so they can appear among the
        // statements of a block.
        if (type == TokenType.Let) return ParseLetDecl();
        if (type == TokenType.And) return ParseAndDecl();
        if (type == TokenType.Manifest) return ParseManifest();
        if (type == TokenType.Static) return ParseStatic();
        if (type == TokenType.Global) return ParseGlobal();

        // Label: IDENT :
        if (type == TokenType.Ident && IsLabel())
        {
            // An identifier followed by a colon is a label. The labelled body is a full command
            // list, so the label range covers every command joined by '<>'.
            var labelTok = Advance(); // ident
            var labelName = labelTok.Text;
            var labelNameRange = RangeOf(labelTok);
            Advance(); // colon
            var stmt = ParseCommand(); // the labeled command
            return new LabelStmt { Range = RangeFrom(labelTok), Name = labelName, NameRange = labelNameRange, Body = stmt };
        }

        // Expression or assignment
        return ParseExprOrAssignment();
    }

    /// <summary>
    /// Looks one token ahead without consuming. Any identifier followed directly by ':' at the
    /// start of a command counts as a label.
    /// </summary>
    private bool IsLabel()
    {
        if (_pos + 1 < _tokens.Count)
            return _tokens[_pos + 1].Type == TokenType.Colon;
        return false;
    }

    /// <summary>
    /// Every pass through the loop consumes at least one token, because ParsePrimary consumes a
    /// token even when it rejects it. A stray token therefore cannot stall the loop.
    /// </summary>
    private Block ParseBlock()
    {
        var start = Advance(); // consume '{'
        var stmts = new List<AstNode>();

        while (!At(TokenType.RBrace, TokenType.Eof))
        {
            var cmd = ParseCommand();
            stmts.Add(cmd);
            // Optional semicolons between commands
            while (At(TokenType.Semicolon))
                Advance();
        }

        // If the block is cut off at Eof, an error is logged, and the block still ends at the last
        // consumed token.
        Expect(TokenType.RBrace);
        return new Block { Range = RangeFrom(start), Statements = stmts };
    }

    /// <summary>
    /// Skip an optional DO or THEN keyword that may follow a condition.
    /// BCPL uses DO after expressions in IF/WHILE/UNTIL when the body is on the same line,
    /// and THEN as an alternative.
    /// Example: IF condition DO command  /  IF condition THEN command
    /// </summary>
    private void ConsumeOptionalDoThen()
    {
        if (At(TokenType.Do, TokenType.Then))
            Advance();
    }

    private IfStmt ParseIf()
    {
        var start = Advance(); // consume IF
        var cond = ParseExpression();
        ConsumeOptionalDoThen();
        var thenBody = ParseCommand();

        AstNode? elseBody = null;
        // Inside a TEST's THEN branch the ELSE is left alone. For TEST a THEN IF b THEN x ELSE y,
        // the ELSE belongs to the TEST and not to the IF.
        if (At(TokenType.Else) && !_inTestBody)
        {
            Advance(); // consume ELSE
            elseBody = ParseCommand();
        }

        return new IfStmt { Range = RangeFrom(start), Condition = cond, ThenBody = thenBody, ElseBody = elseBody };
    }

    /// <summary>
    /// No UNLESS node exists. The condition is wrapped in a NOT UnaryExpr that has the condition's
    /// own range, and an ELSE is never taken here.
    /// </summary>
    private IfStmt ParseUnless()
    {
        var start = Advance();
        var cond = ParseExpression();
        ConsumeOptionalDoThen();
        var body = ParseCommand();
        // UNLESS is IF NOT
        var notCond = new UnaryExpr
        {
            Range = cond.Range,
            Op = "NOT",
            Operand = cond
        };
        return new IfStmt { Range = RangeFrom(start), Condition = notCond, ThenBody = body, ElseBody = null };
    }

    /// <summary>
    /// The flag is saved and restored rather than simply cleared, so a TEST nested inside another
    /// TEST's THEN branch returns the outer state. The ELSE branch is parsed with the state as it
    /// was before this TEST began.
    /// </summary>
    private TestStmt ParseTest()
    {
        var start = Advance();
        var cond = ParseExpression();
        ConsumeOptionalDoThen();
        var old = _inTestBody;
        _inTestBody = true;
        var thenBody = ParseCommand();
        _inTestBody = old;
        // Either ELSE or '|' (TokenType.Or) can separate the two branches.
        ExpectOneOf(TokenType.Else, TokenType.Or);
        var elseBody = ParseCommand();
        return new TestStmt { Range = RangeFrom(start), Condition = cond, ThenBody = thenBody, ElseBody = elseBody };
    }

    private WhileStmt ParseWhile()
    {
        var start = Advance(); // consume WHILE
        var cond = ParseExpression();
        ConsumeOptionalDoThen();
        var body = ParseCommand();
        return new WhileStmt { Range = RangeFrom(start), Condition = cond, Body = body };
    }

    private UntilStmt ParseUntil()
    {
        var start = Advance(); // consume UNTIL
        var cond = ParseExpression();
        ConsumeOptionalDoThen();
        var body = ParseCommand();
        return new UntilStmt { Range = RangeFrom(start), Condition = cond, Body = body };
    }

    /// <summary>
    /// If the loop variable is missing, Var is left empty, and the '=' and TO keywords are still
    /// expected in order.
    /// </summary>
    private ForStmt ParseFor()
    {
        var start = Advance(); // consume FOR
        var ident = "";
        if (At(TokenType.Ident))
            ident = Advance().Text;
        Expect(TokenType.Eq);
        var from = ParseExpression();
        Expect(TokenType.To);
        var to = ParseExpression();
        AstNode? step = null;
        if (At(TokenType.By))
        {
            Advance();
            step = ParseExpression();
        }
        // DO may be left out only when the next token is in CommandStarters. Otherwise Expect
        // reports it without consuming anything, and the body is parsed from the current token.
        if (At(TokenType.Do))
            Advance();
        else if (!CommandStarters.Contains(PeekType()))
            Expect(TokenType.Do);
        var body = ParseCommand();
        return new ForStmt { Range = RangeFrom(start), Var = ident, Start = from, End = to, Step = step, Body = body };
    }

    /// <summary>
    /// The INTO keyword is required. The body is a single command, usually a block of CASE labels
    /// and commands.
    /// </summary>
    private SwitchStmt ParseSwitch()
    {
        var start = Advance(); // consume SWITCHON
        var expr = ParseExpression();
        Expect(TokenType.Into);
        var body = ParseCommand();
        return new SwitchStmt { Range = RangeFrom(start), Expr = expr, Body = body };
    }

    /// <summary>
    /// No command is attached to the label. The commands that follow are parsed as siblings in the
    /// enclosing block.
    /// </summary>
    private CaseLabel ParseCaseLabel()
    {
        var start = Advance(); // consume CASE
        var value = ParseExpression();
        Expect(TokenType.Colon);
        return new CaseLabel { Range = RangeFrom(start), Value = value };
    }

    private DefaultLabel ParseDefaultLabel()
    {
        var start = Advance(); // consume DEFAULT
        Expect(TokenType.Colon);
        return new DefaultLabel { Range = RangeFrom(start) };
    }

    private ResultIsStmt ParseResultIs()
    {
        var start = Advance(); // consume RESULTIS
        var value = ParseExpression();
        return new ResultIsStmt { Range = RangeFrom(start), Value = value };
    }

    /// <summary>
    /// For a multiple assignment, only the first target and the first value are stored: a, b := 1,
    /// 2 becomes Assignment(a, 1), while b and 2 are parsed and then dropped. If no ':=' follows a
    /// comma list, only the first expression is returned.
    /// </summary>
    private AstNode ParseExprOrAssignment()
    {
        var startTok = Current();
        var expr = ParseExpression();

        // Multiple assignment: a, b := x, y
        if (At(TokenType.Comma))
        {
            var targets = new List<AstNode> { expr };
            while (At(TokenType.Comma))
            {
                Advance();
                targets.Add(ParseExpression());
            }
            if (At(TokenType.Assign))
            {
                Advance();
                var value = ParseExpression();
                while (At(TokenType.Comma))
                {
                    Advance();
                    ParseExpression();
                }
                return new Assignment { Range = RangeFrom(startTok), Target = targets[0], Value = value };
            }
            return expr;
        }

        if (At(TokenType.Assign))
        {
            Advance();
            var value = ParseExpression();
            return new Assignment { Range = RangeFrom(startTok), Target = expr, Value = value };
        }

        // Compound assignment: +:=, -:=, *:=, /:=, &:=, |:=, EQV:=, NEQV:=
        if (AtAny(TokenType.PlusAssign, TokenType.MinusAssign, TokenType.StarAssign, TokenType.SlashAssign,
            TokenType.AndAssign, TokenType.OrAssign, TokenType.EqvAssign, TokenType.NeqvAssign))
        {
            // The Assignment node does not record which compound operator was used; it has the
            // same shape as a plain ':=' assignment.
            Advance();
            var value = ParseExpression();
            return new Assignment { Range = RangeFrom(startTok), Target = expr, Value = value };
        }

        return expr;
    }

    // ===== Expression parsing with precedence climbing =====

    private AstNode ParseExpression() => ParseCondExpr();

    /// <summary>
    /// The precedence levels run from loosest to tightest: conditional, '|', '&amp;', NOT,
    /// relational, EQV/NEQV, shifts, additive, multiplicative, prefix, postfix and primary. Both
    /// arms of '-&gt;' are full expressions, so a -&gt; b, c -&gt; d, e nests to the right as a
    /// -&gt; b, (c -&gt; d, e).
    /// </summary>
    private AstNode ParseCondExpr()
    {
        var start = Current();
        var cond = ParseOrExpr();

        if (At(TokenType.Cond)) // ->
        {
            Advance();
            var thenExpr = ParseExpression();
            Expect(TokenType.Comma);
            var elseExpr = ParseExpression();
            return new CondExpr { Range = RangeFrom(start), Condition = cond, ThenExpr = thenExpr, ElseExpr = elseExpr };
        }

        return cond;
    }

    private AstNode ParseOrExpr()
    {
        // Accepts both the LogOr and Or token types as the operator. Repeated operators fold to
        // the left.
        var left = ParseAndExpr();

        while (At(TokenType.LogOr, TokenType.Or))
        {
            // '|' on a new line after a test body is TEST-related, not an operator
            if (At(TokenType.Or) && _inTestBody && OnNewLine()) break;
            var op = Advance();
            var right = ParseAndExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    private AstNode ParseAndExpr()
    {
        // Operands come from the NOT level, so NOT a & b parses as (NOT a) & b.
        var left = ParseNotExpr();

        while (At(TokenType.LogAnd))
        {
            var op = Advance();
            var right = ParseNotExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    /// <summary>
    /// NOT sits above the relational level, so NOT a = b parses as NOT (a = b). Recursion handles
    /// repeated prefixes such as NOT NOT x.
    /// </summary>
    private AstNode ParseNotExpr()
    {
        if (At(TokenType.Not, TokenType.BitNot))
        {
            var op = Advance();
            var operand = ParseNotExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = op.Text, Operand = operand };
        }

        return ParseRelExpr();
    }

    /// <summary>
    /// Chained comparisons nest to the left: a &lt; b &lt; c becomes ((a &lt; b) &lt; c).
    /// </summary>
    private AstNode ParseRelExpr()
    {
        var left = ParseEqvExpr();

        while (AtAny(TokenType.Eq, TokenType.Neq, TokenType.Lt, TokenType.Gt, TokenType.Le, TokenType.Ge))
        {
            var op = Advance();
            var right = ParseEqvExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    /// <summary>
    /// In this ordering, EQV and NEQV bind more tightly than the relational operators and less
    /// tightly than the shifts.
    /// </summary>
    private AstNode ParseEqvExpr()
    {
        var left = ParseShiftExpr();

        while (At(TokenType.Eqv, TokenType.Neqv))
        {
            var op = Advance();
            var right = ParseShiftExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    private AstNode ParseShiftExpr()
    {
        var left = ParseAddExpr();

        while (At(TokenType.LShift, TokenType.RShift))
        {
            var op = Advance();
            var right = ParseAddExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    /// <summary>
    /// Folds to the left, so a - b - c becomes ((a - b) - c).
    /// </summary>
    private AstNode ParseAddExpr()
    {
        var left = ParseMulExpr();

        while (At(TokenType.Plus, TokenType.Minus))
        {
            var op = Advance();
            var right = ParseMulExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    /// <summary>
    /// REM and MOD share a level with '*' and '/'.
    /// </summary>
    private AstNode ParseMulExpr()
    {
        var left = ParseUnaryExpr();

        while (AtAny(TokenType.Star, TokenType.Slash, TokenType.Rem, TokenType.Mod))
        {
            var op = Advance();
            var right = ParseUnaryExpr();
            left = new BinaryExpr
            {
                Range = new Range(left.Range.StartLine, left.Range.StartCol, right.Range.EndLine, right.Range.EndCol),
                Op = op.Text,
                Left = left,
                Right = right
            };
        }

        return left;
    }

    /// <summary>
    /// Each prefix operator recurses into this same level, so -!p becomes -(!p). Op is a fixed
    /// string rather than the token text, and the range runs from the operator to the last consumed
    /// token.
    /// </summary>
    private AstNode ParseUnaryExpr()
    {
        if (At(TokenType.Minus))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "-", Operand = operand };
        }
        if (At(TokenType.Plus))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "+", Operand = operand };
        }
        if (At(TokenType.Abs))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "ABS", Operand = operand };
        }
        if (At(TokenType.At))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "@", Operand = operand };
        }
        if (At(TokenType.Bang))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "!", Operand = operand };
        }
        if (At(TokenType.Percent))
        {
            var op = Advance();
            var operand = ParseUnaryExpr();
            return new UnaryExpr { Range = RangeFrom(op), Op = "%", Operand = operand };
        }

        return ParsePostfixExpr();
    }

    private AstNode ParsePostfixExpr()
    {
        // Suffixes are applied in a loop, so f(x)!1 wraps the call in an index. A '(', '!', '%' or
        // '[' that begins a new line ends the expression so it can start the next command; OF and
        // '#' are not checked this way.
        var primary = ParsePrimary();

        while (true)
        {
            if (At(TokenType.LParen))
            {
                if (OnNewLine()) break; // ( on next line is a new expression, not a call
                Advance();
                var args = new List<AstNode>();
                while (!At(TokenType.RParen, TokenType.Eof))
                {
                    args.Add(ParseExpression());
                    if (At(TokenType.Comma))
                        Advance();
                    else if (!At(TokenType.RParen))
                        break;
                }
                Expect(TokenType.RParen);
                // The call range ends one column past the start of the last consumed token, which
                // is the ')' when one was present.
                var endTok = _tokens[Math.Max(0, _pos - 1)];
                primary = new CallExpr
                {
                    Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                        endTok.Line, endTok.Column + 1),
                    Func = primary,
                    Args = args
                };
            }
            else if (At(TokenType.Bang))
            {
                if (OnNewLine()) break; // ! on next line is a new statement, not an index
                Advance();
                // The index operand is parsed at the prefix level, so v!i+1 becomes (v!i)+1 and
                // a!b!c becomes ((a!b)!c).
                var indexExpr = ParseUnaryExpr();
                primary = new IndexExpr
                {
                    Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                        indexExpr.Range.EndLine, indexExpr.Range.EndCol),
                    Base = primary,
                    Index = indexExpr
                };
            }
            else if (At(TokenType.Percent))
            {
                if (OnNewLine()) break; // % on next line is a new statement, not a subscript
                Advance();
                var offsetExpr = ParseUnaryExpr();
                primary = new FieldExpr
                {
                    Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                        offsetExpr.Range.EndLine, offsetExpr.Range.EndCol),
                    Base = primary,
                    Offset = offsetExpr
                };
            }
            else if (At(TokenType.Of))
            {
                Advance();
                var right = ParseUnaryExpr();
                primary = new BinaryExpr
                {
                    Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                        right.Range.EndLine, right.Range.EndCol),
                    Op = "OF",
                    Left = primary,
                    Right = right
                };
            }
            else if (At(TokenType.Hash))
            {
                Advance(); // skip spurious hash
            }
            else if (At(TokenType.LBracket))
            {
                // Bracket index notation: expr[index, ...] - alternative subscript syntax
                if (OnNewLine()) break; // [ on next line is a new expression, not a subscript
                Advance(); // consume [
                var indices = new List<AstNode>();
                while (!At(TokenType.RBracket, TokenType.Eof))
                {
                    indices.Add(ParseExpression());
                    if (At(TokenType.Comma))
                        Advance();
                    else if (!At(TokenType.RBracket))
                        break;
                }
                Expect(TokenType.RBracket);
                var endTok = _tokens[Math.Max(0, _pos - 1)];
                // One index gives an IndexExpr, and more than one gives a CallExpr: m[i, j]
                // becomes a call of m with arguments i and j.
                if (indices.Count == 1)
                {
                    primary = new IndexExpr
                    {
                        Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                            endTok.Line, endTok.Column + 1),
                        Base = primary,
                        Index = indices[0]
                    };
                }
                else
                {
                    // Multiple indices: treat as a call with index args
                    primary = new CallExpr
                    {
                        Range = new Range(primary.Range.StartLine, primary.Range.StartCol,
                            endTok.Line, endTok.Column + 1),
                        Func = primary,
                        Args = indices
                    };
                }
            }
            else
            {
                break;
            }
        }

        return primary;
    }

    private AstNode ParsePrimary()
    {
        // Each literal and identifier node covers only its own token, and literal values keep the
        // token text as it is.
        var tok = Current();

        if (At(TokenType.Number))
        {
            Advance();
            return new NumberLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Value = tok.Text };
        }
        if (At(TokenType.String))
        {
            Advance();
            return new StringLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Value = tok.Text };
        }
        if (At(TokenType.CharConst))
        {
            Advance();
            return new CharLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Value = tok.Text };
        }
        if (At(TokenType.True))
        {
            Advance();
            return new BoolLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Value = true };
        }
        if (At(TokenType.False))
        {
            Advance();
            return new BoolLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Value = false };
        }
        if (At(TokenType.Ident))
        {
            Advance();
            return new IdentExpr { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Name = tok.Text };
        }
        // Parentheses produce no node, so the range returned is the inner expression's and leaves
        // out the brackets.
        if (At(TokenType.LParen))
        {
            Advance();
            var expr = ParseExpression();
            Expect(TokenType.RParen);
            return expr;
        }
        if (At(TokenType.Valof))
        {
            var start = Advance();
            var body = ParseCommand();
            return new ValofExpr { Range = RangeFrom(start), Body = body };
        }
        if (At(TokenType.Vec))
        {
            // The size is a full expression, so VEC n + 1 takes n + 1 as its size.
            var start = Advance();
            var size = ParseExpression();
            return new VecExpr { Range = RangeFrom(start), Size = size };
        }
        if (At(TokenType.Table))
        {
            return ParseTable();
        }
        // Bracket expression: [expr]
        if (At(TokenType.LBracket))
        {
            Advance();
            var inner = ParseExpression();
            Expect(TokenType.RBracket);
            return inner;
        }
        // QUERY operator: ? — used as a value placeholder
        if (At(TokenType.Query))
        {
            // A '?' becomes a NumberLit whose Value is "?" and whose range is one column wide.
            Advance();
            return new NumberLit { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + 1), Value = "?" };
        }

        // The rejected token is consumed and an ErrorNode is returned in its place. This is the
        // step that keeps the command and block loops moving forward after bad input.
        Error($"unexpected token '{tok.Text}'");
        Advance();
        return new ErrorNode { Range = new Range(tok.Line, tok.Column, tok.Line, tok.Column + tok.Text.Length), Message = $"unexpected '{tok.Text}'" };
    }

    /// <summary>
    /// At least one value is always parsed, followed by any further values after commas: TABLE 1,
    /// 2, 3 gives three Values.
    /// </summary>
    private TableExpr ParseTable()
    {
        var start = Advance(); // consume TABLE
        var vals = new List<AstNode>();
        vals.Add(ParseExpression());
        while (At(TokenType.Comma))
        {
            Advance();
            vals.Add(ParseExpression());
        }
        return new TableExpr { Range = RangeFrom(start), Values = vals };
    }
}
