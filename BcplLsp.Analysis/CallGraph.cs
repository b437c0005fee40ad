/*
 * Builds and caches a caller-to-callee index over every indexed file, built lazily on the first
 * query and rebuilt after Invalidate. Build resolves each file through the resolver, then
 * ProcessFile keeps call-context references, plus argument references that are the first
 * identifier argument of a createco call. It assigns each kept reference to the innermost
 * enclosing Function or Global symbol and adds one CallSite to both maps, keyed by name. Queries
 * run EnsureBuilt first and then copy a list under _lock. Invalidate bumps a generation counter,
 * and a Build whose resolution overlapped that bump throws its result away and starts again.
 */
using System.Collections.Frozen;
using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Analysis;

/// <summary>
/// Builds a call graph from resolved symbol references, tracking which functions
/// call which other functions (including coroutines via createco).
/// </summary>
public sealed class CallGraph
{
    /// <summary>
    /// Turns a file path into its symbols and resolved references; it is called only inside Build.
    /// </summary>
    private readonly ICallGraphResolver _resolver;
    /// <summary>
    /// Supplies the list of file paths and each file's AST, which the createco scan uses.
    /// </summary>
    private readonly ICallGraphIndex _index;

    /// <summary>
    /// _lock guards the two maps and _generation for short reads and swaps, while _buildLock
    /// serializes whole builds, so a long resolve never holds _lock and never blocks queries on an
    /// already built graph or Invalidate.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Lock _buildLock = new();
    /// <summary>
    /// Read without a lock through Volatile.Read on fast paths; it is set only after the new maps
    /// are published and cleared by Invalidate.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Incremented by each Invalidate; Build compares its value before and after resolving to
    /// detect that source changed underneath it.
    /// </summary>
    private int _generation;

    /// <summary>Map from callee name to list of call sites that call it.</summary>
    private Dictionary<string, List<CallSite>> _incoming = new();

    /// <summary>Map from caller name to list of call sites it contains.</summary>
    private Dictionary<string, List<CallSite>> _outgoing = new();

    /// <summary>
    /// Matching uses the default string comparer, so only the exact spelling createco marks a
    /// coroutine entry.
    /// </summary>
    private static readonly FrozenSet<string> CoroutineCreators = new HashSet<string> { "createco" }.ToFrozenSet();

    public CallGraph(ICallGraphResolver resolver, ICallGraphIndex index)
    {
        _resolver = resolver;
        _index = index;
    }

    /// <summary>
    /// Builds the call graph by iterating all indexed files, resolving references,
    /// and tracking which function each reference is contained within.
    /// </summary>
    public void Build(CancellationToken cancellationToken = default)
    {
        // Fast path: already built
        if (Volatile.Read(ref _built)) return;

        // Threads that lose the race wait here, then return at the double-check once the winner
        // has published.
        lock (_buildLock)
        {
            // Each pass starts from scratch with fresh dictionaries; the loop ends only by
            // publishing, by a return at the double-check, or by a cancellation exception.
            while (true)
            {
                // Double-check after acquiring build lock
                if (Volatile.Read(ref _built)) return;

                // Capture generation before reading source state
                int startGen;
                // For example, startGen is 3, an Invalidate during resolution raises _generation
                // to 4, and the check below sees 4 != 3, so the pass is discarded rather than
                // publishing a graph built from older files.
                using (_lock.EnterScope()) { startGen = _generation; }

                // Resolve all files (no shared state; runs without _lock)
                List<string> files = _index.Files();
                // Resolution runs first and outside _lock; if cancellation stops it, nothing is
                // published and _built stays false, so the next query rebuilds.
                var resolvedFiles = new List<CallGraphResolvedFile>(files.Count);
                foreach (string path in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    resolvedFiles.Add(_resolver.Resolve(path));
                }

                // The graph is built into private dictionaries, so readers keep seeing the current
                // maps until the swap.
                var newIncoming = new Dictionary<string, List<CallSite>>();
                var newOutgoing = new Dictionary<string, List<CallSite>>();

                foreach (var resolved in resolvedFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ProcessFile(resolved, newIncoming, newOutgoing);
                }

                // Atomic swap — safe because all readers snapshot under _lock
                using (_lock.EnterScope())
                {
                    // The continue leaves the using scope, so _lock is released before the next
                    // resolve pass begins.
                    if (_generation != startGen)
                        continue; // source changed during resolve — retry

                    // The dictionaries are replaced whole, not merged, so sites from files no
                    // longer in the index disappear.
                    _incoming = newIncoming;
                    _outgoing = newOutgoing;
                    Volatile.Write(ref _built, true);
                    break; // success
                }
            }
        }
    }

