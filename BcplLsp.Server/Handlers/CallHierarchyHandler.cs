/*
 * Serves the three call hierarchy requests. Each handler takes the shared workspace services from
 * BcplWorkspaceState, asks CallHierarchyFeature for the answer and converts the result to protocol
 * types through Conversion. Prepare maps a document position to at most one item. The client then
 * sends that item back, and the incoming and outgoing handlers look up its calls by name alone.
 */
using System.Threading;
using System.Threading.Tasks;

using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

using BcplLsp.Workspace.Features;

using CallHierarchyItem = OmniSharp.Extensions.LanguageServer.Protocol.Models.CallHierarchyItem;

namespace BcplLsp.Server.Handlers;

internal sealed class CallHierarchyPrepareHandler : CallHierarchyPrepareHandlerBase
{
    private readonly BcplWorkspaceState _state;
    public CallHierarchyPrepareHandler(BcplWorkspaceState state) => _state = state;

    public override Task<Container<CallHierarchyItem>?> Handle(
        CallHierarchyPrepareParams request, CancellationToken cancellationToken)
    {
        var s = _state.Services;
        // Services is read once into a local, so the null check and later uses see the same
        // instance. With no services there is nothing to query, and the reply is null rather than
        // an empty list.
        if (s is null) return Task.FromResult<Container<CallHierarchyItem>?>(null);
        var fsPath = Conversion.ToFsPath(request.TextDocument.Uri);
        // A URI that Conversion cannot turn into a file system path also gets a null reply.
        if (fsPath is null) return Task.FromResult<Container<CallHierarchyItem>?>(null);
        var item = CallHierarchyFeature.Prepare(s.Scope, s.Index, fsPath, request.Position.Line, request.Position.Character);
        // When Prepare finds no item at the position the reply is null; otherwise it is a
        // one-element container.
        if (item is null) return Task.FromResult<Container<CallHierarchyItem>?>(null);
        var lspItem = Conversion.ToLsp(item);
        return Task.FromResult<Container<CallHierarchyItem>?>(new Container<CallHierarchyItem>(lspItem));
    }

    protected override CallHierarchyRegistrationOptions CreateRegistrationOptions(
        CallHierarchyCapability capability, ClientCapabilities clientCapabilities)
        => new() { DocumentSelector = BcplDocumentSelector.Default };
}

internal sealed class CallHierarchyIncomingHandler : CallHierarchyIncomingHandlerBase
{
    private readonly BcplWorkspaceState _state;
    public CallHierarchyIncomingHandler(BcplWorkspaceState state) => _state = state;

    public override Task<Container<CallHierarchyIncomingCall>?> Handle(
        CallHierarchyIncomingCallsParams request, CancellationToken cancellationToken)
    {
        var s = _state.Services;
        if (s is null) return Task.FromResult<Container<CallHierarchyIncomingCall>?>(null);
        // Only the item's name reaches the feature, so its URI and range play no part in the
        // lookup; the cancellation token is passed on.
        var calls = CallHierarchyFeature.IncomingCalls(s.Graph, s.Scope, s.Index, request.Item.Name, cancellationToken);
        // Each call maps to one protocol entry, hence the capacity; no calls gives an empty
        // container, not null.
        var result = new List<CallHierarchyIncomingCall>(calls.Count);
        foreach (var c in calls) result.Add(Conversion.ToLsp(c));
        return Task.FromResult<Container<CallHierarchyIncomingCall>?>(new Container<CallHierarchyIncomingCall>(result));
    }
}

internal sealed class CallHierarchyOutgoingHandler : CallHierarchyOutgoingHandlerBase
{
    private readonly BcplWorkspaceState _state;
    public CallHierarchyOutgoingHandler(BcplWorkspaceState state) => _state = state;

    public override Task<Container<CallHierarchyOutgoingCall>?> Handle(
        CallHierarchyOutgoingCallsParams request, CancellationToken cancellationToken)
    {
        var s = _state.Services;
        if (s is null) return Task.FromResult<Container<CallHierarchyOutgoingCall>?>(null);
        var calls = CallHierarchyFeature.OutgoingCalls(s.Graph, s.Scope, s.Index, request.Item.Name, cancellationToken);
        var result = new List<CallHierarchyOutgoingCall>(calls.Count);
        foreach (var c in calls) result.Add(Conversion.ToLsp(c));
        return Task.FromResult<Container<CallHierarchyOutgoingCall>?>(new Container<CallHierarchyOutgoingCall>(result));
    }
}
