/*
 * Leaf records for identifiers and literals. Number, string and character literals keep their
 * value as raw text rather than a converted value, and every string member defaults to empty
 * rather than null.
 */
namespace BcplLsp.Parser;

public sealed record IdentExpr : AstNode
{
    public string Name { get; init; } = "";
}

public sealed record NumberLit : AstNode
{
    public string Value { get; init; } = "";
}

public sealed record StringLit : AstNode
{
    public string Value { get; init; } = "";
}

public sealed record CharLit : AstNode
{
    public string Value { get; init; } = "";
}

public sealed record BoolLit : AstNode
{
    public bool Value { get; init; }
}

public sealed record ErrorNode : AstNode
{
    public string Message { get; init; } = "";
}
