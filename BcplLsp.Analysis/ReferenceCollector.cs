/*
 * Gathers every identifier occurrence in a parsed tree as a Reference, tagged with how its
 * immediate parent uses it. Collect starts a recursive Walk at the root. Walk handles the four
 * node kinds that give their direct children a context, and passes every other node to
 * WalkChildren, which revisits that node's children with context Other. Because a context reaches
 * only one level down, an identifier gets a context other than Other only when it is the direct
 * child of a call, assignment, index or field node. CollectCallTargets reuses Collect and filters
 * its result.
 */
using BcplLsp.Parser;

namespace BcplLsp.Analysis;

public sealed class ReferenceCollector
{
    /// <summary>
    /// Copied into the Uri of each Reference produced; it is empty when no document is given.
    /// </summary>
    private readonly string _uri;

    public ReferenceCollector(string uri = "")
    {
        _uri = uri;
    }

    /// <summary>
    /// Builds a fresh list on each call and fills it depth first, visiting children in the order
    /// each case below lists them.
    /// </summary>
    public List<Reference> Collect(AstNode ast)
    {
        var refs = new List<Reference>();
        Walk(ast, ReferenceContext.Other, refs);
        return refs;
    }

    /// <summary>
    /// Only an identifier that is itself the callee counts. For f(x) this yields f. A callee that
    /// is an IndexExpr yields no Call entry, because its base is tagged IndexBase instead.
    /// </summary>
    public List<Reference> CollectCallTargets(AstNode ast)
    {
        var all = Collect(ast);
        var calls = new List<Reference>();
        foreach (var r in all)
        {
            if (r.Context == ReferenceContext.Call)
                calls.Add(r);
        }
        return calls;
    }

    private void Walk(AstNode node, ReferenceContext context, List<Reference> refs)
    {
        // Optional children, such as a missing ElseBody or Step, arrive here as null and are
        // skipped, so the cases need no checks of their own.
        if (node is null) return;

        switch (node)
        {
            // This is the only case that records anything; its context is whatever the caller
            // passed, which is Other unless the parent was one of the cases below.
            case IdentExpr id:
                refs.Add(new Reference
                {
                    Name = id.Name,
                    Range = id.Range,
                    Uri = _uri,
                    Context = context,
                });
                break;

            case CallExpr call:
                // For f(a, b+c), f is tagged Call and a is tagged Argument, but b and c are tagged
                // Other, because the BinaryExpr goes through WalkChildren, which drops the
                // incoming context.
                Walk(call.Func, ReferenceContext.Call, refs);
                foreach (var arg in call.Args)
                {
                    Walk(arg, ReferenceContext.Argument, refs);
                }
                break;

            case Assignment asg:
                // The target is walked before the value, so the target's references come before
                // those of the right-hand side in the list.
                Walk(asg.Target, ReferenceContext.AssignmentTarget, refs);
                Walk(asg.Value, ReferenceContext.AssignmentSource, refs);
                break;

            case IndexExpr idx:
                Walk(idx.Base, ReferenceContext.IndexBase, refs);
                Walk(idx.Index, ReferenceContext.IndexOffset, refs);
                break;

            case FieldExpr field:
                Walk(field.Base, ReferenceContext.FieldAccess, refs);
                // Base and Offset share one context, so the results cannot tell the two sides of a
                // field access apart.
                Walk(field.Offset, ReferenceContext.FieldAccess, refs);
                break;

            default:
                // The incoming context is not forwarded, so everything below this node starts
                // again from Other.
                WalkChildren(node, refs);
                break;
        }
    }

