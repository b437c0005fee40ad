using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;

using BcplLsp.Analysis;
using BcplLsp.Parser;
using BcplLsp.Workspace;
using BcplLsp.Workspace.Features;

using Microsoft.Extensions.Logging;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;

using Newtonsoft.Json.Linq;
using LspRange = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using BcplDiag = BcplLsp.Analysis.Diagnostic;
using BcplDiagnosticSeverity = BcplLsp.Analysis.DiagnosticSeverity;
using OmniSharpDiagnostic = OmniSharp.Extensions.LanguageServer.Protocol.Models.Diagnostic;
using OmniSharpDiagnosticSeverity = OmniSharp.Extensions.LanguageServer.Protocol.Models.DiagnosticSeverity;

namespace BcplLsp.Server;
// Immutable snapshot of workspace services
internal sealed record WorkspaceServices(
    WorkspaceIndex Index,
    GetResolver Resolver,
    ScopeResolver Scope,
    CallGraph Graph,
    BackgroundIndexer BackgroundIndexer) : IDisposable
{
    /// <summary>
    /// Only the background indexer is disposed here; the index, resolvers and call graph hold
    /// nothing this record releases.
    /// </summary>
    public void Dispose()
    {
        BackgroundIndexer.Dispose();
    }
}

// Manages workspace index, background indexer, and resolver lifecycle.
// Workspace services snapshot is replaced atomically to avoid race conditions
// when the indexer reinitializes.
internal sealed class BcplWorkspaceState : IDisposable
{
    /// <summary>
    /// Keyed by the editor's URI rather than a file-system path, so documents whose URI has no file
    /// path are still tracked and published.
    /// </summary>
    private readonly ConcurrentDictionary<DocumentUri, DocumentState> _docStates = new();
    /// <summary>
    /// Read through Volatile.Read and replaced with Interlocked.Exchange, so a reader sees either
    /// the old or the new snapshot whole, never a mix of services from two initializations.
    /// </summary>
    private WorkspaceServices? _services;
    private ILogger? _logger;

    // Current workspace services; null if not initialized
    public WorkspaceServices? Services => Volatile.Read(ref _services);

    // Get the workspace index if initialized
    public WorkspaceIndex? Index => Services?.Index;

    // Get the resolver if initialized
    public GetResolver? Resolver => Services?.Resolver;

    // Get the scope resolver if initialized
    public ScopeResolver? Scope => Services?.Scope;

    // Get the call graph if initialized
    public CallGraph? Graph => Services?.Graph;

    /// <summary>
    /// Until a logger is set every log call is skipped through the null-conditional operator.
    /// </summary>
    public void SetLogger(ILogger logger) => _logger = logger;

    // Initialize the workspace index and start background indexing.
    // Builds a new WorkspaceServices snapshot and atomically swaps it in.
    public void Initialize(string rootPath, IReadOnlyList<string> explicitSearchPaths)
    {
        // Discovery runs before the resolver is attached, so the first file scan does not depend
        // on search-path settings.
        var index = new WorkspaceIndex(rootPath);
        index.Discover();

        var resolver = new GetResolver(explicitSearchPaths);
        // System include locations are detected only when the caller gave no search paths;
        // explicit paths replace detection rather than add to it.
        if (explicitSearchPaths == null || explicitSearchPaths.Count == 0)
            resolver.DetectSystems(rootPath);
        index.SetGetResolver(resolver);

        var scope = new ScopeResolver(index, resolver);
        var graphIndex = new WorkspaceCallGraphIndex(index);
        var graph = new CallGraph(new WorkspaceCallGraphResolver(scope), graphIndex);

        // The indexer is built now but started only after the swap, so its work runs against
        // services that readers can already see.
        var indexer = new BackgroundIndexer(index, 2);

        var newServices = new WorkspaceServices(index, resolver, scope, graph, indexer);
        // The old snapshot is disposed after the swap, so a request that read it just before can
        // still finish on it while its indexer stops.
        var old = Interlocked.Exchange(ref _services, newServices);
        old?.Dispose();

        indexer.Start();
    }

