using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using BcplLsp.Workspace.Features;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// CodeLens (forward + resolve).
/// <para>
/// <see cref="Handle(CodeLensParams, CancellationToken)"/> is the forward direction:
/// the client sends a <see cref="CodeLensParams"/> for every open document, and the server responds
/// with the full list of lenses (with <see cref="CodeLens.Data"/> set so the client can round-trip
/// them back to the server for resolution).
/// </para>
/// <para>
/// <see cref="Handle(CodeLens, CancellationToken)"/> is the reverse direction. The client sends back
/// the lens it received from <see cref="Handle(CodeLensParams, CancellationToken)"/>; the handler
/// reads the uri, name, kind and slot from the lens data, counts matching references, and returns
/// a copy of the lens with its <see cref="CodeLens.Command"/> populated.
/// </para>
/// </summary>
internal sealed class CodeLensHandler : CodeLensHandlerBase
{
    /// <summary>
    /// The client is expected to register a command under this exact name; lenses carry it as
    /// Command.Name, so renaming it here alone leaves clicks unhandled.
    /// </summary>
    private const string ShowReferencesCommand = "bcpl-lsp.showReferences";

    private readonly BcplWorkspaceState _state;
    private readonly ILogger<CodeLensHandler> _logger;

    public CodeLensHandler(BcplWorkspaceState state, ILogger<CodeLensHandler> logger)
    {
        _state = state;
        _logger = logger;
    }

    /// <inheritdoc />
    public override Task<CodeLensContainer?> Handle(CodeLensParams request, CancellationToken cancellationToken)
    {
        var services = _state.Services;
        // An empty container rather than null, so the client gets "no lenses" before the workspace
        // has loaded.
        if (services is null) return Task.FromResult<CodeLensContainer?>(new CodeLensContainer());

        var path = Conversion.ToFsPath(request.TextDocument.Uri);
        if (path is null) return Task.FromResult<CodeLensContainer?>(new CodeLensContainer());

        // Lenses come back without a command; the count is filled in later by the resolve handler,
        // which relies on the data set by Conversion.ToLsp.
        var lenses = CodeLensFeature.Compute(services.Scope, path, cancellationToken);
        var lspLenses = new List<CodeLens>(lenses.Count);
        foreach (var lens in lenses)
        {
            lspLenses.Add(Conversion.ToLsp(lens, request.TextDocument.Uri));
        }

        _logger.LogDebug(
            "CodeLens: {Count} lenses for {Path}",
            lspLenses.Count,
            path);
        return Task.FromResult<CodeLensContainer?>(new CodeLensContainer(lspLenses));
    }

    /// <inheritdoc />
    public override Task<CodeLens?> Handle(CodeLens request, CancellationToken cancellationToken)
    {
        var services = _state.Services;
        // Lenses whose data is missing or not a JSON object still resolve, to an inert "0
        // references" title instead of an error.
        if (services is null || request.Data is not JObject data)
        {
            return Task.FromResult<CodeLens?>(WithUnclickableLens(request));
        }

        var uriString = data.Value<string>("uri");
        var name = data.Value<string>("name");
        // Kind and slot are read as nullable ints so that an absent key yields null instead of
        // throwing; kind is required, slot may stay null.
        var kindValue = data.Value<int?>("kind");
        var slotValue = data.Value<int?>("slot");

        if (uriString is null || name is null || kindValue is null)
        {
            return Task.FromResult<CodeLens?>(WithUnclickableLens(request));
        }

        var uri = DocumentUri.Parse(uriString);
        var path = Conversion.ToFsPath(uri);
        if (path is null) return Task.FromResult<CodeLens?>(WithUnclickableLens(request));

        // The integer is cast straight to the analysis SymbolKind, so its numbering must match
        // what the forward pass wrote into the lens data.
        var kind = (BcplLsp.Analysis.SymbolKind)kindValue.Value;
        var resolution = CodeLensFeature.ResolveReferenceCount(
            services.Scope,
            services.Index,
            path,
            name,
            kind,
            slotValue,
            cancellationToken);

        var locations = new List<OmniSharp.Extensions.LanguageServer.Protocol.Models.Location>(resolution.Locations.Count);
        foreach (var workspaceLocation in resolution.Locations)
        {
            locations.Add(Conversion.ToLsp(workspaceLocation));
        }

        // A copy with only Command replaced keeps the range and data the client sent.
        var resolved = request with
        {
            Command = MakeShowReferencesCommand(uri, request.Range, resolution.Count, locations),
        };
        return Task.FromResult<CodeLens?>(resolved);
    }

    /// <summary>
    /// An empty command name gives a title the client shows but cannot run.
    /// </summary>
    private static CodeLens WithUnclickableLens(CodeLens request)
    {
        return request with
        {
            Command = new Command
            {
                Title = "0 references",
                Name = string.Empty,
            },
        };
    }

    /// <summary>
    /// Build the show-references command that clicking a CodeLens triggers.
    /// Arguments are <c>[documentUri, position, locations]</c>.
    /// </summary>
    private static Command MakeShowReferencesCommand(
        DocumentUri uri,
        OmniSharp.Extensions.LanguageServer.Protocol.Models.Range range,
        int count,
        IReadOnlyList<OmniSharp.Extensions.LanguageServer.Protocol.Models.Location> locations)
    {
        // Singular only for exactly one; zero and larger counts get the plural, e.g. 0 gives "0
        // references".
        var title = count == 1 ? "1 reference" : $"{count} references";
        // The lens start is sent as the anchor position for the reference list.
        var position = new JObject { ["line"] = range.Start.Line, ["character"] = range.Start.Character };
        var jsonLocations = new JArray();
        foreach (var location in locations)
        {
            // Locations are written out as plain JSON so the command arguments do not depend on
            // how the protocol library serializes its own types.
            jsonLocations.Add(new JObject
            {
                ["uri"] = location.Uri.ToString(),
                ["range"] = new JObject
                {
                    ["start"] = new JObject
                    {
                        ["line"] = location.Range.Start.Line,
                        ["character"] = location.Range.Start.Character,
                    },
                    ["end"] = new JObject
                    {
                        ["line"] = location.Range.End.Line,
                        ["character"] = location.Range.End.Character,
                    },
                },
            });
        }

        var args = new JArray
        {
            uri.ToString(),
            position,
            jsonLocations,
        };
        return new Command
        {
            Title = title,
            Name = ShowReferencesCommand,
            Arguments = args,
        };
    }

    protected override CodeLensRegistrationOptions CreateRegistrationOptions(CodeLensCapability capability, ClientCapabilities clientCapabilities)
    {
        return new CodeLensRegistrationOptions
        {
            DocumentSelector = BcplDocumentSelector.Default,
            ResolveProvider = true,
        };
    }
}
