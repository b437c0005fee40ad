/*
 * Finds BCPL systems in a workspace by treating every directory named "g" as a system's header
 * directory and its parent as the system root. It then picks include search paths for a given file
 * from those systems. DetectSystems fills the system list that ResolverForFile reads; with no
 * systems detected, ResolverForFile returns this same instance. Otherwise it returns a new
 * resolver whose search paths are only the chosen system's g directories. Resolve tries the
 * including file's directory first, then those paths, matching names case-insensitively.
 * ResolveChain follows GET directives depth-first through Resolve and visits each canonical path
 * once.
 */
using BcplLsp.Parser;

namespace BcplLsp.Workspace;

/// <summary>
/// Detects multiple BCPL systems in a workspace and resolves include paths
/// against the system that owns the file being resolved.
/// </summary>
public sealed class GetResolver
{
    /// <summary>
    /// Consulted by Resolve after the including file's own directory. The constructor and
    /// SetSearchPaths copy the caller's list, so later changes by the caller do not leak in.
    /// </summary>
    private List<string> _searchPaths;
    private List<BcplSystem> _systems;

    public GetResolver(IReadOnlyList<string>? searchPaths = null)
    {
        _searchPaths = searchPaths == null
            ? new List<string>()
            : new List<string>(searchPaths);
        _systems = new List<BcplSystem>();
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the resolver's internal list.
    /// </summary>
    public IReadOnlyList<string> SearchPaths => new List<string>(_searchPaths);

    public void SetSearchPaths(IReadOnlyList<string> paths)
    {
        _searchPaths = new List<string>(paths);
    }

    /// <summary>
    /// Walk <paramref name="workspaceRoot"/> and detect BCPL systems.
    /// </summary>
    public void DetectSystems(string workspaceRoot)
    {
        // Reset before enumerating so a repeated call replaces earlier results, and an enumeration
        // failure leaves the list empty.
        _systems = new List<BcplSystem>();
        IEnumerable<string> dirs;
        try
        {
            // ToList forces the recursive search inside the try, so IO errors are caught here. The
            // ordinal sort fixes the detection order, which decides ties in ResolverForFile's
            // depth pass, which duplicate root wins in its lookup table, and the fallback path
            // order.
            dirs = Directory.EnumerateDirectories(
                workspaceRoot, "g", System.IO.SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log($"DetectSystems: EnumerateDirectories failed under {workspaceRoot}: {ex.Message}");
            Log($"Detected {_systems.Count} BCPL system(s)");
            return;
        }

        foreach (string p in dirs)
        {
            try
            {
                string trimmed = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string name = Path.GetFileName(trimmed);
                // Skips directories that disappeared between enumeration and this check.
                if (!Directory.Exists(p))
                    continue;
                // The search pattern may match case-insensitively on some platforms, so this
                // ordinal check keeps only directories named exactly "g".
                if (name == "g")
                {
                    // The root is the g directory's parent. For example, /ws/sysA/g gives root
                    // /ws/sysA with headers /ws/sysA/g.
                    BcplSystem system = new BcplSystem(Path.GetDirectoryName(p) ?? p, p);
                    _systems.Add(system);
                    Log($"Detected BCPL system: {system.Root} (headers: {system.GDir})");
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                Log($"DetectSystems: checking {p} failed: {ex.Message}");
            }
        }

        Log($"Detected {_systems.Count} BCPL system(s)");
    }

    /// <summary>
    /// Return a resolver scoped to the BCPL system that owns
    /// <paramref name="filePath"/>.
    /// </summary>
    public GetResolver ResolverForFile(string filePath)
    {
        if (_systems.Count == 0)
            return this;

        string canon = BcplSystem.CanonicalisePath(filePath);

        // Pass 1 — systems whose tree owns the file.
        BcplSystem? owningSystem = null;
        // Pass 1 keeps the deepest root containing the file. For file /ws/a/b/x.b with roots /ws/a
        // (depth 2) and /ws/a/b (depth 3), /ws/a/b wins. Equal depths keep the earlier system,
        // because the comparison is strict.
        int owningDepth = -1;
        foreach (BcplSystem s in _systems)
        {
            if (!IsDescendant(canon, s.ResolvedRoot))
                continue;
            int d = SplitParts(s.ResolvedRoot).Length;
            if (d > owningDepth)
            {
                owningSystem = s;
                owningDepth = d;
            }
        }
        if (owningSystem != null)
            return new GetResolver(new[] { owningSystem.GDir });

        // Pass 2 — walk upward, looking for a sibling directory that is a
        // detected system's canonical root.
        Dictionary<string, BcplSystem> byRoot = new Dictionary<string, BcplSystem>(
            StringComparer.Ordinal);
        // Keyed by resolved root, so a later system with the same root replaces an earlier one.
        foreach (BcplSystem s in _systems)
            byRoot[s.ResolvedRoot] = s;

        // parent is the directory above the file's own directory. Each loop step lists parent's
        // siblings, that is, the children of grand.
        string? dir = Path.GetDirectoryName(canon);
        string? parent = dir == null ? null : Path.GetDirectoryName(dir);
        // Use shallowest detected system as the termination sentinel.
        BcplSystem shallowest = _systems.OrderBy(
            s => SplitParts(s.ResolvedRoot).Length).First();
        // The sentinel is the grandparent of the shallowest root, and the walk stops once parent
        // reaches it. Trace: for file /ws/proj/src/x.b and one system rooted at /ws/lib, the
        // sentinel is "/". parent starts at /ws/proj and grand is /ws. Listing /ws skips /ws/proj,
        // finds /ws/lib in byRoot, and returns its g directory. This assumes the canonical forms
        // match the paths as written.
        string? sentinelParent = Path.GetDirectoryName(shallowest.ResolvedRoot);
        string? sentinel = sentinelParent == null ? null : Path.GetDirectoryName(sentinelParent);

        while (parent != null
               && !string.Equals(parent, sentinel, StringComparison.Ordinal)
               && !string.Equals(parent, Path.GetDirectoryName(parent), StringComparison.Ordinal))
        {
            string? grand = Path.GetDirectoryName(parent);
            if (grand != null && Directory.Exists(grand))
            {
                try
                {
                    foreach (string subEntry in Directory.EnumerateDirectories(grand))
                    {
                        string subCanon = BcplSystem.CanonicalisePath(subEntry);
                        string parentCanon = BcplSystem.CanonicalisePath(parent);
                        // Skips the branch that holds the file itself, which pass 1 already found
                        // to own no system.
                        if (string.Equals(subCanon, parentCanon, StringComparison.Ordinal))
                            continue;
                        if (!Directory.Exists(subEntry))
                            continue;
                        if (byRoot.TryGetValue(subCanon, out BcplSystem? s))
                            return new GetResolver(new[] { s.GDir });
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    Log($"ResolverForFile: EnumerateDirectories({grand}) failed: {ex.Message}");
                }
            }
            // Stops when there is no further ancestor to climb to.
            if (grand == null || string.Equals(grand, parent, StringComparison.Ordinal))
                break;
            parent = Path.GetDirectoryName(parent);
        }

        // Fallback — no candidate system contains the file; return global
        // union.
        return new GetResolver(_systems.Select(s => s.GDir).ToList());
    }

    /// <summary>
    /// Resolve an include target to a concrete filesystem path.
    /// </summary>
    public string? Resolve(string filename, string fromFile)
    {
        // For a path with no directory part, fromDir is null and the path itself serves as the
        // base directory.
        string? fromDir = Path.GetDirectoryName(fromFile);
        string baseDir = fromDir ?? fromFile;

        // All candidate names are tried in one directory before moving on, and the first match
        // wins. The including file's own directory therefore takes precedence over every search
        // path.
        List<string> candidateDirs = new List<string> { baseDir };
        candidateDirs.AddRange(_searchPaths);

        List<string> candidateNames = new List<string> { filename };
        // Extensions are only added when the last path component has no dot. For example, "LIBHDR"
        // also tries LIBHDR.b, LIBHDR.h and LIBHDR.bcpl, while "x.b" is tried only as written.
        if (!Path.GetFileName(filename).Contains('.'))
        {
            candidateNames.Add(filename + ".b");
            candidateNames.Add(filename + ".h");
            candidateNames.Add(filename + ".bcpl");
        }

        foreach (string dir in candidateDirs)
        {
            if (!Directory.Exists(dir))
                continue;
            foreach (string name in candidateNames)
            {
                string? found = FindCaseInsensitive(dir, name);
                if (found != null)
                    return found;
            }
        }
        return null;
    }

    private static string? FindCaseInsensitive(string basePath, string name)
    {
        // Matches the name one component at a time against a lowercased listing of each directory.
        // For example, "Lib/HDR.h" under /inc can find /inc/lib/hdr.h. Empty components are
        // dropped, so a leading slash is still resolved under basePath, and "." or ".." never
        // appear in a listing, so they fail the lookup.
        string[] parts = name.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        string current = basePath;
        foreach (string part in parts)
        {
            if (!Directory.Exists(current))
                return null;
            Dictionary<string, string> byLower;
            try
            {
                byLower = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string child in Directory.EnumerateFileSystemEntries(current))
                {
                    string leaf = Path.GetFileName(child);
                    if (!string.IsNullOrEmpty(leaf))
                        byLower[leaf.ToLowerInvariant()] = child;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                Log($"FindCaseInsensitive: EnumerateFileSystemEntries({current}) failed: {ex.Message}");
                return null;
            }
            if (!byLower.TryGetValue(part.ToLowerInvariant(), out string? next))
                return null;
            current = next;
        }
        // The final component must be a file, so a directory match gives null. An empty name
        // leaves current at basePath, which is a directory, so it also gives null.
        return File.Exists(current) ? current : null;
    }

    /// <summary>
    /// Return the ordered list of absolute paths of all files reachable from
    /// <paramref name="filePath"/> by following <c>GET</c> directives, in
    /// transitive DFS order starting from the file itself.
    /// </summary>
    public List<string> ResolveChain(string filePath, WorkspaceIndex? index = null)
    {
        List<string> result = new List<string>();
        // seen holds canonical paths to stop cycles and repeats, while result keeps each file's
        // path as first reached.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        Walk(filePath);
        return result;

        Program? ParseFile(string fp)
        {
            // Prefers the index's already-parsed tree. Any exception from the index is swallowed,
            // and the file is then read from disk and parsed fresh.
            if (index != null)
            {
                DocumentState? state = null;
                try
                {
                    state = index.EnsureParsed(fp, null);
                }
                catch (Exception)
                {
                    state = null;
                }
                if (state?.Ast != null)
                    return state.Ast;
            }
            string source;
            try
            {
                source = File.ReadAllText(fp);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                Log($"ResolveChain: ReadAllText({fp}) failed: {ex.Message}");
                return null;
            }
            Lexer lexer = new Lexer(source);
            Parser.Parser p = new Parser.Parser(lexer.Tokenize());
            return p.Parse();
        }

        void WalkDirectives(IReadOnlyList<AstNode> nodes, string fp)
        {
            foreach (AstNode d in nodes)
            {
                // Each GET is resolved against the including file's own location. Unresolvable
                // targets are skipped, and directives nested in sections are searched recursively.
                if (d is GetDirective g && !string.IsNullOrEmpty(g.Filename))
                {
                    string? target = Resolve(g.Filename, fp);
                    if (target != null)
                        Walk(target);
                    continue;
                }
                if (d is Section sec)
                    WalkDirectives(sec.Declarations, fp);
            }
        }

        void Walk(string fp)
        {
            string canon = BcplSystem.CanonicalisePath(fp);
            // The file is marked seen before parsing, so a GET cycle from A to B and back to A
            // stops. The file is recorded in result even when it cannot be read.
            if (seen.Contains(canon))
                return;
            seen.Add(canon);
            result.Add(fp);

            Program? program = ParseFile(fp);
            if (program == null)
                return;
            WalkDirectives(program.Declarations, fp);
        }
    }

    /// <summary>
    /// Dropping empty segments makes "/a/b" and "/a/b/" both count as depth 2.
    /// </summary>
    private static string[] SplitParts(string path)
    {
        return path.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="ancestor"/>
    /// or strictly nested beneath it.</summary>
    private static bool IsDescendant(string path, string ancestor)
    {
        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string trimmedAnc =
            ancestor.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator stops /ws/lib from claiming /ws/library. The comparison is
        // ordinal and case-sensitive, and only the primary separator is used after the ancestor.
        if (string.Equals(trimmed, trimmedAnc, StringComparison.Ordinal))
            return true;
        return trimmed.StartsWith(
            trimmedAnc + Path.DirectorySeparatorChar,
            StringComparison.Ordinal);
    }

    private static void Log(string message)
    {
    }
}