    /// <summary>
    /// Returns all call sites where the given function is called.
    /// </summary>
    public List<CallSite> CallersOf(string symbolName, CancellationToken cancellationToken = default)
    {
        // On the first query, or the first one after Invalidate, this blocks for a full build of
        // every file.
        EnsureBuilt(cancellationToken);
        using (_lock.EnterScope())
        {
            // Returns a copy, so the caller can iterate without the lock; an unknown name yields
            // an empty list, not null. Keys are bare names, so same-named functions in different
            // files share one entry.
            return _incoming.TryGetValue(symbolName, out var sites)
                ? new List<CallSite>(sites)
                : new List<CallSite>();
        }
    }

    /// <summary>
    /// Returns all call sites that the given function contains.
    /// </summary>
    public List<CallSite> CalleesOf(string symbolName, CancellationToken cancellationToken = default)
    {
        EnsureBuilt(cancellationToken);
        using (_lock.EnterScope())
        {
            // Keyed by the caller's name; every site listed here also appears under its callee in
            // the incoming map.
            return _outgoing.TryGetValue(symbolName, out var sites)
                ? new List<CallSite>(sites)
                : new List<CallSite>();
        }
    }

    /// <summary>
    /// Invalidates the call graph, forcing a rebuild on next query.
    /// </summary>
    public void Invalidate()
    {
        using (_lock.EnterScope())
        {
            // Together these force the next query to rebuild and make a Build already mid-resolve
            // retry; Clear empties the current dictionaries in place, which a later swap replaces
            // anyway.
            _built = false;
            _generation++;
            _incoming.Clear();
            _outgoing.Clear();
        }
    }

    private void EnsureBuilt(CancellationToken cancellationToken)
    {
        // Skips _buildLock entirely while the graph is current.
        if (Volatile.Read(ref _built)) return;
        Build(cancellationToken);
    }

    /// <summary>
    /// Appends this file's call sites to the maps it is given; it keeps no state of its own, so
    /// Build can run it against private dictionaries.
    /// </summary>
    private void ProcessFile(
        CallGraphResolvedFile resolved,
        Dictionary<string, List<CallSite>> incoming,
        Dictionary<string, List<CallSite>> outgoing)
    {
        // Build a list of function/global symbols that can contain references,
        // used to find the enclosing caller for each reference.
        var funcSymbols = new List<Symbol>();
        foreach (var sym in resolved.Symbols)
        {
            // Only Function and Global symbols can be callers; a reference outside all of their
            // ranges is dropped below.
            if (sym.Kind == SymbolKind.Function || sym.Kind == SymbolKind.Global)
            {
                funcSymbols.Add(sym);
            }
        }

        // For coroutine detection: walk the AST to find createco calls.
        // Set of (line, col) of the function ref passed as the first argument to createco.
        var coroutineEntryPositions = new HashSet<(int Line, int Col)>();
        // With no AST the createco scan is skipped, but ordinary call references in the file are
        // still recorded.
        var program = _index.GetAst(resolved.Path);
        if (program is not null)
        {
            CollectCoroutineEntryPositions(program, coroutineEntryPositions);
        }

        foreach (var rr in resolved.ResolvedRefs)
        {
            var refNode = rr.Reference;
            var symbol = rr.Symbol;

            // Unresolved references cannot name a callee and are ignored.
            if (symbol is null) continue;

            bool include = refNode.Context == ReferenceContext.Call;
            bool isCoroutineEntry = false;
            if (refNode.Context == ReferenceContext.Argument)
            {
                // Matching uses only start line and column, so AST ranges and reference ranges
                // must share one coordinate system.
                var key = (refNode.Range.StartLine, refNode.Range.StartCol);
                isCoroutineEntry = coroutineEntryPositions.Contains(key);
            }

            if (!include && !isCoroutineEntry) continue;

            // Find the enclosing function symbol
            var caller = FindEnclosingFunction(refNode.Range, funcSymbols);
            // References outside every function, such as those at top level, produce no site.
            if (caller is null) continue;

            // An empty symbol Uri falls back to the file being processed, so a site always carries
            // a path.
            var site = new CallSite
            {
                CallerName = caller.Name,
                CallerUri = caller.Uri.Length > 0 ? caller.Uri : resolved.Path,
                CalleeName = symbol.Name,
                CalleeUri = symbol.Uri.Length > 0 ? symbol.Uri : resolved.Path,
                Range = refNode.Range
            };

            // Lists are created on first use; the same CallSite object goes into both maps.
            if (!incoming.TryGetValue(symbol.Name, out var inList))
            {
                inList = new List<CallSite>();
                incoming[symbol.Name] = inList;
            }

            if (!outgoing.TryGetValue(caller.Name, out var outList))
            {
                outList = new List<CallSite>();
                outgoing[caller.Name] = outList;
            }

            inList.Add(site);
            outList.Add(site);
        }
    }

