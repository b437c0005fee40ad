/*
 * Answers workspace-wide symbol searches by running the query against the shared symbol index and
 * converting each hit to the protocol form.
 */
using System.Collections.Generic;
using BcplLsp.Workspace;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace BcplLsp.Server.Handlers;

internal sealed class WorkspaceSymbolHandler : WorkspaceSymbolsHandlerBase
{
    private readonly BcplWorkspaceState _state;

    public WorkspaceSymbolHandler(BcplWorkspaceState state) => _state = state;

    public override Task<Container<WorkspaceSymbol>?> Handle(WorkspaceSymbolParams request,
        CancellationToken cancellationToken)
    {
        var index = _state.Index;
        if (index is null)
            return Task.FromResult<Container<WorkspaceSymbol>?>(new Container<WorkspaceSymbol>());

        // A null query is treated as empty and still passed on to the search.
        var query = request.Query ?? "";
        var items = Features.WorkspaceSymbols.Search(index, query, cancellationToken);
        var lsp = new List<WorkspaceSymbol>(items.Count);
        foreach (var item in items)
            lsp.Add(Conversion.ToLsp(item));
        return Task.FromResult<Container<WorkspaceSymbol>?>(new Container<WorkspaceSymbol>(lsp));
    }

    protected override WorkspaceSymbolRegistrationOptions CreateRegistrationOptions(
        WorkspaceSymbolCapability capability, ClientCapabilities clientCapabilities) => new();
}
