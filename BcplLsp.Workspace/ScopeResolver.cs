using System.Collections.Generic;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace;

/// <summary>
/// Caches one ResolvedFile per path and lets only one thread compute a given path at a time; other
/// callers for that path wait on its event instead of computing it again.
/// </summary>
public sealed class ScopeResolver
{
    private readonly WorkspaceIndex _index;
    private readonly GetResolver _resolver;
    private readonly Dictionary<string, ResolvedFile> _cache = new();
    private readonly Dictionary<string, System.Threading.ManualResetEventSlim> _inflight = new();
    private readonly object _lock = new();
    /// <summary>Counts invalidations, so a result computed from a parse that changed meanwhile is not cached.</summary>
    private long _generation;

    public ScopeResolver(WorkspaceIndex index, GetResolver resolver)
    {
        _index = index;
        _resolver = resolver;
    }

    public ResolvedFile Resolve(string path)
    {
        System.Threading.ManualResetEventSlim mre;
        long generation;
        while (true)
        {
            System.Threading.ManualResetEventSlim? existing;
            lock (_lock)
            {
                // A cache hit returns here, so nothing in the cache is ever computed twice until
                // Invalidate or InvalidateAll removes it.
                if (_cache.TryGetValue(path, out var cached))
                    return cached;

                // The first caller to find no cache entry and no in-flight event becomes the only
                // computer for this path and leaves the loop owning the event.
                if (!_inflight.TryGetValue(path, out existing))
                {
                    mre = new System.Threading.ManualResetEventSlim(false);
                    _inflight[path] = mre;
                    generation = _generation;
                    break;
                }
            }

            // Computation in progress elsewhere; wait, then re-check cache
            existing.Wait();
        }

        // Compute runs outside the lock, so other paths resolve in parallel and a slow parse does
        // not block cache hits.
        try
        {
            var result = Compute(path);
            lock (_lock) { if (generation == _generation) _cache[path] = result; }
            return result;
        }
        finally
        {
            // The in-flight entry is removed and the event set even when Compute throws; otherwise
            // waiters would block forever. After a failure nothing is cached, so the next waiter
            // to loop round starts the computation again.
            lock (_lock) { _inflight.Remove(path); }
            // signal waiters
            mre.Set();
        }
    }

    /// <summary>
    /// Builds the file's references and their resolutions: local scopes first, then the merged
    /// Function, Global and Constant names from the whole GET chain.
    /// </summary>
    private ResolvedFile Compute(string path)
    {
        // 1. Resolve the GET chain
        var chain = _resolver.ResolverForFile(path).ResolveChain(path, _index);

        // 2. Parse all files in the chain
        var parsed = new List<DocumentState>();
        foreach (var f in chain)
        {
            parsed.Add(_index.EnsureParsed(f));
        }

        // 3. Build merged symbol table: Function/Global/Constant only, later file wins
        var mergedSymbols = new Dictionary<string, Symbol>();
        var globalSlots = new Dictionary<int, Symbol>();
        // Files are visited in chain order and later entries overwrite earlier ones, so with two
        // files defining the same name, the one later in the chain supplies the symbol.
        foreach (var ds in parsed)
        {
            foreach (var sym in ds.Symbols)
            {
                if (sym.Kind != SymbolKind.Function && sym.Kind != SymbolKind.Global && sym.Kind != SymbolKind.Constant)
                    continue;
                mergedSymbols[sym.Name] = sym;
                if (sym.Kind == SymbolKind.Global && sym.GlobalNumber is { } slot)
                    globalSlots[slot] = sym;
            }
        }

        // 4. Get the file's own scopes and AST
        var fileState = _index.EnsureParsed(path);
        var scopes = fileState.LocalScopes;

        // 5. Collect references from the AST
        var collector = new ReferenceCollector(path);
        var refs = new List<Reference>();
        // A file with no AST yields no references, so it resolves to empty lists rather than
        // failing.
        if (fileState.Ast is not null)
        {
            refs = collector.Collect(fileState.Ast);
        }

        // 6. Resolve each  reference
        var resolvedRefs = new List<ResolvedReference>();
        var unresolvedRefs = new List<Reference>();

        foreach (var r in refs)
        {
            // A local or parameter in an enclosing scope shadows a chain-wide global or function
            // of the same name.
            Symbol? resolved = LookupInScopes(scopes, r.Name, r.Range.StartLine, r.Range.StartCol);
            if (resolved is null && mergedSymbols.TryGetValue(r.Name, out var ms))
                resolved = ms;

            if (resolved is not null)
                resolvedRefs.Add(new ResolvedReference { Reference = r, Symbol = resolved });
            else
                unresolvedRefs.Add(r);
        }

        return new ResolvedFile
        {
            Path = path,
            Symbols = fileState.Symbols,
            ResolvedRefs = resolvedRefs,
            UnresolvedRefs = unresolvedRefs,
        };
    }

