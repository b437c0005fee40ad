using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Analysis;
using BcplLsp.Workspace.Features;
using CompletionItem = OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItem;
using CompletionList = OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionList;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Workspace-wide completion.
/// <para>
/// Offers the symbols of the current file together with the symbols of the
/// workspace index.
/// </para>
/// </summary>
internal sealed class CompletionHandler : CompletionHandlerBase
{
    private readonly BcplWorkspaceState _state;

    public CompletionHandler(BcplWorkspaceState state)
    {
        _state = state;
    }

    public override Task<CompletionList?> Handle(CompletionParams request, CancellationToken cancellationToken)
    {
        // Only files with a file-system path get completions; the check happens before any state
        // lookup.
        if (Conversion.ToFsPath(request.TextDocument.Uri) is null)
        {
            // Empty list keeps the client happy when the file isn't on
            // disk (virtual doc, untracked). Returns no completions.
            return Task.FromResult<CompletionList?>(new CompletionList());
        }

        var documentState = _state.GetDocumentState(request.TextDocument.Uri);
        // A document with no cached state still gets workspace completions, using an empty local
        // symbol list.
        var fileLocalSymbols = documentState?.Symbols ?? Array.Empty<Symbol>();
        // Index may be null before the workspace loads; Completion.GetCompletions is given null in
        // that case.
        var workspaceSymbols = _state.Index?.AllSymbols();

        var coreList = Completion.GetCompletions(fileLocalSymbols, workspaceSymbols);

        // Wire shape: carry Label/Kind/Detail/InsertText/InsertTextFormat.
        var items = new List<CompletionItem>(coreList.Items.Count);
        foreach (var item in coreList.Items)
        {
            var wire = new CompletionItem
            {
                Label = item.Label,
                Kind = Conversion.ToLsp(item.Kind),
                Detail = item.Detail,
                InsertText = item.InsertText,
                InsertTextFormat = Conversion.ToLsp(item.InsertTextFormat),
            };
            items.Add(wire);
        }

        // IsIncomplete is passed through, so the client asks again when the core list says it is
        // partial.
        var response = new CompletionList(items, coreList.IsIncomplete);
        return Task.FromResult<CompletionList?>(response);
    }

    public override Task<CompletionItem> Handle(CompletionItem request, CancellationToken cancellationToken)
    {
        // Completion items are fully populated in the initial list; resolve simply acknowledges.
        return Task.FromResult(request);
    }

    protected override CompletionRegistrationOptions CreateRegistrationOptions(CompletionCapability capability, ClientCapabilities clientCapabilities)
    {
        return new CompletionRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
            TriggerCharacters = new Container<string>("."),
        };
    }
}
