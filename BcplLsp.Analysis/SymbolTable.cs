/*
 * Walks a parsed Program once and turns each declaration into a Symbol, for sections, let/and
 * names, parameters, globals, manifests, statics, labels and for-loop variables. Most symbols are
 * recorded in three places: the chained Scope objects reached through CurrentScope, the flat
 * AllSymbols list, and the name map of the LocalScope whose index is on top of _scopeStack.
 * LocalScopes is a flat list of ranges linked by parent index, with entry 0 covering the whole
 * document. Blocks, for loops, valof expressions and declarations with parameters open child
 * scopes. Global, manifest and static entries are written to the document scope wherever they
 * appear.
 */
using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Analysis;

/// <summary>
/// The builder below assigns each of these eight kinds somewhere in its visit methods.
/// </summary>
public enum SymbolKind
{
    Function,
    Variable,
    Constant,
    Global,
    Static,
    Parameter,
    Section,
    Label,
}

public sealed class SymbolTableBuilder
{
    public string Uri { get; }
    /// <summary>
    /// Root of the Scope chain, with no parent; PopScope never moves CurrentScope above it.
    /// </summary>
    public Scope GlobalScope { get; } = new(null);
    public List<Symbol> AllSymbols { get; } = [];
    /// <summary>
    /// Entries are appended in visit order, so a parent entry always has a lower index than its
    /// children; index 0 exists only once Build has run.
    /// </summary>
    public List<LocalScope> LocalScopes { get; } = [];
    public Scope CurrentScope { get; private set; }
    /// <summary>
    /// Indices into LocalScopes for the scopes currently open; the top index is the scope that
    /// Define records new symbols into.
    /// </summary>
    private readonly List<int> _scopeStack = [];

    public SymbolTableBuilder(string uri = "")
    {
        Uri = uri;
        CurrentScope = GlobalScope;
    }

    public void Build(Program program)
    {
        // Global scope covers the whole document
        LocalScopes.Add(new LocalScope
        {
            Range = program.Range,
            ParentIdx = null,
        });
        // Pushing index 0 makes top-level Define calls record into the document scope.
        _scopeStack.Add(0);

        foreach (var decl in program.Declarations)
            Visit(decl);

        // This removes the root entry, which PopScope deliberately leaves in place.
        _scopeStack.RemoveAt(_scopeStack.Count - 1);
    }

    private void Define(Symbol symbol)
    {
        CurrentScope.Define(symbol);
        AllSymbols.Add(symbol);
        // Without an open scope, the symbol goes only to the Scope chain and AllSymbols; a
        // repeated name in one local scope replaces the map entry, while AllSymbols keeps both.
        if (_scopeStack.Count > 0)
            LocalScopes[_scopeStack[^1]].Symbols[symbol.Name] = symbol;
    }

    private void Visit(AstNode node)
    {
        switch (node)
        {
            // A section opens no scope: its declarations land in whatever scope is current, and
            // its own symbol is not added to LocalScopes[0], unlike global entries.
            case Section s:
                // Declare the section globally and visit its declarations.
                var secSym = new Symbol { Name = s.Name, Kind = SymbolKind.Section, Range = s.Range, Uri = Uri! };
                GlobalScope.Define(secSym);
                AllSymbols.Add(secSym);
                foreach (var sub in s.Declarations) Visit(sub);
                break;

            case LetDecl d:
                VisitLetOrAnd(d.Name, d.Names, d.NameRanges, d.Params, d.IsFunction, d.Body, d.Range);
                break;

            case AndDecl a:
                VisitLetOrAnd(a.Name, a.Names, a.NameRanges, a.Params, a.IsFunction, a.Body, a.Range);
                break;

            case GlobalBlock gb:
                foreach (var entry in gb.Entries)
                    VisitGlobalEntry(entry);
                break;

            case ManifestBlock mb:
                foreach (var entry in mb.Entries)
                    VisitManifestEntry(entry);
                break;

            case StaticBlock sb:
                foreach (var entry in sb.Entries)
                    VisitStaticEntry(entry);
                break;

            case LabelStmt ls:
                var sym = new Symbol
                {
                    Name = ls.Name,
                    Kind = SymbolKind.Label,
                    Range = ls.Range,
                    DefinitionRange = ls.NameRange,
                    Uri = Uri,
                };
                // The label is defined before its body is visited, so the body is walked with the
                // label already in the table.
                Define(sym);
                if (ls.Body != null) Visit(ls.Body);
                break;

            case Block b:
                PushScope(b.Range);
                foreach (var stmt in b.Statements)
                    Visit(stmt);
                PopScope();
                break;

            case ForStmt fs:
                // The scope is pushed before the loop variable is defined, so the variable belongs
                // to the loop's range and not to the enclosing scope; it gets no DefinitionRange.
                PushScope(fs.Range);
                if (!string.IsNullOrEmpty(fs.Var))
                {
                    var forSym = new Symbol
                    {
                        Name = fs.Var,
                        Kind = SymbolKind.Variable,
                        Range = fs.Range,
                        Uri = Uri,
                    };
                    Define(forSym);
                }
                if (fs.Body != null) Visit(fs.Body);
                PopScope();
                break;

            case ValofExpr ve:
                PushScope(ve.Range);
                if (ve.Body != null) Visit(ve.Body);
                PopScope();
                break;

            default:
                // Only the node types listed in VisitChildren are descended into; any other node
                // is skipped along with its children.
                VisitChildren(node);
                break;
        }
    }

