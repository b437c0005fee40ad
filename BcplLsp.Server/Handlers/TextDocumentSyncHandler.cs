/*
 * Keeps the workspace state in step with the editor's open documents. Opening or changing a
 * document hands its whole text, the URI and the server facade to the workspace state for analysis
 * and publishing. Closing removes the document's stored state, and saving does nothing. The
 * registration asks for full-text sync, which lets the change handler use only the last content
 * change.
 */
using System.Linq;
using BcplLsp.Parser;
using BcplLsp.Workspace;
using MediatR;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;

namespace BcplLsp.Server.Handlers;

internal sealed class TextDocumentSyncHandler : TextDocumentSyncHandlerBase
{
    private readonly ILanguageServerFacade _server;
    private readonly BcplWorkspaceState _state;
    private readonly ILogger<TextDocumentSyncHandler> _logger;

    public TextDocumentSyncHandler(ILanguageServerFacade server, BcplWorkspaceState state,
        ILogger<TextDocumentSyncHandler> logger)
    {
        _server = server;
        _state = state;
        _logger = logger;
    }

    public override TextDocumentAttributes GetTextDocumentAttributes(DocumentUri uri) =>
        new(uri, "bcpl");

    public override Task<Unit> Handle(DidOpenTextDocumentParams request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Opened {File}", Conversion.UriFilename(request.TextDocument.Uri));
        _state.AnalyzeAndPublish(_server, request.TextDocument.Uri, request.TextDocument.Text);
        return Unit.Task;
    }

    public override Task<Unit> Handle(DidChangeTextDocumentParams request, CancellationToken cancellationToken)
    {
        // Under full sync each change carries the entire document, so the last one holds the
        // current text; an empty change list leaves the state untouched.
        var change = request.ContentChanges.LastOrDefault();
        if (change is null) return Unit.Task;
        _state.AnalyzeAndPublish(_server, request.TextDocument.Uri, change.Text);
        return Unit.Task;
    }

    public override Task<Unit> Handle(DidCloseTextDocumentParams request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Closed {File}", Conversion.UriFilename(request.TextDocument.Uri));
        _state.RemoveDocument(request.TextDocument.Uri);
        return Unit.Task;
    }

    public override Task<Unit> Handle(DidSaveTextDocumentParams request, CancellationToken cancellationToken)
        => Unit.Task;

    protected override TextDocumentSyncRegistrationOptions CreateRegistrationOptions(
        TextSynchronizationCapability capability, ClientCapabilities clientCapabilities) => new()
        {
            DocumentSelector = BcplDocumentSelector.Default,
            Change = TextDocumentSyncKind.Full,
            Save = new SaveOptions { IncludeText = false }
        };
}
