/*
 * Tests the Lexer token by token, and the Parser's tree shapes and error recovery, on short BCPL
 * sources. Lex drops Newline and Eof tokens so assertions see only the rest. Parse returns the
 * tree together with the errors the parser collected.
 */
using BcplLsp.Parser;
using BcplParser = BcplLsp.Parser.Parser;

namespace BcplLsp.Tests;

public class LexerTests
{
    private static List<Token> Lex(string source) =>
        new Lexer(source).Tokenize().Where(t => t.Type is not (TokenType.Newline or TokenType.Eof)).ToList();

    [Fact]
    public void CommentsOfAllThreeFormsAreSingleTokens()
    {
        var tokens = Lex("a // one\nb || two\nc /* three\n   lines */ d | e");

        Assert.Equal(["// one", "|| two", "/* three\n   lines */"],
            tokens.Where(t => t.Type == TokenType.Comment).Select(t => t.Text));
        // A lone | is not a comment but the LogOr operator.
        Assert.Equal(TokenType.LogOr, tokens[^2].Type);
        Assert.Equal((3, 12), (tokens[^3].Line, tokens[^3].Column));
    }

    [Fact]
    public void StarEscapesStayInsideStringAndCharacterConstants()
    {
        var tokens = Lex("\"say *\"hi*\" now\" '*'' \"two*\n   *lines\"");

        // *" inside a string does not end it, and '*'' is a single character constant.
        Assert.Equal((TokenType.String, "\"say *\"hi*\" now\""), (tokens[0].Type, tokens[0].Text));
        Assert.Equal((TokenType.CharConst, "'*''"), (tokens[1].Type, tokens[1].Text));
        // The third string continues across the newline between its two stars, so it stays one
        // token and the total is three.
        Assert.Equal(TokenType.String, tokens[2].Type);
        Assert.Equal(3, tokens.Count);
    }

    [Fact]
    public void RadixNumbersAndDigitsFollowedByLetters()
    {
        var tokens = Lex("#X1F #o17 #17 12abc");

        // The radix letter may be upper or lower case, and #17 with no letter is still one Number.
        // In 12abc the number stops at the first letter.
        Assert.Equal(["#X1F", "#o17", "#17", "12"], tokens.Where(t => t.Type == TokenType.Number).Select(t => t.Text));
        Assert.Equal((TokenType.Ident, "abc"), (tokens[^1].Type, tokens[^1].Text));
    }

    [Fact]
    public void SectionBracketsAndCompoundOperators()
    {
        var tokens = Lex("$(tag x +:= 1; y := x ~= 2 -> 3, 4 $)tag $");

        // $(tag and $)tag are braces that keep their tag in the token text, while a lone $ is an
        // Error token.
        Assert.Equal([TokenType.LBrace, TokenType.Ident, TokenType.PlusAssign, TokenType.Number, TokenType.Semicolon,
            TokenType.Ident, TokenType.Assign, TokenType.Ident, TokenType.Neq, TokenType.Number, TokenType.Cond,
            TokenType.Number, TokenType.Comma, TokenType.Number, TokenType.RBrace, TokenType.Error], tokens.Select(t => t.Type));
        Assert.Equal("$(tag", tokens[0].Text);
    }
}

public class ParserTests
{
    private static (Program Ast, IReadOnlyList<ParseError> Errors) Parse(string source)
    {
        var parser = new BcplParser(new Lexer(source).Tokenize());
        return (parser.Parse(), parser.Errors);
    }

