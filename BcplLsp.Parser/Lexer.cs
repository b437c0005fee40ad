/*
 * Turns BCPL source text into a flat list of tokens that always ends with an Eof token. Tokenize
 * walks the string using the shared cursor fields _pos, _line and _column, and dispatches on the
 * current character to reader methods. Each reader records its start position before consuming
 * characters and leaves the cursor just past its token. Newlines, comments and unrecognised
 * characters are returned as Newline, Comment and Error tokens; only spaces, tabs and carriage
 * returns are skipped. Keywords.Table sorts words into keywords and identifiers, and the order of
 * the checks in Tokenize decides which token wins when prefixes overlap.
 */
using System.Collections.Frozen;
using System.Text;

namespace BcplLsp.Parser;

/// <summary>Maps keyword strings to their <see cref="TokenType"/>.</summary>
public static class Keywords
{
    /// <summary>Case-insensitive lookup from keyword text to <see cref="TokenType"/>.</summary>
    public static readonly FrozenDictionary<string, TokenType> Table = new Dictionary<string, TokenType>(StringComparer.OrdinalIgnoreCase)
    {
        ["LET"] = TokenType.Let, ["BE"] = TokenType.Be, ["IF"] = TokenType.If,
        ["THEN"] = TokenType.Then, ["ELSE"] = TokenType.Else, ["TEST"] = TokenType.Test,
        ["FOR"] = TokenType.For, ["TO"] = TokenType.To, ["BY"] = TokenType.By,
        ["DO"] = TokenType.Do, ["WHILE"] = TokenType.While, ["UNTIL"] = TokenType.Until,
        ["REPEAT"] = TokenType.Repeat, ["REPEATWHILE"] = TokenType.RepeatWhile, ["REPEATUNTIL"] = TokenType.RepeatUntil,
        ["SWITCHON"] = TokenType.Switchon, ["CASE"] = TokenType.Case, ["DEFAULT"] = TokenType.Default,
        ["ENDCASE"] = TokenType.Endcase, ["BREAK"] = TokenType.Break, ["LOOP"] = TokenType.Loop,
        ["RETURN"] = TokenType.Return, ["RESULTIS"] = TokenType.ResultIs,
        ["AND"] = TokenType.And, ["OR"] = TokenType.Or, ["NOT"] = TokenType.Not,
        ["TRUE"] = TokenType.True, ["FALSE"] = TokenType.False,
        ["GLOBAL"] = TokenType.Global, ["MANIFEST"] = TokenType.Manifest, ["STATIC"] = TokenType.Static,
        ["GET"] = TokenType.Get, ["SECTION"] = TokenType.Section, ["NEEDS"] = TokenType.Needs,
        ["INTO"] = TokenType.Into, ["OF"] = TokenType.Of,
        ["VEC"] = TokenType.Vec, ["TABLE"] = TokenType.Table, ["VALOF"] = TokenType.Valof,
        ["EQV"] = TokenType.Eqv, ["NEQV"] = TokenType.Neqv,
        ["ABS"] = TokenType.Abs, ["REM"] = TokenType.Rem, ["MOD"] = TokenType.Mod,
        ["UNLESS"] = TokenType.Unless, ["GOTO"] = TokenType.Goto,
        // Short-form synonyms
        ["NE"] = TokenType.Neq, ["GE"] = TokenType.Ge, ["LE"] = TokenType.Le,
        ["GR"] = TokenType.Gt, ["LS"] = TokenType.Lt,
        ["LSHIFT"] = TokenType.LShift, ["RSHIFT"] = TokenType.RShift,
        ["LOGAND"] = TokenType.LogAnd, ["LOGOR"] = TokenType.LogOr,
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Hand-written BCPL lexer producing a token stream from source text.</summary>
public sealed class Lexer
{
    // ---- Single-character token lookup ----
    private static readonly FrozenDictionary<char, TokenType> SingleCharTokens =
        new Dictionary<char, TokenType>
        {
            ['+'] = TokenType.Plus,      ['-'] = TokenType.Minus,  ['*'] = TokenType.Star,
            ['/'] = TokenType.Slash,     ['='] = TokenType.Eq,     ['<'] = TokenType.Lt,
            ['>'] = TokenType.Gt,        ['&'] = TokenType.LogAnd, ['|'] = TokenType.LogOr,
            ['~'] = TokenType.BitNot,    ['!'] = TokenType.Bang,   ['%'] = TokenType.Percent,
            ['@'] = TokenType.At,        ['('] = TokenType.LParen, [')'] = TokenType.RParen,
            ['['] = TokenType.LBracket,  [']'] = TokenType.RBracket,  [','] = TokenType.Comma,
            [';'] = TokenType.Semicolon, [':'] = TokenType.Colon,  ['{'] = TokenType.LBrace,
            ['}'] = TokenType.RBrace,    ['#'] = TokenType.Hash,   ['?'] = TokenType.Query,
            ['.'] = TokenType.Dot,
        }.ToFrozenDictionary();

    /// <summary>
    /// Maps the first character of an "x:=" operator to its token. Its six keys are exactly the
    /// characters tested in Tokenize's three-character branch, so the indexer lookup there cannot
    /// miss.
    /// </summary>
    private static readonly FrozenDictionary<char, TokenType> CompoundAssignMap =
        new Dictionary<char, TokenType>
        {
            ['+'] = TokenType.PlusAssign, ['-'] = TokenType.MinusAssign,
            ['*'] = TokenType.StarAssign, ['/'] = TokenType.SlashAssign,
            ['&'] = TokenType.AndAssign,  ['|'] = TokenType.OrAssign,
        }.ToFrozenDictionary();

    /// <summary>
    /// Cached one-character strings for codes 0 to 127, so punctuation tokens reuse a string
    /// instead of allocating one per token.
    /// </summary>
    private static readonly string[] AsciiChars = BuildAsciiChars();

    private static string[] BuildAsciiChars()
    {
        var chars = new string[128];
        for (var i = 0; i < 128; i++) chars[i] = ((char)i).ToString();
        return chars;
    }

    /// <summary>
    /// For example, '+' returns the cached "+", while a character at code 128 or above gets a new
    /// string.
    /// </summary>
    private static string CharText(char c) =>
        c < 128 ? AsciiChars[c] : c.ToString();

    private readonly string _source;
    /// <summary>
    /// _pos is the index of the next unread character. _line and _column are zero-based, and
    /// _column counts UTF-16 characters since the last '\n', so a tab or '\r' counts as one column.
    /// </summary>
    private int _pos;
    private int _line;
    private int _column;

    /// <summary>Creates a lexer over the given source text.</summary>
    public Lexer(string source) => _source = source;

    /// <summary>
    /// Returns '\0' past the end as a sentinel, so callers can look ahead without their own bounds
    /// check.
    /// </summary>
    private char Peek() => _pos < _source.Length ? _source[_pos] : '\0';

    /// <summary>
    /// Like Peek, but looks n characters ahead; it also returns '\0' past the end.
    /// </summary>
    private char PeekAhead(int n = 1)
    {
        var i = _pos + n;
        return i < _source.Length ? _source[i] : '\0';
    }

    /// <summary>
    /// Precondition: _pos &lt; _source.Length, otherwise indexing throws. Every consumed character
    /// goes through here so that line and column stay in step with _pos.
    /// </summary>
    private char Advance()
    {
        var c = _source[_pos];
        _pos++;
        if (c == '\n') { _line++; _column = 0; }
        else _column++;
        return c;
    }

    private static Token Make(TokenType type, string text, int line, int column, int offset) =>
        new(type, text, line, column, offset);

    // ---- Skipping ----

    private void SkipWhitespace()
    {
        // '\n' is deliberately not skipped here, so Tokenize can emit it as a Newline token.
        while (_pos < _source.Length && _source[_pos] is ' ' or '\t' or '\r')
            Advance();
    }

    // ---- Comment reading ----

    private Token ReadLineComment(string prefix)
    {
        // Used for both "//" and "||". It skips two characters whatever the prefix is, then puts
        // the prefix back on the text. It stops before '\n', so the newline still becomes its own
        // token; "|| hi\n" yields "|| hi".
        var line = _line;
        var column = _column;
        var offset = _pos;
        Advance(); // skip first '/'
        Advance(); // skip second '/'
        var start = _pos;
        while (_pos < _source.Length && _source[_pos] != '\n')
            Advance();
        return Make(TokenType.Comment, prefix + _source[start.._pos], line, column, offset);
    }

    private Token ReadBlockComment()
    {
        var line = _line;
        var column = _column;
        var offset = _pos;
        Advance(); // skip '/'
        Advance(); // skip '*'
        var start = _pos;
        while (_pos < _source.Length)
        {
            if (_source[_pos] == '*' && PeekAhead(1) == '/')
            {
                Advance(); // skip '*'
                Advance(); // skip '/'
                break;
            }
            Advance();
        }

        return Make(TokenType.Comment, "/*" + _source[start.._pos], line, column, offset);
    }

    // ---- String reading ----

    private Token ReadString()
    {
        var line = _line;
        var column = _column;
        var offset = _pos;
        // The opening quote picks the token type: '"' gives String and '\'' gives CharConst. The
        // token text keeps both quotes and all escapes raw.
        var quote = Advance(); // " or '
        var type = quote == '"' ? TokenType.String : TokenType.CharConst;
        var sb = new StringBuilder();
        sb.Append(quote);

        // Line breaks do not end the loop. An unterminated string or character constant swallows
        // the rest of the source.
        while (_pos < _source.Length)
        {
            var c = Advance();
            sb.Append(c);
            // '*' is the escape character, and the character after it is consumed unconditionally.
            // That is why "*"" inside a string does not close it.
            if (c == '*' && _pos < _source.Length)
            {
                // For "*" followed by a newline, the newline goes into the text, but the next
                // line's leading whitespace and one optional '*' are consumed without being
                // appended.
                if (_source[_pos] == '\n')
                {
                    // *\n -- newline escape; skip past the newline
                    sb.Append(Advance());
                    // Also skip leading whitespace on next line
                    while (_pos < _source.Length && _source[_pos] is ' ' or '\t' or '\r')
                        Advance();
                    // Skip *s immediately after leading whitespace (line continuation)
                    if (_pos < _source.Length && _source[_pos] == '*')
                        Advance();
                }
                else
                {
                    // For example, "*n" is kept as the two characters '*' and 'n'; no escape is
                    // decoded here.
                    sb.Append(Advance());
                }
            }
            else if (c == quote)
            {
                // The closing quote was already appended above, so the text ends with it.
                break;
            }
        }

        return Make(type, sb.ToString(), line, column, offset);
    }

    // ---- Number reading ----

    private Token ReadNumber()
    {
        var line = _line;
        var column = _column;
        var offset = _pos;
        var start = _pos;

        // Tokenize only calls this at an ASCII digit, or at '#' followed by a digit or a radix
        // letter.
        if (_source[_pos] == '#' && _pos < _source.Length)
        {
            Advance(); // skip '#'
            // The radix letter is matched in either case: B is binary, O is octal and X is hex. A
            // '#' followed directly by digits reads octal digits, so "#17" is one token.
            if (_pos < _source.Length && _source[_pos] is 'B' or 'O' or 'X' or 'b' or 'o' or 'x')
            {
                var radix = Advance();
                if (radix is 'B' or 'b')
                {
                    while (_pos < _source.Length && _source[_pos] is '0' or '1' or '_')
                        Advance();
                }
                else if (radix is 'O' or 'o')
                {
                    while (_pos < _source.Length && IsOctalDigitOrUnderscore(_source[_pos]))
                        Advance();
                }
                else if (radix is 'X' or 'x')
                {
                    while (_pos < _source.Length && IsHexDigitOrUnderscore(_source[_pos]))
                        Advance();
                }
            }
            else
            {
                while (_pos < _source.Length && IsOctalDigitOrUnderscore(_source[_pos]))
                    Advance();
            }
        }
        else
        {
            // Decimal: digits and '_' separators, so "1_000" is one token. No '.' or exponent is
            // read, so "1.5" lexes as Number, Dot, Number.
            while (_pos < _source.Length && (char.IsAsciiDigit(_source[_pos]) || _source[_pos] == '_'))
                Advance();
        }

        // The text is the raw slice, including '#', the radix letter and underscores. No numeric
        // value is computed here.
        return Make(TokenType.Number, _source[start.._pos], line, column, offset);
    }

    private static bool IsHexDigitOrUnderscore(char c) =>
        char.IsAsciiDigit(c) || c is >= 'a' and <= 'f' or >= 'A' and <= 'F' or '_';

    private static bool IsOctalDigitOrUnderscore(char c) =>
        c is >= '0' and <= '7' or '_';

    // ---- Identifier/keyword reading ----

    private Token ReadWord()
    {
        var line = _line;
        var column = _column;
        var offset = _pos;
        var start = _pos;
        // Words may hold letters, digits, '.' and '_', and char.IsLetterOrDigit also accepts
        // non-ASCII letters. So "a.b" is one word, not Ident, Dot, Ident.
        while (_pos < _source.Length && (char.IsLetterOrDigit(_source[_pos]) || _source[_pos] == '.' || _source[_pos] == '_'))
            Advance();

        var text = _source[start.._pos];
        // The lookup ignores case, so "let" gives Let while the text keeps its original spelling.
        // A dotted word such as "LET.X" is not in the table and becomes Ident.
        var type = Keywords.Table.GetValueOrDefault(text, TokenType.Ident);
        return Make(type, text, line, column, offset);
    }

    // ---- Main tokenize loop ----

    /// <summary>Processes the entire source text and returns the resulting token stream.</summary>
    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();

        while (_pos < _source.Length)
        {
            // Skipping whitespace can reach the end of the source, so the check on the next line
            // prevents a spurious token.
            SkipWhitespace();
            if (_pos >= _source.Length) break;

            var c = Peek();
            // The start position is captured before anything is consumed, so multi-character
            // tokens report their first character.
            var line = _line;
            var column = _column;
            var offset = _pos;

            // Newline
            if (c == '\n')
            {
                Advance();
                tokens.Add(Make(TokenType.Newline, "\n", line, column, offset));
                continue;
            }

            // Line comment: //
            if (c == '/' && PeekAhead(1) == '/')
            {
                // Comment checks come before the operator checks, so "//" never yields two Slash
                // tokens.
                tokens.Add(ReadLineComment("//"));
                continue;
            }

            // Block comment: /*
            if (c == '/' && PeekAhead(1) == '*')
            {
                tokens.Add(ReadBlockComment());
                continue;
            }

            // Alternative line comment: ||
            if (c == '|' && PeekAhead(1) == '|')
            {
                // Checked before the single '|' (LogOr) and "|:=", so "||:=" is a comment.
                tokens.Add(ReadLineComment("||"));
                continue;
            }

            // Strings and character constants: " '
            if (c is '"' or '\'')
            {
                tokens.Add(ReadString());
                continue;
            }

            // Numbers
            if (char.IsAsciiDigit(c) || (c == '#' && _pos + 1 < _source.Length &&
                (char.IsAsciiDigit(_source[_pos + 1]) || _source[_pos + 1] is 'B' or 'O' or 'X' or 'b' or 'o' or 'x')))
            {
                tokens.Add(ReadNumber());
                continue;
            }

            // Identifiers and keywords: letter or underscore start
            if (char.IsLetter(c) || c == '_')
            {
                tokens.Add(ReadWord());
                continue;
            }

            // ---- Operators and punctuation ----

            // Two-char operators
            if (c == ':' && PeekAhead(1) == '=') { Advance(); Advance(); tokens.Add(Make(TokenType.Assign, ":=", line, column, offset)); continue; }
            // Each two-character form must be tested before SingleCharTokens, which would
            // otherwise split it, for example "~=" into BitNot and Eq.
            if (c == '~' && PeekAhead(1) == '=')  { Advance(); Advance(); tokens.Add(Make(TokenType.Neq, "~=", line, column, offset)); continue; }
            if (c == '\\' && PeekAhead(1) == '=') { Advance(); Advance(); tokens.Add(Make(TokenType.Neq, "\\=", line, column, offset)); continue; }
            if (c == '\\' && PeekAhead(1) == '/') { Advance(); Advance(); tokens.Add(Make(TokenType.LogOr, "\\/", line, column, offset)); continue; }
            // A lone backslash is BitNot. It must come after the "\=" and "\/" checks, and '\\'
            // has no entry in SingleCharTokens.
            if (c == '\\')                         { Advance(); tokens.Add(Make(TokenType.BitNot, "\\", line, column, offset)); continue; }
            // "<>" yields Seq. It, "<=" and "<<" differ in their second character, so their order
            // among themselves does not matter.
            if (c == '<' && PeekAhead(1) == '>')  { Advance(); Advance(); tokens.Add(Make(TokenType.Seq, "<>", line, column, offset)); continue; }
            if (c == '<' && PeekAhead(1) == '=')  { Advance(); Advance(); tokens.Add(Make(TokenType.Le, "<=", line, column, offset)); continue; }
            if (c == '>' && PeekAhead(1) == '=')  { Advance(); Advance(); tokens.Add(Make(TokenType.Ge, ">=", line, column, offset)); continue; }
            if (c == '<' && PeekAhead(1) == '<')  { Advance(); Advance(); tokens.Add(Make(TokenType.LShift, "<<", line, column, offset)); continue; }
            if (c == '>' && PeekAhead(1) == '>')  { Advance(); Advance(); tokens.Add(Make(TokenType.RShift, ">>", line, column, offset)); continue; }
            // Checked before the compound "-:=" test and the single '-'. The two never conflict
            // because their second characters differ.
            if (c == '-' && PeekAhead(1) == '>')  { Advance(); Advance(); tokens.Add(Make(TokenType.Cond, "->", line, column, offset)); continue; }

            // $( $) $< $>
            if (c == '$')
            {
                var a = PeekAhead(1);
                // A section bracket takes any following letters, digits and dots as its tag:
                // "$(main" becomes one LBrace token with text "$(main". The same holds for ")"
                // with RBrace.
                if (a == '(') { Advance(); Advance(); while (_pos < _source.Length && (char.IsLetterOrDigit(_source[_pos]) || _source[_pos] == '.')) Advance(); tokens.Add(Make(TokenType.LBrace, _source[offset.._pos], line, column, offset)); continue; }
                if (a == ')') { Advance(); Advance(); while (_pos < _source.Length && (char.IsLetterOrDigit(_source[_pos]) || _source[_pos] == '.')) Advance(); tokens.Add(Make(TokenType.RBrace, _source[offset.._pos], line, column, offset)); continue; }
                // A '$' that none of these branches accepts falls through. '$' has no entry in
                // SingleCharTokens, so it becomes an Error token.
                if (a is '<' or '>')
                {
                    // $<tag or $>tag -- runs to the next space, tab or line break
                    Advance(); Advance();
                    var start = _pos;
                    // "$<DEBUG x" yields the Comment "$<DEBUG", and lexing resumes at the space.
                    while (_pos < _source.Length && _source[_pos] is not (' ' or '\t' or '\n' or '\r'))
                        Advance();
                    tokens.Add(Make(TokenType.Comment, "$" + a + _source[start.._pos], line, column, offset));
                    continue;
                }
                // $$ tag comment
                if (a == '$')
                {
                    // "$$" turns the rest of the line into a Comment. The newline itself is left
                    // for the Newline token.
                    Advance(); Advance();
                    var start = _pos;
                    while (_pos < _source.Length && _source[_pos] != '\n') Advance();
                    tokens.Add(Make(TokenType.Comment, "$$" + _source[start.._pos], line, column, offset));
                    continue;
                }
            }

            // Three-char compound operators
            if (c is '+' or '-' or '*' or '/' or '&' or '|' && PeekAhead(1) == ':' && PeekAhead(2) == '=')
            {
                Advance(); Advance(); Advance();
                tokens.Add(Make(CompoundAssignMap[c], CharText(c) + ":=", line, column, offset));
                continue;
            }

            // Single character tokens
            if (SingleCharTokens.TryGetValue(c, out var ct))
            {
                Advance();
                tokens.Add(Make(ct, CharText(c), line, column, offset));
                continue;
            }

            // Unknown character
            Advance();
            // An unrecognised character, such as '`', becomes a one-character Error token. Lexing
            // continues after it, and no exception is thrown.
            tokens.Add(Make(TokenType.Error, CharText(c), line, column, offset));
        }

        // Appended unconditionally with empty text at the final cursor, so even empty source
        // yields one Eof token. A second Tokenize call finds _pos at the end and returns just
        // another Eof.
        tokens.Add(Make(TokenType.Eof, string.Empty, _line, _column, _pos));
        return tokens;
    }
}
