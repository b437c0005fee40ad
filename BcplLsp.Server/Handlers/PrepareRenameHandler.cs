/*
 * Answers the prepare-rename request with the range of the name under the cursor, or null so the
 * client refuses the rename. It reads the scope from the shared workspace state, converts the
 * document URI to a file path, and leaves the lookup to Features.Rename.PrepareRename.
 */
using BcplLsp.Workspace;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server.Handlers;

internal sealed class PrepareRenameHandler : PrepareRenameHandlerBase
{
    private readonly BcplWorkspaceState _state;

    public PrepareRenameHandler(BcplWorkspaceState state) => _state = state;

    public override Task<RangeOrPlaceholderRange?> Handle(PrepareRenameParams request,
        CancellationToken cancellationToken)
    {
        var scope = _state.Scope;
        // Without a scope in the workspace state nothing can be resolved, so the reply is null.
        if (scope is null) return Task.FromResult<RangeOrPlaceholderRange?>(null);

        var file = Conversion.ToFsPath(request.TextDocument.Uri);
        if (file is null) return Task.FromResult<RangeOrPlaceholderRange?>(null);

        var range = Features.Rename.PrepareRename(scope, file, request.Position.Line, request.Position.Character);
        if (range is null) return Task.FromResult<RangeOrPlaceholderRange?>(null);

        return Task.FromResult<RangeOrPlaceholderRange?>(new RangeOrPlaceholderRange(Conversion.ToLsp(range.Value)));
    }

    /// <summary>
    /// PrepareProvider = true makes the client ask this handler before sending the rename itself.
    /// </summary>
    protected override RenameRegistrationOptions CreateRegistrationOptions(RenameCapability capability,
        ClientCapabilities clientCapabilities) =>
        new()
        {
            DocumentSelector = BcplDocumentSelector.Default,
            PrepareProvider = true
        };
}
