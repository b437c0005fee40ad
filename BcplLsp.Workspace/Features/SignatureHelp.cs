using System;
using System.Collections.Generic;
using BcplLsp.Parser;
using BcplLsp.Workspace;

namespace BcplLsp.Workspace.Features;

/// <summary>Result of a successful signature help request.</summary>
public sealed record SignatureHelpResult
{
    /// <summary>Name of the function being called.</summary>
    public required string Name { get; init; }

    /// <summary>Ordered list of parameter names.</summary>
    public required IReadOnlyList<string> Params { get; init; }

    /// <summary>Zero-based index of the parameter being typed (clamped to the last param).</summary>
    public required int ActiveParameter { get; init; }
}

/// <summary>Computes signature help for a BCPL call expression at a given cursor position.</summary>
public static class SignatureHelp
{
    /// <summary>
    /// Returns signature information for the function whose argument list contains
    /// <c>(<paramref name="line"/>, <paramref name="col"/>)</c>, or <c>null</c> if
    /// the cursor is not inside a call expression or the callee cannot be resolved.
    /// </summary>
    public static SignatureHelpResult? GetSignatureHelp(
        DocumentState state, ScopeResolver scope, string path, int line, int col)
    {
        // Without a syntax tree there is no call to locate, so no help is shown.
        if (state.Ast is null) return null;

        CallExpr? call = FindEnclosingCall(state.Ast, line, col);
        if (call?.Func is null) return null;

        // Only handle direct identifier callees (not indirect calls like f$selector)
        if (call.Func is not IdentExpr) return null;

        // Resolve the callee to its symbol definition
        var callFunc = call.Func;
        var res = scope.ResolveAt(path, callFunc.Range.StartLine, callFunc.Range.StartCol);
        var sym = res?.Symbol;
        // A callee with no parameters yields null rather than an empty signature, which also keeps
        // the clamp below from going to minus one.
        if (sym is null || sym.Params.Count == 0) return null;

        // The count can exceed the parameter list, for example three commas against two parameters
        // gives 3, clamped to 1 below.
        int activeParam = ComputeActiveParameter(state.Tokens, call, line, col);
        return new SignatureHelpResult
        {
            Name            = sym.Name,
            Params          = sym.Params,
            ActiveParameter = Math.Min(activeParam, sym.Params.Count - 1),
        };
    }

    // ── AST search ────────────────────────────────────────────────────────────

    private static CallExpr? FindEnclosingCall(AstNode node, int line, int col)
    {
        // Depth-first: check children first to find the innermost enclosing call.
        CallExpr? fromChildren = null;
        // Every child is searched and the last match wins, so when two sibling subtrees both
        // contain the cursor, the later one is chosen.
        foreach (var child in Children(node))
        {
            var found = FindEnclosingCall(child, line, col);
            if (found is not null)
                fromChildren = found;
        }
        // A nested call that contains the cursor takes precedence over its enclosing call.
        if (fromChildren is not null) return fromChildren;

        // Check if this node itself is a call with the cursor inside its argument list.
        if (node is CallExpr call && call.Args.Count > 0
            && RangeContains(call.Range, line, col)
            && call.Func is not null)
        {
            var fr = call.Func.Range;
            // The cursor must lie after the callee's end, so a cursor on the function name itself
            // does not trigger help for that call.
            if (line > fr.EndLine || (line == fr.EndLine && col > fr.EndCol))
                return call;
        }
        return null;
    }

    /// <summary>
    /// Counts commas at nesting depth 1 (inside the call parens, ignoring nested
    /// calls' commas) that appear between the function name and the cursor.
    /// </summary>
    private static int ComputeActiveParameter(
        IReadOnlyList<Token> tokens, CallExpr call, int line, int col)
    {
        int depth = 0;
        int commaCount = 0;
        bool seenOpenParen = false;

        if (call.Func is null) return 0;
        var fr = call.Func.Range;

        foreach (var token in tokens)
        {
            // Skip tokens before the end of the function name.
            if (token.Line < fr.EndLine || (token.Line == fr.EndLine && token.Column < fr.EndCol))
                continue;

            // Stop at or after cursor position.
            if (token.Line > line || (token.Line == line && token.Column >= col))
                break;

            if (token.Type == TokenType.LParen)
            {
                // The first parenthesis after the callee opens the argument list at depth 1; any
                // later one is a nested group whose commas are ignored.
                if (!seenOpenParen) { seenOpenParen = true; depth = 1; }
                else depth++;
                continue;
            }

            if (token.Type == TokenType.RParen)
            {
                depth--;
                // Reaching or passing depth 0 means the argument list closed before the cursor, so
                // counting stops with the commas seen so far.
                if (depth <= 0) break;
                continue;
            }

            // Commas before the opening parenthesis are not counted, nor are those inside nested
            // parentheses.
            if (token.Type == TokenType.Comma && seenOpenParen && depth == 1)
                commaCount++;
        }

        return commaCount;
    }

