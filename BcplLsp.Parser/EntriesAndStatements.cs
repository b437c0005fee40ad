using System;
using System.Collections.Generic;

namespace BcplLsp.Parser
{
    public sealed record ManifestEntry : AstNode
    {
        /// <summary>
        /// Because the property is required, every object initializer must set it, so the
        /// empty-string default is never what callers see.
        /// </summary>
        public required string Name { get; init; } = "";
        /// <summary>
        /// Kept apart from the node's own range so editor features can target just the name.
        /// </summary>
        public required Range NameRange { get; init; }
        public required AstNode Value { get; init; }
    }

    /// <summary>STATIC block declaration node.</summary>
    public sealed record StaticBlock : AstNode
    {
        /// <summary>
        /// Record equality compares this list by reference, so two blocks with equal entries in
        /// separate lists are unequal.
        /// </summary>
        public required IReadOnlyList<StaticEntry> Entries { get; init; } = Array.Empty<StaticEntry>();
    }

    /// <summary>Individual entry within a STATIC block.</summary>
    public sealed record StaticEntry : AstNode
    {
        public required string Name { get; init; } = "";
        public required Range NameRange { get; init; }
        public required AstNode Value { get; init; }
    }

    /// <summary>Label statement: NAME: BODY</summary>
    public sealed record LabelStmt : AstNode
    {
        public required string Name { get; init; } = "";
        public required Range NameRange { get; init; }
        public required AstNode Body { get; init; }
    }

    /// <summary>Block statement: $( stmts $)</summary>
    public sealed record Block : AstNode
    {
        /// <summary>
        /// Value equality stops at this list: it is compared by reference, not element by element.
        /// </summary>
        public required IReadOnlyList<AstNode> Statements { get; init; } = Array.Empty<AstNode>();
    }

    /// <summary>Conditional statement: IF expr THEN body ELSE body</summary>
    public sealed record IfStmt : AstNode
    {
        public required AstNode Condition { get; init; }
        public required AstNode ThenBody { get; init; }
        public required AstNode ElseBody { get; init; }
    }

    /// <summary>Test statement: TEST expr THEN body ELSE body</summary>
    public sealed record TestStmt : AstNode
    {
        public required AstNode Condition { get; init; }
        public required AstNode ThenBody { get; init; }
        public required AstNode ElseBody { get; init; }
    }

    /// <summary>While statement: WHILE expr DO body</summary>
    public sealed record WhileStmt : AstNode
    {
        public required AstNode Condition { get; init; }
        public required AstNode Body { get; init; }
    }

    /// <summary>Until statement: UNTIL expr DO body</summary>
    public sealed record UntilStmt : AstNode
    {
        public required AstNode Condition { get; init; }
        public required AstNode Body { get; init; }
    }

    /// <summary>For statement: FOR ident = start TO end [BY step] DO body</summary>
    public sealed record ForStmt : AstNode
    {
        /// <summary>
        /// Unlike the other named nodes, the loop variable carries no separate name range.
        /// </summary>
        public required string Var { get; init; } = "";
        public required AstNode Start { get; init; }
        public required AstNode End { get; init; }
        /// <summary>
        /// Declared required and non-nullable even though BY is optional in the syntax, so a node
        /// must always be supplied here.
        /// </summary>
        public required AstNode Step { get; init; }
        public required AstNode Body { get; init; }
    }
}
