using System.Linq;
using BcplLsp.Workspace;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server.Handlers;

/// <summary>
/// Serves full-document semantic tokens, encoded against a fixed legend built once from the
/// feature's type and modifier lists.
/// </summary>
internal sealed class SemanticTokensHandler : SemanticTokensHandlerBase
{
    /// <summary>
    /// Token data refers to types and modifiers by their position in these lists, so their order
    /// must match what ComputeSemanticTokens emits.
    /// </summary>
    private static readonly SemanticTokensLegend Legend = new()
    {
        TokenTypes = new Container<SemanticTokenType>(
            Features.SemanticTokens.TokenTypes.Select(t => new SemanticTokenType(t))),
        TokenModifiers = new Container<SemanticTokenModifier>(
            Features.SemanticTokens.TokenModifiers.Select(m => new SemanticTokenModifier(m)))
    };

    private readonly BcplWorkspaceState _state;

    public SemanticTokensHandler(BcplWorkspaceState state) => _state = state;

    protected override Task Tokenize(SemanticTokensBuilder builder,
        ITextDocumentIdentifierParams request, CancellationToken cancellationToken)
    {
        var uri = request.TextDocument.Uri;
        var doc = _state.GetDocumentState(uri);
        // Documents not yet opened and analysed get an empty token set.
        if (doc is null) return Task.CompletedTask;
        var file = Conversion.ToFsPath(uri);
        if (file is null) return Task.CompletedTask;
        var data = Features.SemanticTokens.ComputeSemanticTokens(doc.Tokens, _state.Scope, file, cancellationToken);
        // Data comes in groups of five numbers per token; the bound i + 4 < Count drops a trailing
        // incomplete group, e.g. 12 values push two tokens and ignore the last two. The groups are
        // relative to the token before, and the builder takes absolute positions, so the deltas are
        // added up here.
        int line = 0, col = 0;
        for (int i = 0; i + 4 < data.Count; i += 5)
        {
            line += data[i];
            col = data[i] == 0 ? col + data[i + 1] : data[i + 1];
            builder.Push(line, col, data[i + 2], data[i + 3], data[i + 4]);
        }
        return Task.CompletedTask;
    }

    protected override Task<SemanticTokensDocument> GetSemanticTokensDocument(
        ITextDocumentIdentifierParams request, CancellationToken cancellationToken)
        => Task.FromResult(new SemanticTokensDocument(Legend));

    protected override SemanticTokensRegistrationOptions CreateRegistrationOptions(
        SemanticTokensCapability capability, ClientCapabilities clientCapabilities) => new()
        {
            DocumentSelector = BcplDocumentSelector.Default,
            Full = new SemanticTokensCapabilityRequestFull { Delta = false },
            Legend = Legend
        };
}