    /// <summary>
    /// Invalidate cache for a file and all its GET-dependents.
    /// </summary>
    public void Invalidate(string path)
    {
        lock (_lock)
        {
            _generation++;
            _cache.Remove(path);
            foreach (var dep in _index.Dependents(path))
                _cache.Remove(dep);
        }
    }

    /// <summary>
    /// Clear the entire cache.
    /// </summary>
    public void InvalidateAll()
    {
        lock (_lock) { _generation++; _cache.Clear(); }
    }

    /// <summary>
    /// Convenience: given a file + position, find the resolved reference (or symbol).
    /// </summary>
    public ResolvedReference? ResolveAt(string path, int line, int col)
    {
        var rf = Resolve(path);

        // Check resolved refs first
        foreach (var rr in rf.ResolvedRefs)
        {
            // Order of checks sets priority: a resolved reference under the cursor wins over an
            // unresolved one, and both win over a definition range.
            if (ReferenceRangeContains(rr.Reference.Range, line, col))
                return rr;
        }

        // Check unresolved refs
        foreach (var ur in rf.UnresolvedRefs)
        {
            if (ReferenceRangeContains(ur.Range, line, col))
                return new ResolvedReference { Reference = ur, Symbol = null };
        }

        // Check symbol definition ranges (cursor on a definition itself)
        foreach (var sym in rf.Symbols)
        {
            if (sym.DefinitionRange is { } defRange && ReferenceRangeContains(defRange, line, col))
            {
                var synRef = new Reference
                {
                    Name = sym.Name,
                    Range = defRange,
                    Uri = sym.Uri is not null && sym.Uri.Length > 0 ? sym.Uri : path,
                    Context = ReferenceContext.NamedExpression,
                };
                return new ResolvedReference { Reference = synRef, Symbol = sym };
            }
        }

        return null;
    }

    /// <summary>
    /// The end column is exclusive: with a range covering columns 4 to 9, col 9 is outside.
    /// </summary>
    internal static bool ReferenceRangeContains(BcplLsp.Parser.Range r, int line, int col)
    {
        if (line < r.StartLine || line > r.EndLine) return false;
        if (line == r.StartLine && col < r.StartCol) return false;
        if (line == r.EndLine && col >= r.EndCol) return false;
        return true;
    }

    /// <summary>
    /// Unlike ReferenceRangeContains, the end column here is inclusive, so a position just after a
    /// scope's last character still counts as inside it.
    /// </summary>
    internal static bool RangeContains(LocalScope scope, int line, int col)
    {
        var r = scope.Range;
        if (line < r.StartLine || line > r.EndLine) return false;
        if (line == r.StartLine && col < r.StartCol) return false;
        if (line == r.EndLine && col > r.EndCol) return false;
        return true;
    }

    /// <summary>
    /// Returns null when no scope covers the position, so the caller falls through to the merged
    /// globals.
    /// </summary>
    internal static Symbol? LookupInScopes(IReadOnlyList<LocalScope> scopes, string name, int line, int col)
    {
        if (scopes.Count == 0) return null;

        // Find the innermost scope containing the cursor (smallest line span + col span)
        int? cur = null;
        long? bestSpan = null;
        for (int i = 0; i < scopes.Count; i++)
        {
            var s = scopes[i];
            if (RangeContains(s, line, col))
            {
                var r = s.Range;
                // Each line weighs 10000 columns, so a scope over 2 lines and 5 columns scores
                // 20005 and beats any scope spanning 3 lines; column widths of 10000 or more can
                // reorder this. A negative column difference, possible on multi-line ranges, is
                // clamped to 0.
                long span = (r.EndLine - r.StartLine) * 10000L + Math.Max(r.EndCol - r.StartCol, 0);
                // With "<=", a later scope of equal span replaces an earlier one, so ties go to
                // the scope later in the list.
                if (!bestSpan.HasValue || span <= bestSpan)
                {
                    bestSpan = span;
                    cur = i;
                }
            }
        }

        if (cur is null) return null;

        // Walk from innermost up through parents
        var idx = cur;
        while (idx is { } scopeIndex)
        {
            var curScope = scopes[scopeIndex];
            if (curScope.Symbols.TryGetValue(name, out var found))
                return found;
            // A null ParentIdx ends the walk at the outermost scope.
            idx = curScope.ParentIdx;
        }

        return null;
    }
}
