/*
 * Keeps a registry of candidate BCPL files under a root, their lazily built parse states, and a
 * reverse map from each GET target to the files that include it. Discover walks the tree to
 * register files; EnsureParsed and Update fill in states, Invalidate clears one, and Remove drops
 * the entry. Each parse records its GET edges, which Dependents follows transitively. A
 * workspace-wide symbol list is cached, reset whenever parse state is written through
 * EnsureParsed, Update or Remove, and rebuilt on demand; registered listeners are called after
 * discovery that adds files, after updates and after removals.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace;

/// <summary>
/// A null State means the file is unparsed or was invalidated; volatile makes a state written on
/// one thread visible to readers on others without a lock.
/// </summary>
public sealed class FileEntry
{
    private volatile DocumentState? _state;
    public FileEntry(string path, DocumentState? state = null) { Path = path; _state = state; }
    public string Path { get; }
    public DocumentState? State { get => _state; set => _state = value; }
}

public sealed class WorkspaceIndex
{
    private readonly string _root;
    private readonly IReadOnlyList<string> _extensions;
    private readonly FrozenSet<string> _excludeDirs;
    /// <summary>
    /// Ordinal comparison means paths differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileEntry> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are canonicalised GET targets; each value is the set of files that GET that target
    /// directly.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImmutableHashSet<string>> _reverseDeps = new(StringComparer.Ordinal);
    /// <summary>
    /// Matched exactly against a directory's own name at any depth of the walk; used only when no
    /// exclude set is passed in.
    /// </summary>
    private static readonly FrozenSet<string> DefaultExcludes = new[]
    {
        ".git", ".hg", ".svn", ".bzr", ".venv", "venv", "env",
        "node_modules", "__pycache__", ".mypy_cache", ".ruff_cache",
        ".pytest_cache", "build", "dist", "target", "out",
    }.ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// Null means stale; each writer that changes parsed state resets it, and AllSymbols rebuilds
    /// it on the next request. Resets also count up _symbolsGeneration, so a rebuild that read the
    /// states before a reset does not store its list after it.
    /// </summary>
    private volatile List<Analysis.Symbol>? _allSymbolsCache;
    private long _symbolsGeneration;
    private readonly object _symbolsLock = new();
    /// <summary>
    /// While null, ResolveGet falls back to looking beside the including file.
    /// </summary>
    private GetResolver? _getResolver;
    private readonly List<Action> _listeners = new();
    private readonly object _listenersLock = new();

    public WorkspaceIndex(string root, IReadOnlyList<string>? extensions = null, FrozenSet<string>? excludeDirs = null)
    {
        _root = root;
        _extensions = extensions ?? new[] { ".b", ".bcpl" };
        _excludeDirs = excludeDirs ?? DefaultExcludes;
    }

    public string Root => _root;

    public void AddListener(Action callback)
    {
        lock (_listenersLock) { _listeners.Add(callback); }
    }

    public void RemoveListener(Action callback)
    {
        lock (_listenersLock) { _listeners.Remove(callback); }
    }

    private void Notify()
    {
        List<Action> snapshot;
        // Callbacks run on a copy taken under the lock, so a callback may add or remove listeners
        // without touching the list being iterated.
        lock (_listenersLock) { snapshot = new List<Action>(_listeners); }
        foreach (var cb in snapshot)
        {
            // Exceptions are swallowed so one failing listener neither stops later listeners nor
            // reaches the caller.
            try { cb(); } catch (Exception) { }
        }
    }

    public void SetGetResolver(GetResolver resolver)
    {
        _getResolver = resolver;
        // The whole reverse map is rebuilt so edges found with the fallback lookup are recomputed
        // through the new resolver.
        BuildReverseDeps();
    }

    public List<string> Discover()
    {
        var discovered = new List<string>();
        WalkDirectory(_root, discovered);
        // Only parsed files contribute edges, so newly discovered entries add none until they are
        // parsed.
        BuildReverseDeps();
        // Paths already registered fail TryAdd and are not returned again, so a repeat discovery
        // that finds nothing new notifies no one.
        if (discovered.Count > 0) Notify();
        return discovered;
    }

    private void WalkDirectory(string dirPath, List<string> discovered)
    {
        IEnumerable<string> entries;
        // A directory that cannot be listed is logged and its whole subtree skipped.
        try
        {
            entries = Directory.EnumerateFileSystemEntries(dirPath);
        }
        catch (IOException ex)
        {
            Log($"Discover: EnumerateFileSystemEntries({dirPath}) failed: {ex.Message}");
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            Log($"Discover: EnumerateFileSystemEntries({dirPath}) failed: {ex.Message}");
            return;
        }

        var subdirs = new List<string>();
        var filePaths = new List<string>();
        foreach (var entry in entries)
        {
            try
            {
                // Each entry is checked in its own try so one inaccessible entry does not abort
                // the rest of the directory.
                if (Directory.Exists(entry))
                {
                    // Trailing separators are trimmed so GetFileName yields the folder's own name.
                    string dirName = Path.GetFileName(entry.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!_excludeDirs.Contains(dirName))
                        subdirs.Add(entry);
                }
                else if (File.Exists(entry))
                {
                    filePaths.Add(entry);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        foreach (var fpath in filePaths)
        {
            // The extension is lowercased before lookup. Example: "MAIN.B" becomes ".b" and is
            // indexed, "notes.txt" is skipped without being read, and "Makefile" has no extension,
            // so its whole text is read and sniffed.
            string ext = Path.GetExtension(fpath).ToLowerInvariant();
            bool shouldIndex;
            if (_extensions.Contains(ext))
            {
                shouldIndex = true;
            }
            else if (!string.IsNullOrEmpty(ext))
            {
                continue;
            }
            else
            {
                string text;
                try
                {
                    text = File.ReadAllText(fpath);
                }
                catch (IOException ex)
                {
                    Log($"Discover: ReadAllText({fpath}) failed: {ex.Message}");
                    continue;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log($"Discover: ReadAllText({fpath}) failed: {ex.Message}");
                    continue;
                }
                shouldIndex = DocumentSniffer.LooksLikeBcpl(text);
            }

            // TryAdd leaves any existing entry, and its parse state, untouched.
            if (shouldIndex && _files.TryAdd(fpath, new FileEntry(fpath)))
                discovered.Add(fpath);
        }

        foreach (var subdir in subdirs)
            WalkDirectory(subdir, discovered);
    }

    private void BuildReverseDeps()
    {
        var snapshot = new List<(string path, DocumentState state)>();
        foreach (var kvp in _files)
        {
            var state = kvp.Value.State;
            if (state is not null && state.Ast is not null)
                snapshot.Add((kvp.Key, state));
        }

        // The map is cleared only after the snapshot is taken, then refilled entirely from the
        // snapshot's ASTs.
        _reverseDeps.Clear();

        foreach (var (path, state) in snapshot)
        {
            foreach (var fn in GetFilenamesFromAst(state.Ast!.Declarations))
            {
                var resolved = ResolveGet(fn, path);
                if (resolved is not null)
                    AddReverseDep(resolved, path);
            }
        }
    }

    private void RegisterReverseDeps(string path, DocumentState state)
    {
        if (state.Ast is null) return;
        // This only adds edges; it removes none left by an earlier parse of the same path.
        foreach (var fn in GetFilenamesFromAst(state.Ast.Declarations))
        {
            var resolved = ResolveGet(fn, path);
            if (resolved is not null)
                AddReverseDep(resolved, path);
        }
    }

    private void AddReverseDep(string target, string path)
    {
        // Atomic read-modify-write via AddOrUpdate.
        _reverseDeps.AddOrUpdate(
            target,
            _ => System.Collections.Immutable.ImmutableHashSet.Create(StringComparer.Ordinal, path),
            (_, existing) => existing.Add(path));
    }

    /// <summary>
    /// GETs nested in Section nodes are collected recursively; empty filenames are skipped and
    /// duplicates kept.
    /// </summary>
    private static List<string> GetFilenamesFromAst(IReadOnlyList<AstNode> nodes)
    {
        var result = new List<string>();
        foreach (var node in nodes)
        {
            if (node is GetDirective get && !string.IsNullOrEmpty(get.Filename))
                result.Add(get.Filename);
            else if (node is Section section)
                result.AddRange(GetFilenamesFromAst(section.Declarations));
        }
        return result;
    }

    private string? ResolveGet(string filename, string fromFile)
    {
        // When a resolver is set, its null answer is final and the sibling lookup is not tried.
        if (_getResolver is not null)
        {
            var resolved = _getResolver.ResolverForFile(fromFile).Resolve(filename, fromFile);
            if (resolved is not null)
                return BcplSystem.CanonicalisePath(resolved);
            return null;
        }

        // Fallback: sibling-directory resolution
        string dir = Path.GetDirectoryName(fromFile) ?? fromFile;
        var candidates = new List<string> { filename };
        // Example: GET "libhdr" tries libhdr, libhdr.b, libhdr.h and libhdr.bcpl in that order,
        // while "sub/x.h" tries only itself because its file name contains a dot.
        if (!Path.GetFileName(filename).Contains('.'))
        {
            candidates.Add(filename + ".b");
            candidates.Add(filename + ".h");
            candidates.Add(filename + ".bcpl");
        }

        foreach (var candidate in candidates)
        {
            var full = Path.Combine(dir, candidate);
            if (File.Exists(full))
                return BcplSystem.CanonicalisePath(full);
        }

        return null;
    }

    /// <summary>
    /// Breadth-first walk over the reverse map: returns every file that includes path directly or
    /// through a chain of GETs, each once, nearest first. Lookup is by exact ordinal string, so
    /// path must match the canonical form used as keys.
    /// </summary>
    public List<string> Dependents(string path)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(path);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (_reverseDeps.TryGetValue(current, out var deps))
            {
                foreach (var dep in deps)
                {
                    if (seen.Add(dep))
                    {
                        result.Add(dep);
                        queue.Enqueue(dep);
                    }
                }
            }
        }

        return result;
    }

    public List<string> Files() => _files.Keys.ToList();

    public List<string> ParsedFiles()
    {
        var result = new List<string>(_files.Count);
        foreach (var kv in _files)
            if (kv.Value.State is not null) result.Add(kv.Key);
        return result;
    }

    public List<Symbol> AllSymbols()
    {
        var cached = _allSymbolsCache;
        // Each call returns a new list, so callers cannot alter the cached one.
        if (cached is not null) return cached.ToList();

        // Example: generation 4 is read here, an Update meanwhile moves it to 5, and this rebuilt
        // list is returned to the caller but not cached.
        var generation = Interlocked.Read(ref _symbolsGeneration);
        var result = new List<Symbol>();
        foreach (var fe in _files.Values)
        {
            var state = fe.State;
            if (state is not null) result.AddRange(state.Symbols);
        }
        lock (_symbolsLock) { if (generation == _symbolsGeneration) _allSymbolsCache = result; }
        return result.ToList();
    }

    private void ResetSymbols()
    {
        // Incremented and cleared under the same lock as the compare-and-store in AllSymbols, so
        // the two cannot interleave.
        lock (_symbolsLock) { _symbolsGeneration++; _allSymbolsCache = null; }
    }

    /// <summary>
    /// An existing state is returned as is, even when source is supplied; source is used only for
    /// an unparsed entry, otherwise the file is read from disk, and read errors propagate. Unlike
    /// Update, this does not notify listeners.
    /// </summary>
    public DocumentState EnsureParsed(string path, string? source = null)
    {
        var entry = _files.GetOrAdd(path, p => new FileEntry(p));
        var cached = entry.State;
        if (cached is not null)
            return cached;

        if (source is null)
            source = File.ReadAllText(path);

        var state = DocumentAnalyzer.AnalyzeDocument(FromFsPath(path), source);
        entry.State = state;
        ResetSymbols();
        RegisterReverseDeps(path, state);
        return state;
    }

    /// <summary>
    /// The entry stays registered, so the next EnsureParsed re-reads the file from disk.
    /// </summary>
    public void Invalidate(string path)
    {
        if (_files.TryGetValue(path, out var entry))
            entry.State = null;
    }

    public DocumentState? GetState(string path)
    {
        // Null both for an unknown path and for a registered but unparsed one.
        if (!_files.TryGetValue(path, out var entry))
            return null;
        return entry.State;
    }

    /// <summary>
    /// Always reparses, replacing any existing state.
    /// </summary>
    public DocumentState Update(string path, string source)
    {
        var state = DocumentAnalyzer.AnalyzeDocument(FromFsPath(path), source);
        _files.GetOrAdd(path, p => new FileEntry(p)).State = state;
        // Clear ALL stale reverse-dep refs — the old AST may have had GET
        // directives that no longer exist in the new parse.
        ResetSymbols();

        // A target removed between enumeration and this call is re-added with an empty set;
        // emptied sets stay in the map.
        foreach (var key in _reverseDeps.Keys)
        {
            // Remove `path` from each target atomically; the
            // subsequent RegisterReverseDeps re-adds via AddOrUpdate.
            _reverseDeps.AddOrUpdate(
                key,
                ImmutableHashSet<string>.Empty,
                (_, existing) => existing.Remove(path));
        }

        RegisterReverseDeps(path, state);
        Notify();
        return state;
    }

    public void Remove(string path)
    {
        _files.TryRemove(path, out _);
        // Resetting the cache drops this file's symbols from the next AllSymbols rebuild.
        ResetSymbols();
        Notify();
    }

    internal static string FromFsPath(string path)
    {
        // Yields an absolute file URI from the full path; if that conversion throws, the input
        // path is returned unchanged.
        try { return new Uri(Path.GetFullPath(path)).AbsoluteUri; }
        catch (Exception) { return path; }
    }

    private static void Log(string message)
    {
        // Diagnostics logging — no-op.
    }
}
