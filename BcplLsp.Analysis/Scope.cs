/*
 * Models named symbols for analysis. Symbol carries a definition's kind, range and optional
 * details. Scope chains symbol tables through Parent so that lookups fall back outward. LocalScope
 * pairs a source range with its own symbol table and an optional parent index.
 */
using BcplLsp.Parser;
using Range = BcplLsp.Parser.Range;

namespace BcplLsp.Analysis;

public sealed record Symbol
{
    public required string Name { get; init; }
    public required SymbolKind Kind { get; init; }
    public required Range Range { get; init; }
    public IReadOnlyList<string> Params { get; init; } = Array.Empty<string>();
    public int? GlobalNumber { get; init; }
    public string? ValueText { get; init; }
    public string Uri { get; init; } = "";
    public Range? DefinitionRange { get; init; }
}

public sealed class Scope
{
    private readonly Dictionary<string, Symbol> _symbols = new();

    public Scope(Scope? parent = null)
    {
        Parent = parent;
    }

    public Scope? Parent { get; }

    public IReadOnlyDictionary<string, Symbol> Symbols => _symbols;

    /// <summary>
    /// A second symbol with the same name in this scope replaces the first; names compare
    /// case-sensitively.
    /// </summary>
    public void Define(Symbol symbol)
    {
        _symbols[symbol.Name] = symbol;
    }

    /// <summary>
    /// Searches innermost first, so an inner definition shadows an outer one of the same name.
    /// </summary>
    public Symbol? Lookup(string name)
    {
        if (_symbols.TryGetValue(name, out var sym))
            return sym;
        return Parent?.Lookup(name);
    }

    /// <summary>
    /// Starts from the outermost scope and overwrites on the way in, so inner symbols win; each
    /// call returns a new dictionary.
    /// </summary>
    public Dictionary<string, Symbol> AllVisible()
    {
        Dictionary<string, Symbol> result;
        if (Parent is not null)
            result = Parent.AllVisible();
        else
            result = new();

        foreach (var kvp in _symbols)
            result[kvp.Key] = kvp.Value;

        return result;
    }
}

public sealed class LocalScope
{
    public required Range Range { get; init; }
    public Dictionary<string, Symbol> Symbols { get; } = new();
    public int? ParentIdx { get; init; }
}
