/*
 * Produces parameter-name labels placed at the start of each argument in function calls. Compute
 * makes sure the file has a syntax tree, runs scope resolution for it, then walks the tree
 * depth-first through Visit and Children. Each CallExpr reached goes to EmitForCall, which filters
 * by argument count, callee shape and requested range. It then looks up the callee symbol at the
 * identifier's position and pairs arguments with parameter names by position. One hint list is
 * shared through the whole recursion and fills in tree order, and cancellation is checked at every
 * visited node.
 */
using BcplLsp.Analysis;
using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Workspace.Features;

/// <summary>Parameter-name inlay hints at call sites.</summary>
public sealed record BcplInlayHint
{
    /// <summary>
    /// The hint position is the start line and column of the argument expression, copied from its
    /// Range.
    /// </summary>
    public required int Line { get; init; }
    public required int Col { get; init; }
    /// <summary>
    /// The parameter name followed by a colon, e.g. "count:".
    /// </summary>
    public required string Label { get; init; }
}

/// <summary>Computes inlay hints for call argument labels.</summary>
public static class InlayHints
{
    /// <summary>
    /// Calls with fewer arguments get no hints at all, so f(a) gets none while f(a, b) gets two.
    /// </summary>
    private const int MinArgsForHints = 2;

    /// <summary>Compute parameter-name hints for calls intersecting an optional range.</summary>
    public static List<BcplInlayHint> Compute(
        ScopeResolver scope,
        WorkspaceIndex index,
        string path,
        Range? range,
        CancellationToken cancellationToken = default)
    {
        var hints = new List<BcplInlayHint>();
        var doc = index.EnsureParsed(path);
        // Without a syntax tree there is nothing to walk, so an empty list is returned rather than
        // null.
        if (doc.Ast is null) return hints;

        // The return value is discarded here; resolution data is read later only through the
        // ResolveAt lookups in EmitForCall.
        scope.Resolve(path);
        Visit(doc.Ast, scope, path, range, hints, cancellationToken);
        return hints;
    }

    private static void Visit(
        AstNode node,
        ScopeResolver scope,
        string path,
        Range? range,
        List<BcplInlayHint> hints,
        CancellationToken cancellationToken)
    {
        // Checked once per node, so a cancelled request throws OperationCanceledException partway
        // through the walk instead of returning partial hints.
        cancellationToken.ThrowIfCancellationRequested();
        // A call is handled before its children are visited, so for f(g(a, b), c) with f declared
        // as (p, q), f's hints "p:" at g and "q:" at c come before g's own hints.
        if (node is CallExpr call)
        {
            EmitForCall(call, scope, path, range, hints);
        }

        foreach (var child in Children(node))
        {
            Visit(child, scope, path, range, hints, cancellationToken);
        }
    }

    private static void EmitForCall(
        CallExpr call,
        ScopeResolver scope,
        string path,
        Range? range,
        List<BcplInlayHint> hints)
    {
        // The cheapest checks run first, so scope lookup happens only for calls that could produce
        // hints.
        if (call.Args.Count < MinArgsForHints) return;
        // Only calls whose callee is a plain identifier qualify; a call through any other
        // expression is skipped, though its arguments are still visited by Visit.
        if (call.Func is not IdentExpr ident) return;
        // A null range means the whole file. The test uses the whole call's range, so a call that
        // only partly overlaps still gets hints for all its paired arguments, even those outside
        // the range.
        if (range is not null && !IntersectsRange(call.Range, range.Value)) return;

        // The callee is resolved at the identifier's start position, so the lookup sees the
        // binding in scope at the call site.
        var resolved = scope.ResolveAt(path, ident.Range.StartLine, ident.Range.StartCol);
        var callee = resolved?.Symbol;
        // Unresolved names and symbols declared without parameters produce no hints.
        if (callee is null || callee.Params.Count == 0) return;

        // Pairs by position up to the shorter list: three arguments against two parameters give
        // two hints, and the third argument stays unlabeled.
        var count = Math.Min(call.Args.Count, callee.Params.Count);
        for (var i = 0; i < count; i++)
        {
            var arg = call.Args[i];
            hints.Add(new BcplInlayHint
            {
                Line = arg.Range.StartLine,
                Col = arg.Range.StartCol,
                Label = callee.Params[i] + ":",
            });
        }
    }

    private static bool IntersectsRange(Range a, Range b)
    {
        if (a.EndLine < b.StartLine) return false;
        if (a.StartLine > b.EndLine) return false;
        if (a.EndLine == b.StartLine && a.EndCol < b.StartCol) return false;
        if (a.StartLine == b.EndLine && a.StartCol > b.EndCol) return false;
        return true;
    }

