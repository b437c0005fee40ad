/*
 * Runs the server as a child process and speaks LSP to it over stdin and stdout with
 * Content-Length framing. Send writes frames under a lock, while a background ReadLoop parses each
 * incoming frame into a shared inbox and wakes any waiters. Request numbers each call and blocks
 * in WaitFor until the reply with that id arrives. Diagnostics and the other helpers also pull the
 * oldest matching message from the inbox, so each message is taken once, in arrival order. Stderr
 * is gathered for timeout messages and startup checks.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace BcplLsp.Tests;

/// <summary>
/// Starts the built server (bcpl-lsp.dll beside the tests) as an editor does and frames LSP
/// messages to and from it over standard input and output.
/// </summary>
public sealed class LspClient : IDisposable
{
    /// <summary>
    /// The built server is expected in the test output folder.
    /// </summary>
    private static readonly string ServerDll = Path.Combine(AppContext.BaseDirectory, "bcpl-lsp.dll");
    private readonly Process _process;
    /// <summary>
    /// Messages read but not yet taken by WaitFor; guarded by locking the list itself and pulsed on
    /// each arrival.
    /// </summary>
    private readonly List<JsonNode> _inbox = new();
    private readonly StringBuilder _stderr = new();
    /// <summary>
    /// Request ids; the first is 1, since Increment runs before use.
    /// </summary>
    private int _nextId;

    public LspClient(params string[] args)
    {
        // Uses the host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(ServerDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // Stderr lines arrive on another thread, so appends to _stderr and reads of it share a
        // lock.
        _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        // The reader runs for the life of the process and returns when stdout closes.
        _ = Task.Run(ReadLoop);
    }

    public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

    /// <summary>The processor time the server has used so far.</summary>
    public TimeSpan ProcessorTime { get { _process.Refresh(); return _process.TotalProcessorTime; } }

    public static string Uri(string path) => new Uri(path).AbsoluteUri;

    /// <summary>The textDocument identifier for a file.</summary>
    public static JsonObject Doc(string path) => new() { ["uri"] = Uri(path) };

    /// <summary>Sends initialize with the capabilities an editor names, then initialized.</summary>
    public JsonNode Initialize(string root, JsonNode? options = null)
    {
        // The capabilities claim snippet support, rename prepare support and relative semantic
        // tokens. The initialized notification goes out only after this reply, as LSP orders.
        var result = Request("initialize", new JsonObject
        {
            ["processId"] = null,
            ["rootUri"] = Uri(root),
            ["initializationOptions"] = options,
            ["capabilities"] = JsonNode.Parse("""
                {"textDocument": {"synchronization": {}, "hover": {}, "definition": {}, "references": {},
                  "completion": {"completionItem": {"snippetSupport": true}}, "documentSymbol": {},
                  "semanticTokens": {"requests": {"full": true}, "tokenTypes": [], "tokenModifiers": [], "formats": ["relative"]},
                  "callHierarchy": {}, "codeLens": {}, "rename": {"prepareSupport": true},
                  "signatureHelp": {}, "inlayHint": {}, "publishDiagnostics": {}},
                 "workspace": {"symbol": {}}}
                """),
        })!;
        Notify("initialized", new JsonObject());
        return result;
    }

    /// <summary>Opens a document and returns the diagnostics published for it.</summary>
    public JsonArray Open(string path, string? text = null)
    {
        // When no text is given, the file's current contents on disk are sent.
        Notify("textDocument/didOpen", new JsonObject
        {
            ["textDocument"] = new JsonObject
            {
                ["uri"] = Uri(path), ["languageId"] = "bcpl", ["version"] = 1,
                ["text"] = text ?? File.ReadAllText(path),
            },
        });
        return Diagnostics(path);
    }

    /// <summary>Waits until the background indexer has read a file that defines the symbol.</summary>
    public void WaitForIndexed(string symbol)
    {
        // Polls workspace/symbol every 100 ms and gives up after 100 empty answers, about ten
        // seconds.
        for (var tries = 0; Request("workspace/symbol", new JsonObject { ["query"] = symbol })!.AsArray().Count == 0; tries++)
        {
            if (tries == 100) throw new TimeoutException($"'{symbol}' was never indexed");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Takes the oldest publish for this uri still in the inbox, which can be an earlier one if it
    /// was never taken.
    /// </summary>
    public JsonArray Diagnostics(string path) =>
        WaitFor(m => (string?)m["method"] == "textDocument/publishDiagnostics"
                     && (string?)m["params"]!["uri"] == Uri(path))["params"]!["diagnostics"]!.AsArray();

    /// <summary>Sends a request at a position in a file, with any further params.</summary>
    public JsonNode? At(string method, string path, int line, int character, JsonObject? extra = null)
    {
        // The extra object is changed in place and becomes the params.
        var p = extra ?? new JsonObject();
        p["textDocument"] = Doc(path);
        p["position"] = new JsonObject { ["line"] = line, ["character"] = character };
        return Request(method, p);
    }

    public JsonNode? Request(string method, JsonNode? parameters)
    {
        var id = Interlocked.Increment(ref _nextId);
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        // Replies carry no method; requiring that keeps a server-sent request that happens to use
        // the same number from matching.
        var reply = WaitFor(m => m["method"] is null && (int?)m["id"] == id);
        // An error reply becomes an exception naming the method, so a failed call never looks like
        // a null result.
        if (reply["error"] is { } error) throw new InvalidOperationException($"{method}: {error.ToJsonString()}");
        return reply["result"];
    }

    public void Notify(string method, JsonNode? parameters) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });

    /// <summary>Sends shutdown and exit and returns the exit code.</summary>
    public int Shutdown()
    {
        Request("shutdown", null);
        Notify("exit", null);
        return WaitForExit();
    }

    public int WaitForExit()
    {
        // The timed wait bounds the test at 20 seconds. The untimed wait after it lets the
        // asynchronous stderr reading finish, so Stderr is complete.
        if (!_process.WaitForExit(20000)) throw new TimeoutException("server did not exit");
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>Takes the first message from the server that matches, waiting up to 20 seconds.</summary>
    public JsonNode WaitFor(Func<JsonNode, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        lock (_inbox)
        {
            while (true)
            {
                // The inbox is checked under the lock before any wait, so a message that arrived
                // earlier is not missed.
                var found = _inbox.FirstOrDefault(match);
                if (found is not null) { _inbox.Remove(found); return found; }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("no matching message; stderr:\n" + Stderr);
                // Wait releases the lock until ReadLoop pulses or the remaining time runs out; the
                // loop then checks again.
                Monitor.Wait(_inbox, left);
            }
        }
    }

    private void Send(JsonNode message)
    {
        // Content-Length counts UTF-8 bytes, not characters, so a non-ASCII character such as an
        // em dash adds three.
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var stdin = _process.StandardInput.BaseStream;
        // The lock stops the header and body of one frame from interleaving with a frame sent from
        // another thread.
        lock (stdin)
        {
            stdin.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            stdin.Write(body);
            stdin.Flush();
        }
    }

    private void ReadLoop()
    {
        var stdout = _process.StandardOutput.BaseStream;
        while (true)
        {
            var length = 0;
            string? header;
            // Header lines are read up to the empty line. Only Content-Length is used, parsed from
            // the text after its 15 characters.
            while ((header = ReadLine(stdout)) is { Length: > 0 })
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header[15..].Trim());
            // A null header means stdout reached end of stream, so the loop stops.
            if (header is null) return;
            var body = new byte[length];
            // Blocks until the whole body has arrived, however the pipe splits it.
            stdout.ReadExactly(body);
            var message = JsonNode.Parse(body)!;
            lock (_inbox) { _inbox.Add(message); Monitor.PulseAll(_inbox); }
        }
    }

    private static string? ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        int b;
        // Reads a byte at a time, so no body bytes are buffered away from the ReadExactly that
        // follows. \r is dropped, and end of stream returns null even mid-line.
        while ((b = stream.ReadByte()) >= 0 && b != '\n')
            if (b != '\r') line.Append((char)b);
        return b < 0 ? null : line.ToString();
    }

    public void Dispose()
    {
        // Kills the server and any processes it started, if it has not already exited.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
