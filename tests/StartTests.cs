/*
 * Starts the server with command-line arguments and checks its startup behaviour: the initialize
 * reply and a clean shutdown, idle CPU use when a workspace file can't be read, a bad argument,
 * search paths from initializationOptions, and waiting for a debugger.
 */
using System.Text.Json.Nodes;

namespace BcplLsp.Tests;

public class StartTests
{
    [Fact]
    public void InitializeAnswersServerInfoAndCapabilitiesThenExitsCleanly()
    {
        var root = TempTree.Make(("a.b", "LET start() BE writef(\"hi\")\n"));
        using var server = new LspClient("--stdio");

        var result = server.Initialize(root);

        Assert.Equal("bcpl-lsp", (string?)result["serverInfo"]!["name"]);
        Assert.Equal("0.4.9", (string?)result["serverInfo"]!["version"]);
        var caps = result["capabilities"]!;
        Assert.NotNull(caps["hoverProvider"]);
        Assert.NotNull(caps["semanticTokensProvider"]);
        Assert.True((bool?)caps["renameProvider"]!["prepareProvider"]);
        // Shutdown followed by exit must end with code 0.
        Assert.Equal(0, server.Shutdown());
        Assert.Contains("Discovered 1 files", server.Stderr);
    }

    [Fact]
    public void AFileThatCannotBeReadIsNotReadAgainAndAgain()
    {
        var root = TempTree.Make(("a.b", "LET start() BE RETURN\n"));
        // gone.b is a symbolic link to a file that does not exist, so reading it fails.
        File.CreateSymbolicLink(Path.Combine(root, "gone.b"), Path.Combine(root, "missing.b"));
        using var server = new LspClient();
        server.Initialize(root);
        server.WaitForIndexed("start");

        var before = server.ProcessorTime;
        Thread.Sleep(1000);

        // Over a second of idle time the server may use at most 300 ms of processor time, which
        // repeated retries of gone.b would exceed.
        Assert.InRange(server.ProcessorTime - before, TimeSpan.Zero, TimeSpan.FromMilliseconds(300));
    }

    [Fact]
    public void UnknownArgumentPrintsUsageAndExitsOne()
    {
        using var server = new LspClient("--bogus");

        // The server exits with code 1 without any LSP exchange.
        Assert.Equal(1, server.WaitForExit());
        Assert.Contains("Usage: bcpl-lsp [--stdio] [--wait-for-debugger]", server.Stderr);
    }

    [Fact]
    public void SearchPathsFromTheInitializationOptionsResolveGets()
    {
        var root = TempTree.Make(("app/main.b", "GET \"ext\"\nLET f() BE extfn()\n"), ("lib/ext.h", "GLOBAL $( extfn : 300 $)\n"));
        using var server = new LspClient();
        // The root is app, so ext.h in the sibling lib folder can be found only through
        // searchPaths. An empty diagnostics list means GET and extfn both resolved.
        server.Initialize(Path.Combine(root, "app"), new JsonObject { ["searchPaths"] = new JsonArray(Path.Combine(root, "lib")) });

        Assert.Empty(server.Open(Path.Combine(root, "app", "main.b")));
    }

    [Fact]
    public void WaitForDebuggerPrintsThePidAndWaits()
    {
        using var server = new LspClient("--wait-for-debugger");

        // Polls stderr for up to about ten seconds.
        for (var tries = 0; !server.Stderr.Contains("waiting for debugger") && tries < 100; tries++) Thread.Sleep(100);

        Assert.Matches(@"bcpl-lsp pid=\d+ — waiting for debugger", server.Stderr);
        // The absence of a Ready line shows startup has not gone past the wait.
        Assert.DoesNotContain("Ready", server.Stderr);
    }
}