    /// <summary>
    /// A node matching no case adds nothing, and its children are never visited.
    /// </summary>
    private void WalkChildren(AstNode node, List<Reference> refs)
    {
        switch (node)
        {
            case Program p:
                foreach (var d in p.Declarations)
                    Walk(d, ReferenceContext.Other, refs);
                break;

            case Section s:
                foreach (var d in s.Declarations)
                    Walk(d, ReferenceContext.Other, refs);
                break;

            case LetDecl ld:
                Walk(ld.Body, ReferenceContext.Other, refs);
                break;

            case AndDecl ad:
                Walk(ad.Body, ReferenceContext.Other, refs);
                break;

            case ManifestBlock mb:
                foreach (var e in mb.Entries)
                    Walk(e, ReferenceContext.Other, refs);
                break;

            case ManifestEntry me:
                Walk(me.Value, ReferenceContext.Other, refs);
                break;

            case StaticBlock sb:
                foreach (var e in sb.Entries)
                    Walk(e, ReferenceContext.Other, refs);
                break;

            case StaticEntry se:
                Walk(se.Value, ReferenceContext.Other, refs);
                break;

            case LabelStmt label:
                Walk(label.Body, ReferenceContext.Other, refs);
                break;

            case Block blk:
                foreach (var s in blk.Statements)
                    Walk(s, ReferenceContext.Other, refs);
                break;

            case IfStmt ifStmt:
                Walk(ifStmt.Condition, ReferenceContext.Other, refs);
                Walk(ifStmt.ThenBody, ReferenceContext.Other, refs);
                Walk(ifStmt.ElseBody, ReferenceContext.Other, refs);
                break;

            case TestStmt testStmt:
                Walk(testStmt.Condition, ReferenceContext.Other, refs);
                Walk(testStmt.ThenBody, ReferenceContext.Other, refs);
                Walk(testStmt.ElseBody, ReferenceContext.Other, refs);
                break;

            case WhileStmt whileStmt:
                Walk(whileStmt.Condition, ReferenceContext.Other, refs);
                Walk(whileStmt.Body, ReferenceContext.Other, refs);
                break;

            case UntilStmt untilStmt:
                Walk(untilStmt.Condition, ReferenceContext.Other, refs);
                Walk(untilStmt.Body, ReferenceContext.Other, refs);
                break;

            case ForStmt forStmt:
                Walk(forStmt.Start, ReferenceContext.Other, refs);
                Walk(forStmt.End, ReferenceContext.Other, refs);
                Walk(forStmt.Step, ReferenceContext.Other, refs);
                Walk(forStmt.Body, ReferenceContext.Other, refs);
                break;

            case RepeatStmt repeatStmt:
                Walk(repeatStmt.Body, ReferenceContext.Other, refs);
                break;

            case RepeatWhileStmt repeatWhile:
                // Body is walked before Condition, so the body's references come first in the
                // list.
                Walk(repeatWhile.Body, ReferenceContext.Other, refs);
                Walk(repeatWhile.Condition, ReferenceContext.Other, refs);
                break;

            case RepeatUntilStmt repeatUntil:
                Walk(repeatUntil.Body, ReferenceContext.Other, refs);
                Walk(repeatUntil.Condition, ReferenceContext.Other, refs);
                break;

            case SwitchStmt switchStmt:
                Walk(switchStmt.Expr, ReferenceContext.Other, refs);
                Walk(switchStmt.Body, ReferenceContext.Other, refs);
                break;

            case CaseLabel caseLabel:
                Walk(caseLabel.Value, ReferenceContext.Other, refs);
                break;

            case ResultIsStmt resultIs:
                Walk(resultIs.Value, ReferenceContext.Other, refs);
                break;

            case BinaryExpr bin:
                Walk(bin.Left, ReferenceContext.Other, refs);
                Walk(bin.Right, ReferenceContext.Other, refs);
                break;

            case UnaryExpr un:
                Walk(un.Operand, ReferenceContext.Other, refs);
                break;

            case CondExpr cond:
                Walk(cond.Condition, ReferenceContext.Other, refs);
                Walk(cond.ThenExpr, ReferenceContext.Other, refs);
                Walk(cond.ElseExpr, ReferenceContext.Other, refs);
                break;

            case ValofExpr valofExpr:
                Walk(valofExpr.Body, ReferenceContext.Other, refs);
                break;

            case VecExpr vec:
                Walk(vec.Size, ReferenceContext.Other, refs);
                break;

            case TableExpr table:
                foreach (var v in table.Values)
                    Walk(v, ReferenceContext.Other, refs);
                break;
        }
    }
}
