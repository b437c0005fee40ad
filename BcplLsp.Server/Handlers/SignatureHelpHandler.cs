/*
 * Answers signature-help requests by asking Features.SignatureHelp for the call around the cursor
 * and shaping the answer as one protocol signature. It needs the shared scope, a file path from
 * the URI and the open document's stored state. If any of these is missing, or no call is found,
 * the reply is null. The registration makes the client ask again as an opening parenthesis or a
 * comma is typed.
 */
using BcplLsp.Workspace;
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server.Handlers;

internal sealed class SignatureHelpHandler : SignatureHelpHandlerBase
{
    private readonly BcplWorkspaceState _state;
    private readonly ILogger<SignatureHelpHandler> _logger;

    public SignatureHelpHandler(BcplWorkspaceState state, ILogger<SignatureHelpHandler> logger)
    {
        _state = state;
        _logger = logger;
    }

    public override Task<SignatureHelp?> Handle(SignatureHelpParams request, CancellationToken cancellationToken)
    {
        var scope = _state.Scope;
        if (scope is null) return Task.FromResult<SignatureHelp?>(null);

        var file = Conversion.ToFsPath(request.TextDocument.Uri);
        if (file is null) return Task.FromResult<SignatureHelp?>(null);

        var doc = _state.GetDocumentState(request.TextDocument.Uri);
        if (doc is null) return Task.FromResult<SignatureHelp?>(null);

        var line = request.Position.Line;
        var col = request.Position.Character;

        var result = Features.SignatureHelp.GetSignatureHelp(doc, scope, file, line, col);
        if (result is null) return Task.FromResult<SignatureHelp?>(null);

        _logger.LogDebug("SignatureHelp: {Name}({Params}) active={Active}", result.Name, string.Join(", ", result.Params), result.ActiveParameter);

        var paramInfos = new List<ParameterInformation>();
        // Each parameter label is plain text, and the client finds that text inside the signature
        // label to highlight it, so these labels must match the joined text below.
        foreach (var p in result.Params)
            paramInfos.Add(new ParameterInformation { Label = p });

        var sigInfo = new SignatureInformation
        {
            Label = $"{result.Name}({string.Join(", ", result.Params)})",
            Parameters = new Container<ParameterInformation>(paramInfos)
        };

        return Task.FromResult<SignatureHelp?>(new SignatureHelp
        {
            Signatures = new Container<SignatureInformation>(sigInfo),
            ActiveSignature = 0,
            ActiveParameter = result.ActiveParameter
        });
    }

    protected override SignatureHelpRegistrationOptions CreateRegistrationOptions(
        SignatureHelpCapability capability, ClientCapabilities clientCapabilities)
    {
        var options = new SignatureHelpRegistrationOptions();
        options.DocumentSelector = BcplDocumentSelector.Default;
        // '(' starts help on a new call and ',' moves it to the next argument; as a retrigger, ','
        // also refreshes help that is already showing.
        options.TriggerCharacters = new Container<string>("(", ",");
        options.RetriggerCharacters = new Container<string>(",");
        return options;
    }
}