    [Fact]
    public void DeclarationsOfEveryKind()
    {
        var (ast, errors) = Parse("""
            SECTION "demo"
            GET "libhdr"
            GLOBAL $( start: 1; later $)
            MANIFEST $( size = 10 $)
            STATIC $( count = 0 $)
            LET a, b = 1, 2
            LET f(x, y) = x + y
            AND g() BE RETURN
            LET h() = 1
            .
            """);

        Assert.Empty(errors);
        // SECTION gathers every following declaration up to the closing dot, so the program has
        // one top-level declaration.
        var section = Assert.IsType<Section>(Assert.Single(ast.Declarations));
        Assert.Equal("demo", section.Name);
        var d = section.Declarations;
        Assert.Equal("libhdr", Assert.IsType<GetDirective>(d[0]).Filename);
        // The entry later has no number, so its Number is null.
        Assert.Equal([1, null], Assert.IsType<GlobalBlock>(d[1]).Entries.Select(e => e.Number));
        Assert.Equal("size", Assert.IsType<ManifestBlock>(d[2]).Entries[0].Name);
        Assert.Equal("count", Assert.IsType<StaticBlock>(d[3]).Entries[0].Name);
        var multi = Assert.IsType<LetDecl>(d[4]);
        Assert.Equal(["a", "b"], multi.Names);
        // LET a, b = 1, 2 declares two names and is not a function.
        Assert.False(multi.IsFunction);
        Assert.Equal(["x", "y"], Assert.IsType<LetDecl>(d[5]).Params);
        Assert.True(Assert.IsType<AndDecl>(d[6]).IsFunction);
        // LET h() = 1 is a function even though it uses = rather than BE.
        Assert.True(Assert.IsType<LetDecl>(d[7]).IsFunction);
    }

    [Fact]
    public void TestElseBelongsToTheTestNotToANestedIf()
    {
        var (ast, errors) = Parse("LET f() BE TEST a THEN IF b DO x() ELSE y()\nLET g() BE TEST a THEN x()\n  OR y()");

        Assert.Empty(errors);
        var test = Assert.IsType<TestStmt>(((LetDecl)ast.Declarations[0]).Body);
        // The ELSE binds to the TEST, leaving the IF inside THEN with no else branch.
        Assert.Null(Assert.IsType<IfStmt>(test.ThenBody).ElseBody);
        Assert.Equal("y", ((IdentExpr)((CallExpr)test.ElseBody).Func).Name);
        // OR on a new line serves as the TEST's alternative in place of ELSE.
        Assert.IsType<TestStmt>(((LetDecl)ast.Declarations[1]).Body);
    }

    [Fact]
    public void SwitchonBodyHoldsCaseAndDefaultLabels()
    {
        var (ast, errors) = Parse("LET f(n) BE SWITCHON n INTO\n$( CASE 1: x := 1; ENDCASE\n   DEFAULT: x := 0\n$)");

        Assert.Empty(errors);
        var body = Assert.IsType<Block>(Assert.IsType<SwitchStmt>(((LetDecl)ast.Declarations[0]).Body).Body);
        // Case and default labels are statements in the block's flat list, not wrappers around the
        // commands after them.
        Assert.Equal([typeof(CaseLabel), typeof(Assignment), typeof(EndcaseStmt), typeof(DefaultLabel), typeof(Assignment)],
            body.Statements.Select(s => s.GetType()));
    }

    [Fact]
    public void PostfixRepeatFormsWrapTheCommandBeforeThem()
    {
        var (ast, errors) = Parse("LET f() BE\n$( x := x + 1 REPEATUNTIL x > 9\n   y := y - 1 REPEATWHILE y > 0\n   z() REPEAT\n$)");

        Assert.Empty(errors);
        var statements = ((Block)((LetDecl)ast.Declarations[0]).Body).Statements;
        // Each postfix form wraps the whole command before it: an assignment in the first two
        // statements and a call in the third.
        Assert.IsType<Assignment>(Assert.IsType<RepeatUntilStmt>(statements[0]).Body);
        Assert.IsType<RepeatWhileStmt>(statements[1]);
        Assert.IsType<CallExpr>(Assert.IsType<RepeatStmt>(statements[2]).Body);
    }

    [Fact]
    public void ErrorsAreRecordedAndParsingResumesAtTheNextDeclaration()
    {
        var (ast, errors) = Parse("x := 1\nLET f() BE FOR i = 1 TO 3 THEN x()\nLET g() = )\nLET h() = 2");

        var messages = errors.Select(e => e.Message).ToList();
        // After each error the parser skips to the next declaration, so f, g and h are all still
        // produced.
        Assert.Contains("unexpected token 'x' at top level", messages);
        Assert.Contains("expected Do, got Then 'THEN'", messages);
        Assert.Contains("unexpected token ')'", messages);
        // Errors come in source order with zero-based lines, and the stray x is on the first line.
        Assert.Equal(0, errors[0].Line);
        Assert.Equal(["f", "g", "h"], ast.Declarations.OfType<LetDecl>().Select(d => d.Name));
    }
}