    /// <summary>
    /// Finds the most specific function/global symbol whose range contains the given range.
    /// </summary>
    private static Symbol? FindEnclosingFunction(Range refRange, List<Symbol> funcSymbols)
    {
        // Scans all candidates; no ordering of funcSymbols is assumed.
        Symbol? best = null;
        foreach (var sym in funcSymbols)
        {
            var r = sym.Range;
            // Check if the symbol range contains the ref range
            if (r.StartLine > refRange.StartLine) continue;
            // Together these demand that the symbol start at or before the reference and end at or
            // after it, so equal endpoints count as containing.
            if (r.StartLine == refRange.StartLine && r.StartCol > refRange.StartCol) continue;
            if (r.EndLine < refRange.EndLine) continue;
            if (r.EndLine == refRange.EndLine && r.EndCol < refRange.EndCol) continue;

            // This symbol encloses the ref; prefer the more specific one (innermost)
            if (best is null || (r.StartLine > best.Range.StartLine ||
                                 (r.StartLine == best.Range.StartLine && r.StartCol > best.Range.StartCol)))
            {
                // Innermost means the latest start position; end positions are not compared, and
                // on an exact start tie the earlier symbol in the list wins. Example: the outer
                // range 5:0–40:0 and the nested range 12:4–20:0 both contain a reference at 15:8,
                // and the nested one wins.
                best = sym;
            }
        }
        // Null when no symbol contains the range.
        return best;
    }

    /// <summary>
    /// Walks the AST to find identifier references that appear as the first argument
    /// of createco calls. These are the coroutine entry point functions.
    /// </summary>
    private static void CollectCoroutineEntryPositions(AstNode node, HashSet<(int Line, int Col)> positions)
    {
        // Only a direct identifier callee with an identifier first argument matches; a computed
        // callee or an expression as first argument records nothing.
        if (node is CallExpr call && call.Func is IdentExpr fname
            && CoroutineCreators.Contains(fname.Name)
            && call.Args.Count > 0
            && call.Args[0] is IdentExpr firstArg)
        {
            // Recording the start of the first argument matches the key ProcessFile builds from
            // the reference's start.
            positions.Add((firstArg.Range.StartLine, firstArg.Range.StartCol));
        }

        // Recurse into all child nodes using simple traversal
        VisitChildren(node, positions);
    }

