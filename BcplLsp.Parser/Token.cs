/*
 * Defines the token vocabulary for a BCPL parser: an enum of token kinds, an immutable token that
 * pairs a kind with its text and source position, and an immutable line-and-column span.
 */
namespace BcplLsp.Parser;

/// <summary>
/// Members are grouped as keywords first, then literal and identifier kinds, operators, assignment
/// forms, punctuation, and finally kinds such as Comment, Newline, Eof and Error.
/// </summary>
public enum TokenType
{
    Let, Be, If, Then, Else, Test, For, To, By, Do,
    While, Until, Repeat, RepeatWhile, RepeatUntil,
    Switchon, Case, Default, Endcase, Break, Loop,
    Return, ResultIs, And, Or, Not, True, False,
    Global, Manifest, Static, Get, Section, Needs,
    Into, Of, Vec, Table, Valof, Eqv, Neqv,
    Abs, Rem, Mod, Unless, Goto,
    Number, String, CharConst, Ident,
    Plus, Minus, Star, Slash,
    Eq, Neq, Lt, Gt, Le, Ge,
    LShift, RShift,
    LogAnd, LogOr, BitNot, Bang,
    Percent, At,
    Assign, PlusAssign, MinusAssign, StarAssign, SlashAssign,
    AndAssign, OrAssign, EqvAssign, NeqvAssign, Cond, Query, Seq,
    LParen, RParen, LBracket, RBracket,
    Comma, Semicolon, Colon, LBrace, RBrace, Hash,
    Dot, Comment, Newline, Eof, Error, Finish
}

/// <summary>
/// Source location (line, column, char offset).
/// </summary>
public readonly record struct Token(
    TokenType Type,
    string Text,
    int Line,
    int Column,
    int Offset);

/// <summary>
/// Unlike Token, a span carries no character offset, only its start and end line and column.
/// </summary>
public readonly record struct Range(int StartLine, int StartCol, int EndLine, int EndCol);
