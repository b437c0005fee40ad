namespace BcplLsp.Parser;

/// <summary>REPEAT <body> with no condition (infinite loop).</summary>
public sealed record RepeatStmt : AstNode
{
    public AstNode Body { get; init; }
}

/// <summary>REPEAT <body> REPEATWHILE <cond> (condition after body).</summary>
public sealed record RepeatWhileStmt : AstNode
{
    /// <summary>
    /// Body is evaluated before Condition, so the body always runs at least once even when the
    /// condition is false at entry.
    /// </summary>
    public AstNode Body { get; init; }
    public AstNode Condition { get; init; }
}

/// <summary>REPEAT <body> REPEATUNTIL <cond>.</summary>
public sealed record RepeatUntilStmt : AstNode
{
    public AstNode Body { get; init; }
    /// <summary>
    /// The loop exits once this condition becomes true, the reverse of REPEATWHILE.
    /// </summary>
    public AstNode Condition { get; init; }
}

/// <summary>SWITCHON expr INTO block. The body is a block containing case/default labels.</summary>
public sealed record SwitchStmt : AstNode
{
    public AstNode Expr { get; init; }
    /// <summary>
    /// Case and default labels sit inside Body as nodes of their own rather than in a list here.
    /// </summary>
    public AstNode Body { get; init; }
}

/// <summary>Case label within a switch: CASE constant-expr: statement.</summary>
public sealed record CaseLabel : AstNode
{
    /// <summary>
    /// Value is a constant expression and holds no statement; the labelled statement follows the
    /// label in the switch body.
    /// </summary>
    public AstNode Value { get; init; }
}

/// <summary>DEFAULT: marker within a switch body.</summary>
public sealed record DefaultLabel : AstNode;

/// <summary>RETURN ';' — procedure return with no value.</summary>
public sealed record ReturnStmt : AstNode;

/// <summary>RESULTIS expr ';' — function return.</summary>
public sealed record ResultIsStmt : AstNode
{
    public AstNode Value { get; init; }
}

/// <summary>BREAK ';' — exits enclosing loop or switch.</summary>
public sealed record BreakStmt : AstNode;

/// <summary>LOOP ';' — continue to next iteration of enclosing loop.</summary>
public sealed record LoopStmt : AstNode;

/// <summary>ENDCASE ';' — exits switch without falling through.</summary>
public sealed record EndcaseStmt : AstNode;
