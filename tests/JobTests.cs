/*
 * Runs one LSP feature per test against the shared JobFixture server, with positions given as
 * zero-based line and character in a.b. xUnit builds a new JobTests for each test, so a.b is
 * opened again each time, and Open waits for its diagnostics before any request is sent. Expected
 * counts rest on the fixture text: counter is declared in the header, used once in start and twice
 * in worker, and used twice in b.b. b.b is known only through the background indexer.
 */
using System.Text.Json.Nodes;

namespace BcplLsp.Tests;

/// <summary>One test a job, each through the built server on the fixture's workspace.</summary>
public class JobTests : IClassFixture<JobFixture>
{
    private readonly JobFixture _ws;
    private readonly LspClient _server;

    public JobTests(JobFixture ws)
    {
        _ws = ws;
        _server = ws.Server;
        _server.Open(ws.A);
    }

    /// <summary>
    /// Returns the start line of an LSP range, throwing if the range is missing.
    /// </summary>
    private static int Line(JsonNode? range) => (int)range!["start"]!["line"]!;

    [Fact]
    public void HoverShowsAGlobalAndALocalAndNothingOnABlankLine()
    {
        // On the line counter := total, (6,4) falls inside counter and (6,15) inside total.
        var global = _server.At("textDocument/hover", _ws.A, 6, 4)!["contents"]!["value"]!.ToString();
        var local = _server.At("textDocument/hover", _ws.A, 6, 15)!["contents"]!["value"]!.ToString();

        Assert.Equal("```bcpl\ncounter : 200\n```\n\nGLOBAL entry\n\nDefined in `libhdr.h`", global);
        Assert.Equal("```bcpl\ntotal\n```\n\nLocal variable", local);
        Assert.Null(_server.At("textDocument/hover", _ws.A, 1, 0));
    }

    [Fact]
    public void DefinitionLeadsAcrossTheGetIntoTheHeader()
    {
        var location = _server.At("textDocument/definition", _ws.A, 12, 4)!;

        Assert.Equal(LspClient.Uri(_ws.Header), (string?)location["uri"]);
        Assert.Equal(3, Line(location["range"]));
        Assert.Equal(2, (int?)location["range"]!["start"]!["character"]);
    }

    [Fact]
    public void ReferencesSpanTheWorkspaceWithTheDeclarationOnlyWhenAsked()
    {
        JsonArray Find(bool decl) => _server.At("textDocument/references", _ws.A, 6, 4, new JsonObject
        {
            ["context"] = new JsonObject { ["includeDeclaration"] = decl },
        })!.AsArray();

        var with = Find(true);
        var without = Find(false);

        Assert.Equal(LspClient.Uri(_ws.Header), (string?)with[0]!["uri"]);
        // Six results with the declaration, led by the header entry. The five uses are three in
        // a.b and two in b.b's counter := counter + k.
        Assert.Equal(6, with.Count);
        Assert.Equal(5, without.Count);
        Assert.Equal(2, without.Count(l => (string?)l!["uri"] == LspClient.Uri(_ws.B)));
    }

    [Fact]
    public void CompletionOffersKeywordSnippetsLocalsAndWorkspaceFunctions()
    {
        // (7,3) is the start of writef in start's body, where the local total is in scope.
        var items = _server.At("textDocument/completion", _ws.A, 7, 3)!.AsArray();
        JsonNode Item(string label) => items.Single(i => (string?)i!["label"] == label)!;

        // In LSP, insertTextFormat 2 marks a snippet; completion kind 6 is Variable and kind 3 is
        // Function.
        Assert.Equal(2, (int?)Item("LET")["insertTextFormat"]);
        Assert.Equal("LET ${1:name}(${2:args}) BE\n$(\n  $0\n$)", (string?)Item("LET")["insertText"]);
        Assert.Equal(6, (int?)Item("total")["kind"]);
        Assert.Equal("(n)", (string?)Item("helper")["detail"]);
        Assert.Equal(3, (int?)Item("helper")["kind"]);
        // b.b is never opened, so helper's "(n)" comes from the indexer, and resolving the item
        // keeps that detail.
        Assert.Equal("(n)", (string?)_server.Request("completionItem/resolve", Item("helper").DeepClone())!["detail"]);
    }

    [Fact]
    public void OutlineListsTheFilesSymbolsWithKindsAndDetails()
    {
        var symbols = _server.Request("textDocument/documentSymbol", new JsonObject { ["textDocument"] = LspClient.Doc(_ws.A) })!.AsArray();

        // The parameters x, y and arg are not listed, but total, a local of start, is. Kinds 12
        // and 13 are LSP's Function and Variable.
        Assert.Equal(["add", "start", "total", "worker"], symbols.Select(s => (string)s!["name"]!));
        Assert.Equal([12, 12, 13, 12], symbols.Select(s => (int)s!["kind"]!));
        Assert.Equal("(x, y)", (string?)symbols[0]!["detail"]);
    }

    [Fact]
    public void WorkspaceSymbolsMatchTheQueryInEveryIndexedFile()
    {
        // The uppercase query matches lowercase names, and only counter, helper and worker contain
        // "er".
        var found = _server.Request("workspace/symbol", new JsonObject { ["query"] = "ER" })!.AsArray();
        var byName = found.ToDictionary(s => (string)s!["name"]!, s => (string)s!["location"]!["uri"]!);

        Assert.Equal(["counter", "helper", "worker"], byName.Keys.Order());
        Assert.Equal(LspClient.Uri(_ws.B), byName["helper"]);
        Assert.Equal(LspClient.Uri(_ws.Header), byName["counter"]);
    }

