/*
 * Maps a resolved reference to its symbol's definition location, and returns null when there is no
 * symbol or URI. The range used is `DefinitionRange`, falling back to `Range`.
 */
namespace BcplLsp.Workspace.Features;

public static class Definition
{
    public static Location? GetDefinition(ResolvedReference resolved)
    {
        if (resolved is null)
            return null;

        if (resolved.Symbol is not { } symbol)
            return null;

        if (string.IsNullOrEmpty(symbol.Uri))
            return null;

        var uri = symbol.Uri;
        if (!uri.StartsWith("file://", StringComparison.Ordinal))
        {
            try
            {
                uri = new Uri(Path.GetFullPath(uri)).AbsoluteUri;
            }
            catch (Exception)
            {
            }
        }

        return new Location
        {
            Uri = uri,
            Range = symbol.DefinitionRange ?? symbol.Range,
        };
    }
}
