/*
 * Builds the Markdown shown when hovering over a resolved name. GetHover turns a resolved
 * reference into a HoverInfo. FormatHover picks blocks by the symbol's kind, usually a fenced bcpl
 * code line followed by a short label, and joins them.
 */
using System.Text;
using BcplLsp.Analysis;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Workspace.Features;

public sealed record HoverInfo
{
    public required string Markdown { get; init; }
    public required Range Range { get; init; }
}

public static class Hover
{
    private static string UriFilename(string uri)
    {
        var slash = uri.LastIndexOf('/');
        return slash < 0 ? uri : uri[(slash + 1)..];
    }

    public static string FormatHover(Symbol sym)
    {
        var lines = new List<string>();

        switch (sym.Kind)
        {
            case SymbolKind.Function:
            {
                var code = new StringBuilder();
                code.Append("LET ");
                code.Append(sym.Name);
                if (sym.Params.Count > 0)
                {
                    code.Append('(');
                    code.Append(string.Join(", ", sym.Params));
                    code.Append(')');
                }
                // The function body is not shown, so " = ..." stands in for it; a function without
                // params is shown with no parentheses.
                code.Append(" = ...");
                lines.Add($"```bcpl\n{code}\n```");
                // A function with a slot number gets a second block, such as "GLOBAL slot: 3".
                if (sym.GlobalNumber.HasValue)
                    lines.Add($"GLOBAL slot: {sym.GlobalNumber}");
                break;
            }

            case SymbolKind.Constant:
                // A constant SIZE with value text 100 shows "SIZE = 100"; without value text only
                // the name appears, and both get the MANIFEST label.
                if (sym.ValueText is not null)
                    lines.Add($"```bcpl\n{sym.Name} = {sym.ValueText}\n```");
                else
                    lines.Add($"```bcpl\n{sym.Name}\n```");
                lines.Add("MANIFEST constant");
                break;

            case SymbolKind.Global:
            {
                // A global without a slot number is shown as "name : ?".
                var numStr = sym.GlobalNumber.HasValue ? $"{sym.GlobalNumber.Value}" : "?";
                lines.Add($"```bcpl\n{sym.Name} : {numStr}\n```");
                lines.Add("GLOBAL entry");
                // Only globals name their defining file; a null or empty Uri leaves that line out.
                if (!string.IsNullOrEmpty(sym.Uri))
                    lines.Add("Defined in `" + UriFilename(sym.Uri) + "`");
                break;
            }

            case SymbolKind.Static:
                lines.Add($"```bcpl\n{sym.Name}\n```");
                lines.Add("STATIC variable");
                break;

            case SymbolKind.Parameter:
                lines.Add($"```bcpl\n{sym.Name}\n```");
                lines.Add("Parameter");
                break;

            case SymbolKind.Variable:
                lines.Add($"```bcpl\n{sym.Name}\n```");
                lines.Add("Local variable");
                break;

            // A section gets only its quoted name in code, with no label block.
            case SymbolKind.Section:
                lines.Add($"```bcpl\nSECTION \"{sym.Name}\"\n```");
                break;

            // Kinds not handled above show just the name as inline code.
            default:
                lines.Add($"`{sym.Name}`");
                break;
        }

        // Blocks are joined with blank lines so that each one renders as its own Markdown
        // paragraph.
        return string.Join("\n\n", lines);
    }

    public static HoverInfo? GetHover(ResolvedReference resolved)
    {
        if (resolved is null)
            return null;
        // A reference that resolved to no symbol gives null rather than an empty hover.
        if (resolved.Symbol is not { } symbol)
            return null;

        // The range is the reference's, not the symbol's definition, so the hover attaches to the
        // referencing occurrence.
        return new HoverInfo
        {
            Markdown = FormatHover(symbol),
            Range = resolved.Reference.Range,
        };
    }
}