    [Fact]
    public void SemanticTokensDecodeToTheRightPositionsAndTypes()
    {
        var path = Path.Combine(_ws.Root, "tokens.b");
        File.WriteAllText(path, "GET \"libhdr\"\n\nLET start() BE\n$( LET x = 1\n$)\n");
        _server.Open(path);

        var data = _server.Request("textDocument/semanticTokens/full", new JsonObject { ["textDocument"] = LspClient.Doc(path) })!["data"]!
            .AsArray().Select(n => (int)n!).ToArray();
        var decoded = new List<(int Line, int Col, int Type)>();
        for (int i = 0, line = 0, col = 0; i < data.Length; i += 5)
        {
            col = data[i] == 0 ? col + data[i + 1] : data[i + 1];
            line += data[i];
            decoded.Add((line, col, data[i + 3]));
        }

        Assert.Equal([(2, 0, 6), (2, 4, 1), (2, 12, 6), (3, 3, 6), (3, 7, 1)], decoded.Take(5));
    }

    [Fact]
    public void CallHierarchyShowsCallersAndCalleesWithCreatecoEntries()
    {
        JsonNode Prepare(int line, int col) => _server.At("textDocument/prepareCallHierarchy", _ws.A, line, col)![0]!;
        JsonArray Calls(string direction, JsonNode item) =>
            _server.Request($"callHierarchy/{direction}Calls", new JsonObject { ["item"] = item.DeepClone() })!.AsArray();
        // (8,12) is worker inside createco(worker, 100), (2,5) is add in its LET, and (4,5) is
        // start in its LET.
        var worker = Prepare(8, 12);

        var incoming = Calls("incoming", worker);
        var callers = Calls("incoming", Prepare(2, 5));
        var outgoing = Calls("outgoing", Prepare(4, 5));

        Assert.Equal("worker", (string?)worker["name"]);
        // worker's only caller is start, reached through the createco entry rather than a plain
        // call.
        Assert.Equal("start", (string?)Assert.Single(incoming)!["from"]!["name"]);
        Assert.Equal(["start", "worker"], callers.Select(c => (string)c!["from"]!["name"]!));
        // createco itself is not among start's callees; worker follows add and writef through
        // createco's first argument.
        Assert.Equal(["add", "writef", "worker"], outgoing.Select(c => (string)c!["to"]!["name"]!));
    }

    [Fact]
    public void CodeLensResolvesToTheReferenceCount()
    {
        var lenses = _server.Request("textDocument/codeLens", new JsonObject { ["textDocument"] = LspClient.Doc(_ws.A) })!.AsArray();
        var add = lenses.Single(l => (string?)l!["data"]!["name"] == "add")!;

        var resolved = _server.Request("codeLens/resolve", add.DeepClone())!;

        // add is called from start and from worker, so its resolved lens reads two references and
        // passes both locations as its third argument.
        Assert.Equal(3, lenses.Count);
        Assert.Equal("2 references", (string?)resolved["command"]!["title"]);
        Assert.Equal("bcpl-lsp.showReferences", (string?)resolved["command"]!["command"]);
        Assert.Equal(2, resolved["command"]!["arguments"]![2]!.AsArray().Count);
    }

    [Fact]
    public void RenameEditsEveryFileAndRefusesALabel()
    {
        var range = _server.At("textDocument/prepareRename", _ws.A, 6, 4)!;
        var edit = _server.At("textDocument/rename", _ws.A, 6, 4, new JsonObject { ["newName"] = "tally" })!["changes"]!.AsObject();

        Assert.Equal(3, (int?)range["start"]!["character"]);
        Assert.Equal(3, edit[LspClient.Uri(_ws.A)]!.AsArray().Count);
        Assert.Equal(2, edit[LspClient.Uri(_ws.B)]!.AsArray().Count);
        Assert.Equal(3, Line(edit[LspClient.Uri(_ws.Header)]![0]!["range"]));
        Assert.All(edit.SelectMany(f => f.Value!.AsArray()), e => Assert.Equal("tally", (string?)e!["newText"]));
        // (5,1) in b.b is inside the label done, which rename refuses.
        Assert.Null(_server.At("textDocument/prepareRename", _ws.B, 5, 1));
    }

    [Fact]
    public void SignatureHelpMarksTheParameterAfterTheComma()
    {
        // Column 23 is just after the comma in add(1, 2), so the second parameter y is active.
        var help = _server.At("textDocument/signatureHelp", _ws.A, 5, 23)!;

        Assert.Equal("add(x, y)", (string?)help["signatures"]![0]!["label"]);
        Assert.Equal(1, (int?)help["activeParameter"]);
    }

    [Fact]
    public void InlayHintsLabelBothArgumentsOfACall()
    {
        var hints = _server.Request("textDocument/inlayHint", new JsonObject
        {
            ["textDocument"] = LspClient.Doc(_ws.A),
            ["range"] = JsonNode.Parse("""{"start": {"line": 5, "character": 0}, "end": {"line": 6, "character": 0}}"""),
        })!.AsArray();

        Assert.Equal(["x:", "y:"], hints.Select(h => (string)h!["label"]!));
        Assert.Equal([19, 22], hints.Select(h => (int)h!["position"]!["character"]!));
    }
}
