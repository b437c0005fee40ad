namespace BcplLsp.Parser;

/// <summary>Simple assignment: target := value. Assignments are statements, not expressions.</summary>
public sealed record Assignment : AstNode
{
    /// <summary>
    /// Target is typed as any node, so a node kind used here is not limited to names.
    /// </summary>
    public AstNode Target { get; init; }
    public AstNode Value { get; init; }
}

/// <summary>Binary expression. Op is one of: + - * / REM = ~= < <= > >= &amp; |</summary>
public sealed record BinaryExpr : AstNode
{
    /// <summary>
    /// Op keeps the source spelling, so REM is a word and not-equal is written ~=.
    /// </summary>
    public string Op { get; init; } = "";
    public AstNode Left { get; init; }
    public AstNode Right { get; init; }
}

/// <summary>Unary expression. Op is one of: - ~</summary>
public sealed record UnaryExpr : AstNode
{
    /// <summary>
    /// A "-" here is negation, which is told apart from the binary minus only by this node type.
    /// </summary>
    public string Op { get; init; } = "";
    public AstNode Operand { get; init; }
}
