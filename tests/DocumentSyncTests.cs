/*
 * Starts a fresh server for each test on a temporary tree holding a g/ header and three files that
 * GET it. The tests drive document sync: full-text didChange, didOpen with text that is not on
 * disk, and didClose. Each check reads the publishDiagnostics that follows the action, or a
 * request made after it.
 */
using System.Text.Json.Nodes;

namespace BcplLsp.Tests;

public class DocumentSyncTests : IDisposable
{
    /// <summary>
    /// hdr.h sits in a g/ folder, and each .b file names it in GET only as "hdr", with no folder or
    /// extension.
    /// </summary>
    private readonly string _root = TempTree.Make(
        ("g/hdr.h", "GLOBAL $( writef : 94; spare : 95 $)\n"),
        ("main.b", "GET \"hdr\"\n\nLET main() BE\n$( writef(\"hi\")\n$)\n"),
        ("user.b", "GET \"hdr\"\nLET use() BE\n$( spare()\n   foo(1, 2)\n$)\n"),
        ("other.b", "GET \"hdr\"\nLET foo(p, q) BE writef(\"x\")\n"));
    private readonly LspClient _server = new();

    public DocumentSyncTests() => _server.Initialize(_root);

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// A change carrying only text and no range replaces the whole document. Version 2 follows the
    /// version 1 that Open sends.
    /// </summary>
    private void Change(string path, string text) => _server.Notify("textDocument/didChange", new JsonObject
    {
        ["textDocument"] = new JsonObject { ["uri"] = LspClient.Uri(path), ["version"] = 2 },
        ["contentChanges"] = new JsonArray(new JsonObject { ["text"] = text }),
    });

    [Fact]
    public void UnsavedChangeIsAnalysedAndServedFromTheEditorsText()
    {
        var main = Path.Combine(_root, "main.b");
        Assert.Empty(_server.Open(main));

        Change(main, "GET \"hdr\"\n\nLET main() BE\n$( nothere()\n   writef(\"hi\")\n   )\n$)\n");
        var diags = _server.Diagnostics(main);

        var warning = Assert.Single(diags, d => (string?)d!["message"] == "Unresolved symbol 'nothere'");
        Assert.Equal(3, (int?)warning!["range"]!["start"]!["line"]);
        // In LSP, severity 2 is Warning and severity 1 is Error.
        Assert.Equal(2, (int?)warning["severity"]);
        Assert.Contains(diags, d => (int?)d!["severity"] == 1 && (int?)d["range"]!["start"]!["line"] == 5);
        var hover = _server.At("textDocument/hover", main, 4, 4);
        Assert.Contains("writef : 94", (string?)hover!["contents"]!["value"]);
    }

    [Fact]
    public void ChangingAHeaderRepublishesOpenFilesThatGetIt()
    {
        var user = Path.Combine(_root, "user.b");
        var header = Path.Combine(_root, "g", "hdr.h");
        // other.b must be indexed first, or no suggestion for foo could name it.
        _server.WaitForIndexed("foo");
        string Suggestion(JsonArray diags) => (string)diags.Single(d => (int?)d!["severity"] == 3)!["message"]!;
        // Severity 3 (Information) carries the hint that foo is defined in other.b.
        Assert.EndsWith("/other.b' — consider adding a GET directive", Suggestion(_server.Open(user)));
        _server.Open(header);
        // Taking that publish here means the next Diagnostics call returns the one sent after the
        // header change, since WaitFor takes the oldest match.
        _server.Diagnostics(user); // opening the header republishes its open dependents

        Change(header, "GLOBAL $( writef : 94 $)\n");

        var diags = _server.Diagnostics(user);
        Assert.Contains(diags, d => (string?)d!["message"] == "Unresolved symbol 'spare'");
        Assert.EndsWith("/other.b' — consider adding a GET directive", Suggestion(diags));
    }

    [Fact]
    public void ExtensionlessFileIsParsedOnlyWhenItLooksLikeBcpl()
    {
        var bcpl = Path.Combine(_root, "tool");
        var prose = Path.Combine(_root, "notes");

        // Neither file exists on disk; the text is sent in didOpen. The stray ) in the first file
        // gives a diagnostic, while the unbalanced ( in the prose gives none.
        Assert.NotEmpty(_server.Open(bcpl, "LET f() BE $( x := ) $)\n"));
        Assert.Empty(_server.Open(prose, "Remember: fix ( this\n"));
    }

    [Fact]
    public void ClosingADocumentDropsItsState()
    {
        var main = Path.Combine(_root, "main.b");
        _server.Open(main);
        var doc = new JsonObject { ["textDocument"] = LspClient.Doc(main) };
        // Each use gets a clone because a JsonNode may have only one parent, and Request and
        // Notify attach the params to a new message.
        Assert.NotEmpty(_server.Request("textDocument/documentSymbol", doc.DeepClone())!.AsArray());

        _server.Notify("textDocument/didClose", doc.DeepClone());

        Assert.Empty(_server.Request("textDocument/documentSymbol", doc)!.AsArray());
    }
}
