/*
 * Builds a completion list by offering parser keywords first, then the document's symbols merged
 * with workspace symbols. Keywords that have a `KeywordSnippets` entry carry snippet text, and the
 * rest are bare labels. Workspace symbols are added only when they are of an exportable kind and
 * their name is not already local. Section symbols are never listed, and the detail text shows a
 * function's parameters or a global's number.
 */
using System.Collections.Frozen;
using BcplLsp.Analysis;

namespace BcplLsp.Workspace.Features;

public sealed record CompletionItem
{
    public required string Label { get; init; }
    public required CompletionItemKind Kind { get; init; }
    public string Detail { get; init; } = "";
    public string? InsertText { get; init; }
    public InsertTextFormat InsertTextFormat { get; init; } = InsertTextFormat.PlainText;
}

public sealed record CompletionList
{
    public required IReadOnlyList<CompletionItem> Items { get; init; }
    public bool IsIncomplete { get; init; }
}

public static class Completion
{
    /// <summary>
    /// Only keys that also appear in `Parser.Keywords.Table` are ever offered, because completion
    /// walks that table and looks entries up here. Tab stops use `${n:placeholder}` and `$0` marks
    /// the final cursor.
    /// </summary>
    public static readonly FrozenDictionary<string, (string InsertText, string Detail)> KeywordSnippets =
        new Dictionary<string, (string, string)>
        {
            ["LET"] = ("LET ${1:name}(${2:args}) BE\n$(\n  $0\n$)", "Define a function"),
            ["IF"] = ("IF ${1:condition} THEN\n  $0", "If-then statement"),
            ["TEST"] = ("TEST ${1:condition}\nTHEN $2\nELSE $0", "Test-then-else statement"),
            ["FOR"] = ("FOR ${1:i} = ${2:start} TO ${3:end} DO\n  $0", "For loop"),
            ["WHILE"] = ("WHILE ${1:condition} DO\n  $0", "While loop"),
            ["SWITCHON"] = ("SWITCHON ${1:expr} INTO\n$(\n  CASE ${2:val}: $0\n  ENDCASE\n$)", "Switch statement"),
            ["VALOF"] = ("VALOF\n$(\n  $0\n  RESULTIS ${1:result}\n$)", "Value-of block"),
            ["GLOBAL"] = ("GLOBAL $(\n  ${1:name} : ${2:number}\n$)", "Global declarations"),
            ["MANIFEST"] = ("MANIFEST $(\n  ${1:name} = ${2:value}\n$)", "Manifest constants"),
            ["STATIC"] = ("STATIC $(\n  ${1:name} = ${2:value}\n$)", "Static variables"),
            ["GET"] = ("GET \"${1:libhdr}\"", "Include a file"),
            ["SECTION"] = ("SECTION \"${1:name}\"", "Section declaration"),
        }.ToFrozenDictionary();

    /// <summary>
    /// Any kind missing from this map is shown as `Text` by the lookup in `GetCompletions`.
    /// </summary>
    public static readonly FrozenDictionary<SymbolKind, CompletionItemKind> SymbolKindToCompletion =
        new Dictionary<SymbolKind, CompletionItemKind>
        {
            [SymbolKind.Function] = CompletionItemKind.Function,
            [SymbolKind.Variable] = CompletionItemKind.Variable,
            [SymbolKind.Constant] = CompletionItemKind.Constant,
            [SymbolKind.Global] = CompletionItemKind.Variable,
            [SymbolKind.Static] = CompletionItemKind.Variable,
            [SymbolKind.Parameter] = CompletionItemKind.Variable,
            [SymbolKind.Section] = CompletionItemKind.Module,
        }.ToFrozenDictionary();

    /// <summary>
    /// Only these kinds are taken from other documents; locals such as parameters or statics stay
    /// in their own file.
    /// </summary>
    public static readonly FrozenSet<SymbolKind> WorkspaceExportableKinds = new HashSet<SymbolKind>
    {
        SymbolKind.Global,
        SymbolKind.Constant,
        SymbolKind.Function,
    }.ToFrozenSet();

    public static CompletionList GetCompletions(IReadOnlyList<Symbol> symbols, IReadOnlyList<Symbol>? workspaceSymbols = null)
    {
        var merged = symbols;
        // With a null or empty workspace list, the local list is used as given and no copy is
        // made.
        if (workspaceSymbols is { Count: > 0 })
        {
            var existing = new HashSet<string>();
            foreach (var sym in symbols)
                existing.Add(sym.Name);
            var list = new List<Symbol>(symbols);
            foreach (var sym in workspaceSymbols)
            {
                // A local name shadows a workspace one: a local `x` and a workspace global `x`
                // yield only the local entry.
                if (!existing.Contains(sym.Name) && WorkspaceExportableKinds.Contains(sym.Kind))
                    list.Add(sym);
            }
            merged = list;
        }

        var items = new List<CompletionItem>();

        // Keyword items always precede symbol items, in the table's enumeration order.
        foreach (var kw in Parser.Keywords.Table.Keys)
        {
            if (KeywordSnippets.TryGetValue(kw, out var snip))
            {
                items.Add(new CompletionItem
                {
                    Label = kw,
                    Kind = CompletionItemKind.Keyword,
                    Detail = snip.Detail,
                    InsertText = snip.InsertText,
                    InsertTextFormat = InsertTextFormat.Snippet,
                });
            }
            else
            {
                items.Add(new CompletionItem
                {
                    Label = kw,
                    Kind = CompletionItemKind.Keyword,
                });
            }
        }

        foreach (var sym in merged)
        {
            // Sections are skipped here even though `SymbolKindToCompletion` maps them to
            // `Module`.
            if (sym.Kind is SymbolKind.Section)
                continue;

            var detail = "";
            // A function with params `a` and `b` gets the detail "(a, b)", and a global numbered 5
            // gets ": 5". Other symbols get an empty detail.
            if (sym.Kind is SymbolKind.Function && sym.Params.Count > 0)
                detail = "(" + string.Join(", ", sym.Params) + ")";
            else if (sym.Kind is SymbolKind.Global && sym.GlobalNumber.HasValue)
                detail = $": {sym.GlobalNumber}";

            var kind = SymbolKindToCompletion.GetValueOrDefault(sym.Kind, CompletionItemKind.Text);
            items.Add(new CompletionItem
            {
                Label = sym.Name,
                Kind = kind,
                Detail = detail,
            });
        }

        // Marking the list complete tells the client it may filter this list itself as the user
        // types.
        return new CompletionList { Items = items, IsIncomplete = false };
    }
}
