/*
 * Syntax-tree record for a conditional expression: one condition subtree and two branch subtrees.
 */
namespace BcplLsp.Parser;

public sealed record CondExpr : AstNode
{
    public AstNode Condition { get; init; }
    public AstNode ThenExpr { get; init; }
    public AstNode ElseExpr { get; init; }
}