    private void VisitLetOrAnd(string name, IReadOnlyList<string> names, IReadOnlyList<BcplLsp.Parser.Range> nameRanges,
                               IReadOnlyList<string> parameters, bool isFunction, AstNode? body, Range range)
    {
        var kind = isFunction ? SymbolKind.Function : SymbolKind.Variable;
        // Each name in a multi-name declaration gets its own symbol sharing the same kind, range
        // and parameter list; an empty names list falls back to the single name.
        var nameList = names.Count > 0 ? names : [name];
        for (int k = 0; k < nameList.Count; k++)
        {
            var n = nameList[k];
            // A missing name range yields a null DefinitionRange, e.g. names ["a","b"] with one
            // range leaves b's DefinitionRange null.
            Range? defRange = k < nameRanges.Count ? nameRanges[k] : null;
            var sym = new Symbol
            {
                Name = n,
                Kind = kind,
                Range = range,
                DefinitionRange = defRange,
                Params = parameters,
                Uri = Uri,
            };
            Define(sym);
        }

        // The function names were already defined in the outer scope, so only the parameters and
        // the body go into the new scope; with no parameters the body is visited in the enclosing
        // scope.
        if (parameters.Count > 0)
        {
            PushScope(range);
            foreach (var param in parameters)
            {
                var paramSym = new Symbol
                {
                    Name = param,
                    Kind = SymbolKind.Parameter,
                    Range = range,
                    Uri = Uri,
                };
                Define(paramSym);
            }
        }

        if (body != null)
            Visit(body);

        // This matches the earlier push exactly, keeping the Scope chain and _scopeStack balanced.
        if (parameters.Count > 0)
            PopScope();
    }

    /// <summary>
    /// Visits children in source order for the listed statement and expression types.
    /// </summary>
    private void VisitChildren(AstNode node)
    {
        switch (node)
        {
            case IfStmt ifs:
                if (ifs.Condition != null) Visit(ifs.Condition);
                if (ifs.ThenBody != null) Visit(ifs.ThenBody);
                if (ifs.ElseBody != null) Visit(ifs.ElseBody);
                break;
            case TestStmt ts:
                if (ts.Condition != null) Visit(ts.Condition);
                if (ts.ThenBody != null) Visit(ts.ThenBody);
                if (ts.ElseBody != null) Visit(ts.ElseBody);
                break;
            case WhileStmt ws:
                if (ws.Condition != null) Visit(ws.Condition);
                if (ws.Body != null) Visit(ws.Body);
                break;
            case UntilStmt us:
                if (us.Condition != null) Visit(us.Condition);
                if (us.Body != null) Visit(us.Body);
                break;
            case RepeatStmt rs:
                if (rs.Body != null) Visit(rs.Body);
                break;
            // Body comes before condition here, following the order in which they appear.
            case RepeatWhileStmt rws:
                if (rws.Body != null) Visit(rws.Body);
                if (rws.Condition != null) Visit(rws.Condition);
                break;
            case RepeatUntilStmt rus:
                if (rus.Body != null) Visit(rus.Body);
                if (rus.Condition != null) Visit(rus.Condition);
                break;
            // Only the body is visited; the switch's other parts are not walked.
            case SwitchStmt ss:
                if (ss.Body != null) Visit(ss.Body);
                break;
            // Only the arguments are walked, not the expression being called.
            case CallExpr call:
                foreach (var arg in call.Args)
                    Visit(arg);
                break;
            case TableExpr tbl:
                foreach (var v in tbl.Values)
                    Visit(v);
                break;
        }
    }

