using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace.Features;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Jump to definition.
/// <para>
/// Resolves the reference at the client's cursor via
/// <see cref="BcplLsp.Workspace.ScopeResolver.ResolveAt(string, int, int)"/> and returns the
/// location that <see cref="Definition.GetDefinition(BcplLsp.Workspace.ResolvedReference)"/>
/// yields for it.
/// </para>
/// <para>
/// When no workspace is loaded, the file has no path, or nothing resolves, the
/// handler returns <see langword="null"/>, which the client interprets as "no
/// definition."
/// </para>
/// </summary>
internal sealed class DefinitionHandler : IDefinitionHandler
{
    private readonly BcplWorkspaceState _state;

    public DefinitionHandler(BcplWorkspaceState state)
    {
        _state = state;
    }

    public Task<LocationOrLocationLinks?> Handle(DefinitionParams request, CancellationToken cancellationToken)
    {
        var scope = _state.Scope;
        // Null, not an empty list, is the "no definition" answer while no workspace scope exists.
        if (scope is null) return Task.FromResult<LocationOrLocationLinks?>(null);

        var path = Conversion.ToFsPath(request.TextDocument.Uri);
        if (path is null) return Task.FromResult<LocationOrLocationLinks?>(null);

        // Protocol positions are zero-based, as ResolveAt takes them.
        var resolved = scope.ResolveAt(path, request.Position.Line, request.Position.Character);
        var result = Definition.GetDefinition(resolved);
        if (result is null) return Task.FromResult<LocationOrLocationLinks?>(null);

        // Wire shape: LocationOrLocationLinks → LocationOrLocationLink[] → Location.
        var link = new LocationOrLocationLink(Conversion.ToLsp(result));
        return Task.FromResult<LocationOrLocationLinks?>(new LocationOrLocationLinks(link));
    }

    public DefinitionRegistrationOptions GetRegistrationOptions(DefinitionCapability capability, ClientCapabilities clientCapabilities)
    {
        return new DefinitionRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
        };
    }
}