    /// <summary>
    /// Yields the direct children of each node kind and skips null parts. Node kinds without a case
    /// yield nothing, so calls nested under them are never reached by Visit.
    /// </summary>
    private static IEnumerable<AstNode> Children(AstNode node)
    {
        switch (node)
        {
            case Program p:
                foreach (var decl in p.Declarations) yield return decl;
                break;
            case Section s:
                foreach (var decl in s.Declarations) yield return decl;
                break;
            case LetDecl letDecl:
                if (letDecl.Body is not null) yield return letDecl.Body;
                break;
            case AndDecl andDecl:
                if (andDecl.Body is not null) yield return andDecl.Body;
                break;
            case GlobalBlock gb:
                foreach (var entry in gb.Entries) yield return entry;
                break;
            case ManifestBlock mb:
                foreach (var entry in mb.Entries) yield return entry;
                break;
            case ManifestEntry me:
                if (me.Value is not null) yield return me.Value;
                break;
            case StaticBlock sb:
                foreach (var entry in sb.Entries) yield return entry;
                break;
            case StaticEntry se:
                if (se.Value is not null) yield return se.Value;
                break;
            case Block block:
                foreach (var s in block.Statements) yield return s;
                break;
            case IfStmt ifStmt:
                if (ifStmt.Condition is not null) yield return ifStmt.Condition;
                if (ifStmt.ThenBody is not null) yield return ifStmt.ThenBody;
                if (ifStmt.ElseBody is not null) yield return ifStmt.ElseBody;
                break;
            case TestStmt testStmt:
                if (testStmt.Condition is not null) yield return testStmt.Condition;
                if (testStmt.ThenBody is not null) yield return testStmt.ThenBody;
                if (testStmt.ElseBody is not null) yield return testStmt.ElseBody;
                break;
            case WhileStmt whileStmt:
                if (whileStmt.Condition is not null) yield return whileStmt.Condition;
                if (whileStmt.Body is not null) yield return whileStmt.Body;
                break;
            case UntilStmt untilStmt:
                if (untilStmt.Condition is not null) yield return untilStmt.Condition;
                if (untilStmt.Body is not null) yield return untilStmt.Body;
                break;
            case ForStmt forStmt:
                if (forStmt.Start is not null) yield return forStmt.Start;
                if (forStmt.End is not null) yield return forStmt.End;
                if (forStmt.Step is not null) yield return forStmt.Step;
                if (forStmt.Body is not null) yield return forStmt.Body;
                break;
            case RepeatStmt repStmt:
                if (repStmt.Body is not null) yield return repStmt.Body;
                break;
            // The body is yielded before the condition, and that order decides the order of hints
            // from calls in the two parts.
            case RepeatWhileStmt repWhileStmt:
                if (repWhileStmt.Body is not null) yield return repWhileStmt.Body;
                if (repWhileStmt.Condition is not null) yield return repWhileStmt.Condition;
                break;
            case RepeatUntilStmt repUntilStmt:
                if (repUntilStmt.Body is not null) yield return repUntilStmt.Body;
                if (repUntilStmt.Condition is not null) yield return repUntilStmt.Condition;
                break;
            case SwitchStmt switchStmt:
                if (switchStmt.Expr is not null) yield return switchStmt.Expr;
                if (switchStmt.Body is not null) yield return switchStmt.Body;
                break;
            case CaseLabel caseLabel:
                if (caseLabel.Value is not null) yield return caseLabel.Value;
                break;
            case ResultIsStmt resultIs:
                if (resultIs.Value is not null) yield return resultIs.Value;
                break;
            case Assignment asg:
                if (asg.Target is not null) yield return asg.Target;
                if (asg.Value is not null) yield return asg.Value;
                break;
            case ValofExpr valofExpr:
                if (valofExpr.Body is not null) yield return valofExpr.Body;
                break;
            // The callee expression and every argument are yielded, so calls nested in arguments
            // are found as well.
            case CallExpr call:
                if (call.Func is not null) yield return call.Func;
                foreach (var arg in call.Args) yield return arg;
                break;
            case BinaryExpr be:
                if (be.Left is not null) yield return be.Left;
                if (be.Right is not null) yield return be.Right;
                break;
            case UnaryExpr ue:
                if (ue.Operand is not null) yield return ue.Operand;
                break;
            case IndexExpr ie:
                if (ie.Base is not null) yield return ie.Base;
                if (ie.Index is not null) yield return ie.Index;
                break;
            case FieldExpr fe:
                if (fe.Base is not null) yield return fe.Base;
                if (fe.Offset is not null) yield return fe.Offset;
                break;
            case CondExpr ce:
                if (ce.Condition is not null) yield return ce.Condition;
                if (ce.ThenExpr is not null) yield return ce.ThenExpr;
                if (ce.ElseExpr is not null) yield return ce.ElseExpr;
                break;
            case VecExpr ve:
                if (ve.Size is not null) yield return ve.Size;
                break;
            case TableExpr te:
                foreach (var v in te.Values) yield return v;
                break;
            case LabelStmt ls:
                if (ls.Body is not null) yield return ls.Body;
                break;
        }
    }
}
