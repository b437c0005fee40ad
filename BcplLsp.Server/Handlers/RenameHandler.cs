/*
 * Turns a position and a new name into a workspace edit. Scope and index come from one services
 * object of the shared workspace state and go to Features.Rename.ComputeRenameEdits with the path,
 * position, name and cancellation token. Any missing piece or a null result gives a null reply.
 */
using BcplLsp.Workspace;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server.Handlers;

internal sealed class RenameHandler : IRenameHandler
{
    private readonly BcplWorkspaceState _state;

    public RenameHandler(BcplWorkspaceState state) => _state = state;

    public Task<WorkspaceEdit?> Handle(RenameParams request, CancellationToken cancellationToken)
    {
        var services = _state.Services;
        // Both Scope and Index are read off this one Services object, so they stay paired.
        if (services is null) return Task.FromResult<WorkspaceEdit?>(null);

        var file = Conversion.ToFsPath(request.TextDocument.Uri);
        if (file is null) return Task.FromResult<WorkspaceEdit?>(null);

        var result = Features.Rename.ComputeRenameEdits(
            services.Scope, services.Index, file,
            request.Position.Line, request.Position.Character,
            request.NewName,
            cancellationToken);
        if (result is null) return Task.FromResult<WorkspaceEdit?>(null);

        return Task.FromResult<WorkspaceEdit?>(Conversion.ToLsp(result));
    }

    /// <summary>
    /// These are the same options as the prepare-rename handler's, so both rename registrations
    /// advertise the prepare step.
    /// </summary>
    public RenameRegistrationOptions GetRegistrationOptions(
        OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities.RenameCapability capability,
        OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities.ClientCapabilities clientCapabilities) =>
        new()
        {
            DocumentSelector = BcplDocumentSelector.Default,
            PrepareProvider = true
        };
}
