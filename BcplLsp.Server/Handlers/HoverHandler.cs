/*
 * Answers hover requests by turning the document uri into a file-system path, asking the shared
 * scope resolver what sits at the zero-based line and character, and handing that result to the
 * workspace hover feature, which supplies the markdown and the span to highlight. Each request is
 * logged at information level with the file name, position and resolved symbol name. Null is
 * returned when no scope is loaded, the uri has no file path, or the feature yields no hover, and
 * the client then shows nothing.
 */
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace.Features;
using Hover = OmniSharp.Extensions.LanguageServer.Protocol.Models.Hover;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Hover markdown for every supported symbol site.
/// <para>
/// Resolves the symbol (or import-site reference) at the cursor via
/// <see cref="BcplLsp.Workspace.ScopeResolver.ResolveAt(string, int, int)"/>, then delegates markdown
/// formatting to <see cref="BcplLsp.Workspace.Features.Hover.GetHover(BcplLsp.Workspace.ResolvedReference)"/>.
/// </para>
/// </summary>
internal sealed class HoverHandler : HoverHandlerBase
{
    private readonly BcplWorkspaceState _state;
    private readonly ILogger<HoverHandler> _logger;

    public HoverHandler(BcplWorkspaceState state, ILogger<HoverHandler> logger)
    {
        _state = state;
        _logger = logger;
    }

    public override Task<Hover?> Handle(HoverParams request, CancellationToken cancellationToken)
    {
        var scope = _state.Scope;
        // Scope is read once into a local, so the null check and the ResolveAt call below use the
        // same instance.
        if (scope is null) return Task.FromResult<Hover?>(null);

        var path = Conversion.ToFsPath(request.TextDocument.Uri);
        if (path is null) return Task.FromResult<Hover?>(null);

        var line = request.Position.Line;
        var col = request.Position.Character;
        // The result may be null and is still passed on; the null check is made on GetHover's
        // output instead.
        var resolved = scope.ResolveAt(path, line, col);

        // A miss logs "?" as the symbol name, so requests that resolve to nothing are still
        // recorded with their position.
        _logger.LogInformation(
            "Hover: {File}:{Line}:{Col} \u2192 {Symbol}",
            Conversion.UriFilename(request.TextDocument.Uri),
            line,
            col,
            resolved?.Symbol?.Name ?? "?");

        var hoverData = BcplLsp.Workspace.Features.Hover.GetHover(resolved);
        if (hoverData is null) return Task.FromResult<Hover?>(null);

        // The range comes from the hover data, so the reported span is the one the feature chose
        // rather than the cursor position alone.
        return Task.FromResult<Hover?>(new Hover
        {
            Contents = new MarkedStringsOrMarkupContent(new MarkupContent
            {
                Kind = MarkupKind.Markdown,
                Value = hoverData.Markdown,
            }),
            Range = Conversion.ToLsp(hoverData.Range),
        });
    }

    protected override HoverRegistrationOptions CreateRegistrationOptions(HoverCapability capability, ClientCapabilities clientCapabilities)
    {
        return new HoverRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
        };
    }
}
