/*
 * Immutable syntax-tree records for compound expressions. Each holds its operands as child AstNode
 * subtrees, and the list-valued children default to an empty array, so consumers can iterate them
 * without null checks.
 */
using System;
using System.Collections.Generic;

namespace BcplLsp.Parser;

public sealed record CallExpr : AstNode
{
    public AstNode Func { get; init; }
    public IReadOnlyList<AstNode> Args { get; init; } = Array.Empty<AstNode>();
}

public sealed record IndexExpr : AstNode
{
    public AstNode Base { get; init; }
    public AstNode Index { get; init; }
}

public sealed record FieldExpr : AstNode
{
    public AstNode Base { get; init; }
    public AstNode Offset { get; init; }
}

public sealed record ValofExpr : AstNode
{
    public AstNode Body { get; init; }
}

public sealed record VecExpr : AstNode
{
    /// <summary>
    /// Size is a subtree rather than a number, so a vector's size can be any expression.
    /// </summary>
    public AstNode Size { get; init; }
}

public sealed record TableExpr : AstNode
{
    public IReadOnlyList<AstNode> Values { get; init; } = Array.Empty<AstNode>();
}
