using BcplLsp.Workspace;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace.Features;

/// <summary>LSP symbol kind (subset relevant to BCPL).</summary>
public enum DocumentSymbolKind
{
    /// <summary>A function definition.</summary>
    Function,
    /// <summary>A variable, parameter, or label.</summary>
    Variable,
    /// <summary>A manifest constant.</summary>
    Constant,
    /// <summary>A module-level grouping (used for globals).</summary>
    Module,
}
