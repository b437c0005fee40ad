using BcplLsp.Analysis;
using BcplLsp.Parser;
using Analysis = BcplLsp.Analysis;

namespace BcplLsp.Workspace.Features;

/// <summary>LSP completion item kind.</summary>
public enum CompletionItemKind
{
    /// <summary>BCPL keyword.</summary>
    Keyword,
    /// <summary>User-defined function.</summary>
    Function,
    /// <summary>Local variable, parameter, or label.</summary>
    Variable,
    /// <summary>Manifest or named constant.</summary>
    Constant,
    /// <summary>Module/file global declared with <c>GLOBAL { name: N }</c>.</summary>
    Module,
    /// <summary>Built-in library function.</summary>
    Text,
}

/// <summary>How to insert a completion item's text.</summary>
public enum InsertTextFormat
{
    /// <summary>Simple text insertion.</summary>
    PlainText,
    /// <summary>LSP snippet format (with tab stops and placeholders).</summary>
    Snippet,
}