    /// <summary>
    /// Pattern-matches on AST node types and recurses into all child AST nodes.
    /// </summary>
    private static void VisitChildren(AstNode node, HashSet<(int Line, int Col)> positions)
    {
        // Node types without a case here are treated as leaves, so a createco call beneath them is
        // not found; this list must grow along with the AST.
        switch (node)
        {
            case Program p:
                foreach (var d in p.Declarations) CollectCoroutineEntryPositions(d, positions);
                break;

            case Section s:
                foreach (var d in s.Declarations) CollectCoroutineEntryPositions(d, positions);
                break;

            // Only the body is walked; the declaration's own name and parameters cannot contain
            // calls.
            case LetDecl l when l.Body is not null:
                CollectCoroutineEntryPositions(l.Body, positions);
                break;

            case AndDecl a when a.Body is not null:
                CollectCoroutineEntryPositions(a.Body, positions);
                break;

            case GlobalBlock g:
                foreach (var e in g.Entries) CollectCoroutineEntryPositions(e, positions);
                break;

            case ManifestBlock m:
                foreach (var e in m.Entries) CollectCoroutineEntryPositions(e, positions);
                break;

            case ManifestEntry me when me.Value is not null:
                CollectCoroutineEntryPositions(me.Value, positions);
                break;

            case StaticBlock st:
                foreach (var e in st.Entries) CollectCoroutineEntryPositions(e, positions);
                break;

            case StaticEntry se when se.Value is not null:
                CollectCoroutineEntryPositions(se.Value, positions);
                break;

            case LabelStmt ls when ls.Body is not null:
                CollectCoroutineEntryPositions(ls.Body, positions);
                break;

            case Block b:
                foreach (var s in b.Statements) CollectCoroutineEntryPositions(s, positions);
                break;

            case IfStmt i:
                if (i.Condition is not null) CollectCoroutineEntryPositions(i.Condition, positions);
                if (i.ThenBody is not null) CollectCoroutineEntryPositions(i.ThenBody, positions);
                if (i.ElseBody is not null) CollectCoroutineEntryPositions(i.ElseBody, positions);
                break;

            case TestStmt t:
                if (t.Condition is not null) CollectCoroutineEntryPositions(t.Condition, positions);
                if (t.ThenBody is not null) CollectCoroutineEntryPositions(t.ThenBody, positions);
                if (t.ElseBody is not null) CollectCoroutineEntryPositions(t.ElseBody, positions);
                break;

            case WhileStmt w:
                if (w.Condition is not null) CollectCoroutineEntryPositions(w.Condition, positions);
                if (w.Body is not null) CollectCoroutineEntryPositions(w.Body, positions);
                break;

            case UntilStmt u:
                if (u.Condition is not null) CollectCoroutineEntryPositions(u.Condition, positions);
                if (u.Body is not null) CollectCoroutineEntryPositions(u.Body, positions);
                break;

            case ForStmt f:
                if (f.Start is not null) CollectCoroutineEntryPositions(f.Start, positions);
                if (f.End is not null) CollectCoroutineEntryPositions(f.End, positions);
                if (f.Step is not null) CollectCoroutineEntryPositions(f.Step, positions);
                if (f.Body is not null) CollectCoroutineEntryPositions(f.Body, positions);
                break;

            case RepeatStmt rp:
                if (rp.Body is not null) CollectCoroutineEntryPositions(rp.Body, positions);
                break;

            case RepeatWhileStmt rw:
                if (rw.Body is not null) CollectCoroutineEntryPositions(rw.Body, positions);
                if (rw.Condition is not null) CollectCoroutineEntryPositions(rw.Condition, positions);
                break;

            case RepeatUntilStmt ru:
                if (ru.Body is not null) CollectCoroutineEntryPositions(ru.Body, positions);
                if (ru.Condition is not null) CollectCoroutineEntryPositions(ru.Condition, positions);
                break;

            case SwitchStmt sw:
                if (sw.Expr is not null) CollectCoroutineEntryPositions(sw.Expr, positions);
                if (sw.Body is not null) CollectCoroutineEntryPositions(sw.Body, positions);
                break;

            case CaseLabel cl when cl.Value is not null:
                CollectCoroutineEntryPositions(cl.Value, positions);
                break;

            case ResultIsStmt ri when ri.Value is not null:
                CollectCoroutineEntryPositions(ri.Value, positions);
                break;

            case Assignment a:
                if (a.Target is not null) CollectCoroutineEntryPositions(a.Target, positions);
                if (a.Value is not null) CollectCoroutineEntryPositions(a.Value, positions);
                break;

            case BinaryExpr be:
                if (be.Left is not null) CollectCoroutineEntryPositions(be.Left, positions);
                if (be.Right is not null) CollectCoroutineEntryPositions(be.Right, positions);
                break;

            case UnaryExpr ux when ux.Operand is not null:
                CollectCoroutineEntryPositions(ux.Operand, positions);
                break;

            case CondExpr c:
                if (c.Condition is not null) CollectCoroutineEntryPositions(c.Condition, positions);
                if (c.ThenExpr is not null) CollectCoroutineEntryPositions(c.ThenExpr, positions);
                if (c.ElseExpr is not null) CollectCoroutineEntryPositions(c.ElseExpr, positions);
                break;

            // The createco call itself was already checked above; walking its callee and every
            // argument still finds createco calls nested inside the arguments.
            case CallExpr ce:
                if (ce.Func is not null) CollectCoroutineEntryPositions(ce.Func, positions);
                foreach (var arg in ce.Args) CollectCoroutineEntryPositions(arg, positions);
                break;

            case IndexExpr ix:
                if (ix.Base is not null) CollectCoroutineEntryPositions(ix.Base, positions);
                if (ix.Index is not null) CollectCoroutineEntryPositions(ix.Index, positions);
                break;

            case FieldExpr fx:
                if (fx.Base is not null) CollectCoroutineEntryPositions(fx.Base, positions);
                if (fx.Offset is not null) CollectCoroutineEntryPositions(fx.Offset, positions);
                break;

            case ValofExpr vx when vx.Body is not null:
                CollectCoroutineEntryPositions(vx.Body, positions);
                break;

            // Only the size expression is walked, since it is the only child a VecExpr exposes
            // here.
            case VecExpr v when v.Size is not null:
                CollectCoroutineEntryPositions(v.Size, positions);
                break;

            case TableExpr tx:
                foreach (var v in tx.Values) CollectCoroutineEntryPositions(v, positions);
                break;
        }
    }
}
