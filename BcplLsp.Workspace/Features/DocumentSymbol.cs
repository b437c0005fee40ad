/*
 * Turns the analyzer's symbols for one document into flat outline entries for the editor.
 * GetDocumentSymbols walks the input once, in order, drops some symbols, builds a short detail
 * string and maps each kind through KindMap. The result keeps the input order and has no nesting.
 */
using System.Collections.Frozen;
using BcplLsp.Analysis;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Workspace.Features;

public sealed record DocumentSymbol
{
    public required string Name { get; init; }
    public required DocumentSymbolKind Kind { get; init; }
    public required Range Range { get; init; }
    public required Range SelectionRange { get; init; }
    public string Detail { get; init; } = "";
}

public static class DocumentSymbols
{
    /// <summary>
    /// Global, Static and Parameter all show as variables and Section as a module, the same mapping
    /// completion uses.
    /// </summary>
    public static readonly FrozenDictionary<SymbolKind, DocumentSymbolKind> KindMap =
        new Dictionary<SymbolKind, DocumentSymbolKind>
        {
            [SymbolKind.Function] = DocumentSymbolKind.Function,
            [SymbolKind.Variable] = DocumentSymbolKind.Variable,
            [SymbolKind.Constant] = DocumentSymbolKind.Constant,
            [SymbolKind.Global] = DocumentSymbolKind.Variable,
            [SymbolKind.Static] = DocumentSymbolKind.Variable,
            [SymbolKind.Parameter] = DocumentSymbolKind.Variable,
            [SymbolKind.Section] = DocumentSymbolKind.Module,
        }.ToFrozenDictionary();

    public static IReadOnlyList<DocumentSymbol> GetDocumentSymbols(IReadOnlyList<Symbol> symbols)
    {
        var result = new List<DocumentSymbol>();
        foreach (var sym in symbols)
        {
            // Formal parameters are left out of the outline; they already appear in their
            // function's detail.
            if (sym.Kind is SymbolKind.Parameter)
                continue;

            // A symbol with an empty name is skipped, since the outline has no label to show for
            // it.
            if (string.IsNullOrEmpty(sym.Name))
                continue;

            var detail = "";
            // For example, a function with params x and y gets "(x, y)" and a global at slot 7
            // gets ": 7". A function with no params, a global with no number and every other kind
            // keep the empty detail.
            if (sym.Kind is SymbolKind.Function && sym.Params.Count > 0)
                detail = "(" + string.Join(", ", sym.Params) + ")";
            else if (sym.Kind is SymbolKind.Global && sym.GlobalNumber.HasValue)
                detail = $": {sym.GlobalNumber}";

            // Kinds missing from KindMap appear as variables instead of failing.
            var kind = KindMap.GetValueOrDefault(sym.Kind, DocumentSymbolKind.Variable);
            // Range and SelectionRange both take sym.Range, so choosing an entry selects the same
            // span the outline reports.
            result.Add(new DocumentSymbol
            {
                Name = sym.Name,
                Kind = kind,
                Range = sym.Range,
                SelectionRange = sym.Range,
                Detail = detail,
            });
        }

        return result;
    }
}
