using BcplLsp.Workspace;

namespace BcplLsp.Tests;

/// <summary>Writes a folder of files for a test and builds the workspace services over it.</summary>
public static class TempTree
{
    public static string Make(params (string Path, string Text)[] files)
    {
        var root = Directory.CreateTempSubdirectory("bcpl-tree").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    /// <summary>The index and scope resolver joined as the server joins them on initialize.</summary>
    public static (WorkspaceIndex Index, ScopeResolver Scope) Services(string root)
    {
        var index = new WorkspaceIndex(root);
        index.Discover();
        var resolver = new GetResolver();
        resolver.DetectSystems(root);
        index.SetGetResolver(resolver);
        return (index, new ScopeResolver(index, resolver));
    }
}
