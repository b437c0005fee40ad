/*
 * Starts the BCPL language server over standard input and output. It parses arguments, optionally
 * waits for a debugger, configures Serilog, then builds an OmniSharp LanguageServer with all
 * handlers sharing one BcplWorkspaceState. The workspace is only loaded in the initialize
 * callback, once the client supplies a root and optional search paths. Main returns 0 when the
 * server exits, or 1 on a bad argument or a startup failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using OmniSharp.Extensions.LanguageServer.Server;

using Serilog;

using BcplLsp.Server.Handlers;

namespace BcplLsp.Server;

internal static class Program
{
    public const string ServerName = "bcpl-lsp";
    public const string ServerVersion = "0.4.9";

    public static async Task<int> Main(string[] args)
    {
        var waitForDebugger = false;
        foreach (var a in args)
        {
            // Any unrecognised argument stops startup with exit code 1, before logging or the
            // server exist.
            switch (a)
            {
                case "--stdio":
                    break; // stdio is the default
                case "--wait-for-debugger":
                    waitForDebugger = true;
                    break;
                default:
                    await Console.Error.WriteLineAsync($"Unknown argument: {a}");
                    await Console.Error.WriteLineAsync("Usage: bcpl-lsp [--stdio] [--wait-for-debugger]");
                    return 1;
            }
        }

        if (waitForDebugger)
        {
            // Polls every 100 ms with no timeout, so the process waits until a debugger attaches.
            await Console.Error.WriteLineAsync($"bcpl-lsp pid={Environment.ProcessId} — waiting for debugger…");
            while (!System.Diagnostics.Debugger.IsAttached) await Task.Delay(100).ConfigureAwait(false);
            await Console.Error.WriteLineAsync("Debugger attached, continuing.");
        }

        // standardErrorFromLevel is set to the lowest level, so every console event goes to
        // standard error and standard output carries only protocol messages; OmniSharp's own
        // events are limited to Warning and above.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("OmniSharp", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console(
                standardErrorFromLevel: Serilog.Events.LogEventLevel.Verbose,
                theme: Serilog.Sinks.SystemConsole.Themes.ConsoleTheme.None,
                outputTemplate:
                    "{Timestamp:HH:mm:ss} {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        var logger = Log.ForContext("SourceContext", ServerName);
        logger.Information("bcpl-lsp v{Version} pid={Pid} starting", ServerVersion, Environment.ProcessId);

        // One instance is registered as a singleton for the handlers, captured by the initialize
        // callback and disposed in finally.
        var state = new BcplWorkspaceState();

        try
        {
            var server = await LanguageServer.From(options =>
            {
                options
                    .WithInput(Console.OpenStandardInput())
                    .WithOutput(Console.OpenStandardOutput())
                    .ConfigureLogging(x => x
                        .AddLanguageProtocolLogging()
                        .AddSerilog(Log.Logger)
                        .SetMinimumLevel(LogLevel.Information))
                    .WithServerInfo(new OmniSharp.Extensions.LanguageServer.Protocol.Models.ServerInfo
                    {
                        Name = ServerName,
                        Version = ServerVersion,
                    })
                    .WithServices(services =>
                    {
                        // The state instance is owned by Program; handlers fetch it via DI.
                        services.AddSingleton(state);
                    })
                    .WithHandler<TextDocumentSyncHandler>()
                    .WithHandler<HoverHandler>()
                    .WithHandler<DefinitionHandler>()
                    .WithHandler<CompletionHandler>()
                    .WithHandler<DocumentSymbolHandler>()
                    .WithHandler<ReferencesHandler>()
                    .WithHandler<SemanticTokensHandler>()
                    .WithHandler<CallHierarchyPrepareHandler>()
                    .WithHandler<CallHierarchyIncomingHandler>()
                    .WithHandler<CallHierarchyOutgoingHandler>()
                    .WithHandler<CodeLensHandler>()
                    .WithHandler<PrepareRenameHandler>()
                    .WithHandler<RenameHandler>()
                    .WithHandler<WorkspaceSymbolHandler>()
                    .WithHandler<SignatureHelpHandler>()
                    .WithHandler<InlayHintHandler>()
                    .OnInitialize(async (server, request, token) =>
                    {
                        var reqLogger = server.Services.GetRequiredService<ILoggerFactory>()
                            .CreateLogger(ServerName);
                        // The logger can only come from the server's factory here, once the
                        // server's services exist.
                        state.SetLogger(reqLogger);

                        try
                        {
                            // Root falls back from RootPath to RootUri's file system path to the
                            // working directory, so a client sending neither still gets a
                            // workspace.
                            var root = request.RootPath
                                ?? request.RootUri?.GetFileSystemPath()
                                ?? Directory.GetCurrentDirectory();
                            reqLogger.LogInformation("BCPL LSP server v{Version} starting", ServerVersion);
                            reqLogger.LogInformation("Initializing workspace at {Root}", root);

                            List<string>? extraPaths = null;
                            // Only a JSON object holding a searchPaths array is read; any other
                            // shape leaves extraPaths null. Tokens become strings and empty ones
                            // are dropped, so ["lib", "", "../common"] gives lib and ../common.
                            if (request.InitializationOptions is Newtonsoft.Json.Linq.JObject io &&
                                io.TryGetValue("searchPaths", out var sp) &&
                                sp is Newtonsoft.Json.Linq.JArray arr)
                            {
                                extraPaths = arr.Select(t => t.ToString())
                                    .Where(s => !string.IsNullOrEmpty(s)).ToList();
                            }
                            state.Initialize(root, extraPaths);
                            // Index can be null here, which reports zero files.
                            var fileCount = state.Index?.Files().Count ?? 0;
                            reqLogger.LogInformation("Discovered {Count} files", fileCount);
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and swallowed, so the initialize request still
                            // completes and the server keeps running.
                            reqLogger.LogError(ex, "Initialization failed");
                        }

                        await Task.CompletedTask;
                    });
            }).ConfigureAwait(false);

            logger.Information("Ready");
            await server.WaitForExit.ConfigureAwait(false);
            logger.Information("Shutdown");
            return 0;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Server failed");
            return 1;
        }
        finally
        {
            // Runs after a normal exit or a fatal error, disposing the workspace and flushing
            // buffered log events before the process ends.
            state.Dispose();
            await Log.CloseAndFlushAsync();
        }
    }
}