    // ── AST traversal ─────────────────────────────────────────────────────────

    private static IEnumerable<AstNode> Children(AstNode node)
    {
        // Only these node kinds are descended into; a call inside any other node is never found.
        switch (node)
        {
            case Program p:
                foreach (var d in p.Declarations) yield return d;
                break;
            case Section s:
                foreach (var d in s.Declarations) yield return d;
                break;
            case LetDecl l:
                if (l.Body is not null) yield return l.Body;
                break;
            case AndDecl a:
                if (a.Body is not null) yield return a.Body;
                break;
            case Block b:
                foreach (var st in b.Statements) yield return st;
                break;
            case IfStmt i:
                if (i.Condition is not null) yield return i.Condition;
                if (i.ThenBody   is not null) yield return i.ThenBody;
                if (i.ElseBody   is not null) yield return i.ElseBody;
                break;
            case TestStmt t:
                if (t.Condition is not null) yield return t.Condition;
                if (t.ThenBody  is not null) yield return t.ThenBody;
                if (t.ElseBody  is not null) yield return t.ElseBody;
                break;
            case WhileStmt w:
                if (w.Condition is not null) yield return w.Condition;
                if (w.Body      is not null) yield return w.Body;
                break;
            case UntilStmt u:
                if (u.Condition is not null) yield return u.Condition;
                if (u.Body      is not null) yield return u.Body;
                break;
            case RepeatStmt rep:
                if (rep.Body is not null) yield return rep.Body;
                break;
            case RepeatWhileStmt rw:
                if (rw.Body      is not null) yield return rw.Body;
                if (rw.Condition is not null) yield return rw.Condition;
                break;
            case RepeatUntilStmt ru:
                if (ru.Body      is not null) yield return ru.Body;
                if (ru.Condition is not null) yield return ru.Condition;
                break;
            case ForStmt f:
                if (f.Start is not null) yield return f.Start;
                if (f.End   is not null) yield return f.End;
                if (f.Step  is not null) yield return f.Step;
                if (f.Body is not null) yield return f.Body;
                break;
            case SwitchStmt sw:
                if (sw.Body is not null) yield return sw.Body;
                break;
            case Assignment asg:
                if (asg.Value is not null) yield return asg.Value;
                break;
            case ResultIsStmt res:
                if (res.Value is not null) yield return res.Value;
                break;
            case ValofExpr vl:
                if (vl.Body is not null) yield return vl.Body;
                break;
            case CallExpr c:
                if (c.Func is not null) yield return c.Func;
                foreach (var arg in c.Args) yield return arg;
                break;
            case BinaryExpr b:
                if (b.Left  is not null) yield return b.Left;
                if (b.Right is not null) yield return b.Right;
                break;
            case UnaryExpr u:
                if (u.Operand is not null) yield return u.Operand;
                break;
            case IndexExpr idx:
                if (idx.Base  is not null) yield return idx.Base;
                if (idx.Index is not null) yield return idx.Index;
                break;
            case CondExpr ce:
                if (ce.Condition is not null) yield return ce.Condition;
                if (ce.ThenExpr  is not null) yield return ce.ThenExpr;
                if (ce.ElseExpr  is not null) yield return ce.ElseExpr;
                break;
            case LabelStmt ls:
                if (ls.Body is not null) yield return ls.Body;
                break;
        }
    }

    private static bool RangeContains(BcplLsp.Parser.Range r, int line, int col)
    {
        if (line < r.StartLine || line > r.EndLine) return false;
        if (line == r.StartLine && col < r.StartCol) return false;
        // Both ends are inclusive, so a cursor just past the closing parenthesis on the end column
        // still counts as inside.
        if (line == r.EndLine   && col > r.EndCol)   return false;
        return true;
    }
}
