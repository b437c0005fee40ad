/*
 * Answers outline requests from the shared workspace state without re-reading the file: it looks
 * up the document's cached symbols by uri, groups them into outline roots with
 * DocumentSymbols.GetDocumentSymbols, converts each root and wraps it as a hierarchical entry.
 * Only the registration selector limits which documents reach the handler.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace.Features;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Document outline (per-file).
/// <para>
/// Powers the editor's Outline view and breadcrumbs. Builds the outline from the
/// already-cached per-file <see cref="BcplLsp.Analysis.Symbol"/> list via
/// <see cref="DocumentSymbols"/> and converts each root to its protocol shape.
/// </para>
/// </summary>
internal sealed class DocumentSymbolHandler : DocumentSymbolHandlerBase
{
    private readonly BcplWorkspaceState _state;

    public DocumentSymbolHandler(BcplWorkspaceState state)
    {
        _state = state;
    }

    public override Task<SymbolInformationOrDocumentSymbolContainer?> Handle(DocumentSymbolParams request, CancellationToken cancellationToken)
    {
        var documentState = _state.GetDocumentState(request.TextDocument.Uri);
        // When the state holds no entry for this uri, an empty container is returned rather than
        // null; unlike the hover and definition handlers, this handler never answers null.
        if (documentState is null)
        {
            return Task.FromResult<SymbolInformationOrDocumentSymbolContainer?>(new SymbolInformationOrDocumentSymbolContainer());
        }

        var roots = DocumentSymbols.GetDocumentSymbols(documentState.Symbols);
        // The list is sized to the number of roots, and each root becomes one DocumentSymbol-form
        // entry rather than a flat SymbolInformation.
        var topLevel = new List<SymbolInformationOrDocumentSymbol>(roots.Count);
        foreach (var root in roots)
        {
            topLevel.Add(new SymbolInformationOrDocumentSymbol(Conversion.ToLsp(root)));
        }

        return Task.FromResult<SymbolInformationOrDocumentSymbolContainer?>(new SymbolInformationOrDocumentSymbolContainer(topLevel));
    }

    /// <summary>
    /// The client capabilities are not consulted; only the document selector is set.
    /// </summary>
    protected override DocumentSymbolRegistrationOptions CreateRegistrationOptions(DocumentSymbolCapability capability, ClientCapabilities clientCapabilities)
    {
        return new DocumentSymbolRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
        };
    }
}