    // Get document state for a URI
    public DocumentState? GetDocumentState(DocumentUri uri)
    {
        return _docStates.TryGetValue(uri, out DocumentState? state) ? state : null;
    }

    // Remove a document from the workspace
    public void RemoveDocument(DocumentUri uri)
    {
        _docStates.TryRemove(uri, out _);
    }

    // Analyze a document and publish diagnostics asynchronously
    public void AnalyzeAndPublish(ILanguageServerFacade server, DocumentUri uri, string source)
    {
        // Used only in log lines; it may be the whole URI string when the URI has no slash.
        string? filename = Conversion.UriFilename(uri);
        _logger?.LogInformation("Analyzing {File}", filename);
        DocumentState state = DocumentAnalyzer.AnalyzeDocument(uri.ToString(), source);
        // Stored before any workspace step, so hover or symbol requests see the fresh parse even
        // when the workspace is not initialized.
        _docStates[uri] = state;

        // Update workspace index and invalidate caches
        WorkspaceServices? ws = Services;
        string? fsPath = Conversion.ToFsPath(uri);
        // Without services or a file path only the single-file diagnostics are published;
        // cross-file checks and dependent updates are skipped.
        if (ws == null || fsPath == null)
        {
            PublishDocDiagnostics(server, uri, filename, state.Diagnostics);
            return;
        }

        // Update must come before the scope and graph invalidations, or the resolve below would
        // still see the old text.
        ws.Index.Update(fsPath, source);
        ws.Scope.Invalidate(fsPath);
        ws.Graph.Invalidate();

        // Compute cross-file semantic diagnostics
        var allSymbols = ws.Index.AllSymbols();
        // Symbols are gathered once and reused for every dependent below, so all diagnostics
        // published in this call are checked against the same snapshot.
        var resolved = ws.Scope.Resolve(fsPath);
        // Copied so the semantic results do not change the list kept in the stored document state.
        var diags = new List<BcplDiag>(state.Diagnostics);
        diags.AddRange(SemanticDiagnostics.Compute(resolved, allSymbols));
        PublishDocDiagnostics(server, uri, filename, diags);

        // Propagate invalidation to dependents so their resolution is
        // re-evaluated against the updated workspace index immediately
        // rather than waiting for the user to open those files.
        var dependents = ws.Index.Dependents(fsPath);
        foreach (string depPath in dependents)
        {
            DocumentUri depUri = DocumentUri.FromFileSystemPath(depPath);
            // Only dependents open in the editor are re-resolved and republished; closed ones are
            // not touched here.
            if (_docStates.TryGetValue(depUri, out DocumentState? depState))
            {
                ws.Scope.Invalidate(depPath);
                ResolvedFile depResolved = ws.Scope.Resolve(depPath);
                var depDiags = new List<BcplDiag>(depState.Diagnostics);
                depDiags.AddRange(SemanticDiagnostics.Compute(depResolved, allSymbols));
                PublishDocDiagnostics(server, depUri, Conversion.UriFilename(depUri), depDiags);
            }
        }
    }

    public void Dispose()
    {
        // Setting the field to null makes later Services reads return null, so AnalyzeAndPublish
        // falls back to single-file diagnostics after disposal.
        var old = Interlocked.Exchange(ref _services, null);
        old?.Dispose();
    }

    private void PublishDocDiagnostics(
        ILanguageServerFacade server,
        DocumentUri uri,
        string? filename,
        IReadOnlyList<BcplDiag> diagnostics)
    {
        List<OmniSharpDiagnostic> omniSharpDiags = new List<OmniSharpDiagnostic>(diagnostics.Count);
        foreach (var d in diagnostics) omniSharpDiags.Add(Conversion.ToLsp(d));
        _logger?.LogInformation("Publishing {Count} diagnostics for {File}", omniSharpDiags.Count, filename);

        // The full list is sent each time, replacing whatever the editor showed for this URI; an
        // empty list clears it.
        server.TextDocument.PublishDiagnostics(new PublishDiagnosticsParams
        {
            Uri = uri,
            Diagnostics = new Container<OmniSharpDiagnostic>(omniSharpDiags)
        });
    }
}
