/*
 * Holds a BCPL system's root and GDir paths and the root made absolute, keeping the path unchanged
 * when GetFullPath rejects it.
 */
namespace BcplLsp.Workspace;

public sealed class BcplSystem
{
    public BcplSystem(string root, string gDir)
    {
        Root = root;
        GDir = gDir;
        ResolvedRoot = CanonicalisePath(root);
    }

    public string Root { get; }
    public string GDir { get; }
    public string ResolvedRoot { get; }

    internal static string CanonicalisePath(string path)
    {
        try { return System.IO.Path.GetFullPath(path); }
        catch (System.Exception) { return path; }
    }
}