    private void VisitGlobalEntry(GlobalEntry entry)
    {
        var sym = new Symbol
        {
            Name = entry.Name,
            Kind = SymbolKind.Global,
            Range = entry.Range,
            DefinitionRange = entry.NameRange,
            GlobalNumber = entry.Number,
            Uri = Uri,
        };
        // Global declarations are document-global
        GlobalScope.Define(sym);
        AllSymbols.Add(sym);
        // Guards against calls before Build has created the document scope at index 0.
        if (LocalScopes.Count > 0)
            LocalScopes[0].Symbols[sym.Name] = sym;
    }

    private void VisitManifestEntry(ManifestEntry entry)
    {
        var sym = new Symbol
        {
            Name = entry.Name,
            Kind = SymbolKind.Constant,
            Range = entry.Range,
            DefinitionRange = entry.NameRange,
            ValueText = ExprText(entry.Value),
            Uri = Uri,
        };
        GlobalScope.Define(sym);
        AllSymbols.Add(sym);
        if (LocalScopes.Count > 0)
            LocalScopes[0].Symbols[sym.Name] = sym;
    }

    private void VisitStaticEntry(StaticEntry entry)
    {
        var sym = new Symbol
        {
            Name = entry.Name,
            Kind = SymbolKind.Static,
            Range = entry.Range,
            DefinitionRange = entry.NameRange,
            Uri = Uri,
        };
        GlobalScope.Define(sym);
        AllSymbols.Add(sym);
        if (LocalScopes.Count > 0)
            LocalScopes[0].Symbols[sym.Name] = sym;
    }

    /// <summary>
    /// Renders a constant expression back to source-like text (e.g. "10", "a + b").
    /// Unrecognised expressions render as "...". Used to carry a manifest declaration's value.
    /// </summary>
    private static string? ExprText(AstNode? node) => node switch
    {
        null => null,
        NumberLit n => n.Value,
        IdentExpr id => id.Name,
        BinaryExpr b => $"{ExprText(b.Left) ?? "?"} {b.Op} {ExprText(b.Right) ?? "?"}",
        UnaryExpr u => u.Op + (ExprText(u.Operand) ?? "?"),
        _ => "...",
    };

    /// <summary>
    /// Example: Build pushes 0; a block becomes entry 1 with parent 0, a for loop inside it entry 2
    /// with parent 1, and after both pop the next sibling block becomes entry 3 with parent 0.
    /// </summary>
    private void PushScope(Range scopeRange)
    {
        CurrentScope = new Scope(CurrentScope);
        int? parent = _scopeStack.Count > 0 ? _scopeStack[^1] : null;
        LocalScopes.Add(new LocalScope
        {
            Range = scopeRange,
            ParentIdx = parent,
        });
        _scopeStack.Add(LocalScopes.Count - 1);
    }

    private void PopScope()
    {
        // Both guards make an extra PopScope harmless: the Scope chain stops at GlobalScope.
        if (CurrentScope.Parent != null)
            CurrentScope = CurrentScope.Parent;
        // The root index is never removed here; only Build's final RemoveAt takes it off.
        if (_scopeStack.Count > 1)
            _scopeStack.RemoveAt(_scopeStack.Count - 1);
    }
}

/// <summary>
/// As declared, Error has underlying value 0 and Hint has 3.
/// </summary>
public enum DiagnosticSeverity
{
    Error,
    Warning,
    Information,
    Hint,
}
