using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace.Features;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// InlayHint. Delegates to <see cref="InlayHints"/> for the hints inside
/// the client's visible range and converts each one to its protocol shape.
/// </summary>
internal sealed class InlayHintHandler : InlayHintsHandlerBase
{
    private readonly BcplWorkspaceState _state;
    private readonly ILogger<InlayHintHandler> _logger;

    public InlayHintHandler(BcplWorkspaceState state, ILogger<InlayHintHandler> logger)
    {
        _state = state;
        _logger = logger;
    }

    /// <inheritdoc />
    public override Task<InlayHintContainer?> Handle(InlayHintParams request, CancellationToken cancellationToken)
    {
        var services = _state.Services;
        // Unlike the lens and reference handlers, this one answers null rather than an empty
        // container when the workspace or path is missing.
        if (services is null) return Task.FromResult<InlayHintContainer?>(null);

        var path = Conversion.ToFsPath(request.TextDocument.Uri);
        if (path is null) return Task.FromResult<InlayHintContainer?>(null);

        // The client's visible range is copied field by field into the parser's Range so only
        // hints inside it are computed.
        var visibleRange = new BcplLsp.Parser.Range(
            request.Range.Start.Line,
            request.Range.Start.Character,
            request.Range.End.Line,
            request.Range.End.Character);

        // The token is passed through so a long computation can stop when the client scrolls away.
        var hints = InlayHints.Compute(services.Scope, services.Index, path, visibleRange, cancellationToken);
        var lspHints = new List<InlayHint>(hints.Count);
        foreach (var hint in hints)
        {
            lspHints.Add(Conversion.ToLsp(hint));
        }

        _logger.LogDebug(
            "InlayHints: {Count} hints for {Path}",
            lspHints.Count,
            path);
        return Task.FromResult<InlayHintContainer?>(new InlayHintContainer(lspHints));
    }

    /// <inheritdoc />
    public override Task<InlayHint?> Handle(InlayHint request, CancellationToken cancellationToken)
    {
        // Inline hints are fully populated by the initial request; resolve simply
        // acknowledges.
        return Task.FromResult<InlayHint?>(request);
    }

    /// <inheritdoc />
    protected override InlayHintRegistrationOptions CreateRegistrationOptions(InlayHintClientCapabilities capability, ClientCapabilities clientCapabilities)
    {
        return new InlayHintRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
            // Resolve is left false — every hint is fully populated in the initial
            // response.
            ResolveProvider = false,
        };
    }
}
