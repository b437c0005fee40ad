/*
 * Answers find-references requests by turning the document uri into a file path and passing the
 * cursor's zero-based line and character, the client's include-declaration flag and the
 * cancellation token to ReferenceFinder, which searches with the loaded scope and index together.
 * The workspace locations it returns are converted one by one into protocol locations in the same
 * order.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace;
using BcplLsp.Workspace.Features;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Find all references.
/// <para>
/// Given a cursor position, collects the references to the symbol there through
/// <see cref="ReferenceFinder.FindReferences"/> across the workspace.
/// Honours <see cref="ReferenceContext.IncludeDeclaration"/> from the client.
/// </para>
/// </summary>
internal sealed class ReferencesHandler : ReferencesHandlerBase
{
    private readonly BcplWorkspaceState _state;

    public ReferencesHandler(BcplWorkspaceState state)
    {
        _state = state;
    }

    public override Task<LocationContainer?> Handle(ReferenceParams request, CancellationToken cancellationToken)
    {
        var services = _state.Services;
        // Both early exits return an empty container rather than null, so a missing workspace or a
        // uri with no file path reaches the client as zero references.
        if (services is null) return Task.FromResult<LocationContainer?>(new LocationContainer());

        var path = Conversion.ToFsPath(request.TextDocument.Uri);
        if (path is null) return Task.FromResult<LocationContainer?>(new LocationContainer());

        var includeDeclaration = request.Context.IncludeDeclaration;
        var workspaceLocations = ReferenceFinder.FindReferences(
            services.Scope,
            services.Index,
            path,
            request.Position.Line,
            request.Position.Character,
            includeDeclaration,
            cancellationToken);

        // Capacity matches the finder's count, since each workspace location maps to exactly one
        // protocol location.
        var locations = new List<OmniSharp.Extensions.LanguageServer.Protocol.Models.Location>(workspaceLocations.Count);
        foreach (var location in workspaceLocations)
        {
            locations.Add(Conversion.ToLsp(location));
        }

        return Task.FromResult<LocationContainer?>(new LocationContainer(locations));
    }

    /// <summary>
    /// Registers for BCPL documents only; the capability arguments are ignored.
    /// </summary>
    protected override ReferenceRegistrationOptions CreateRegistrationOptions(ReferenceCapability capability, ClientCapabilities clientCapabilities)
    {
        return new ReferenceRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
        };
    }
}
