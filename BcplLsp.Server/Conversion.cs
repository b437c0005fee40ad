/*
 * Maps analysis and workspace feature results onto OmniSharp protocol models through ToLsp
 * extension methods, so handlers can call .ToLsp() directly on domain values. Composite converters
 * are built from smaller ones: diagnostics reuse the range and severity mappings, call-hierarchy
 * calls reuse the item and range converters, and rename results reuse the text edit converter.
 * Each enum mapping has a default arm, so a value without its own arm still converts to Error,
 * Text, PlainText or Variable instead of throwing. Ranges and positions are copied field for field
 * with no offset adjustment. Two URI helpers give BcplWorkspaceState a file-system path for
 * indexing (null on failure) and a short filename for log messages.
 */
using System;
using System.Collections.Generic;

using BcplLsp.Analysis;
using BcplLsp.Parser;
using BcplLsp.Workspace;
using BcplLsp.Workspace.Features;

using Newtonsoft.Json.Linq;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

using LspRange = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using BcplDiagnosticSeverity = BcplLsp.Analysis.DiagnosticSeverity;
using OmniSharpDiagnostic = OmniSharp.Extensions.LanguageServer.Protocol.Models.Diagnostic;
using OmniSharpDiagnosticSeverity = OmniSharp.Extensions.LanguageServer.Protocol.Models.DiagnosticSeverity;
using LspCodeLens = OmniSharp.Extensions.LanguageServer.Protocol.Models.CodeLens;
using LspCallHierarchyItem = OmniSharp.Extensions.LanguageServer.Protocol.Models.CallHierarchyItem;
using LspCallHierarchyIncomingCall = OmniSharp.Extensions.LanguageServer.Protocol.Models.CallHierarchyIncomingCall;
using LspCallHierarchyOutgoingCall = OmniSharp.Extensions.LanguageServer.Protocol.Models.CallHierarchyOutgoingCall;

namespace BcplLsp.Server;
// Conversion extensions between domain types and OmniSharp LSP types.

internal static class Conversion
{
    // Convert BCPL Range to OmniSharp Range (both 0-based).
    public static LspRange ToLsp(this BcplLsp.Parser.Range range) =>
        new(
            new OmniSharp.Extensions.LanguageServer.Protocol.Models.Position(range.StartLine, range.StartCol),
            new OmniSharp.Extensions.LanguageServer.Protocol.Models.Position(range.EndLine,   range.EndCol));

    /// <summary>
    /// Severities without their own arm default to Error, so the client shows them at the highest
    /// level instead of the switch throwing SwitchExpressionException.
    /// </summary>
    public static OmniSharpDiagnosticSeverity ToLsp(this BcplDiagnosticSeverity severity) =>
        severity switch
        {
            BcplDiagnosticSeverity.Error       => OmniSharpDiagnosticSeverity.Error,
            BcplDiagnosticSeverity.Warning     => OmniSharpDiagnosticSeverity.Warning,
            BcplDiagnosticSeverity.Information => OmniSharpDiagnosticSeverity.Information,
            BcplDiagnosticSeverity.Hint        => OmniSharpDiagnosticSeverity.Hint,
            _ => OmniSharpDiagnosticSeverity.Error,
        };

    /// <summary>
    /// Range and severity go through the converters above, and Source is passed through unchanged;
    /// no Code or related information is set on the protocol diagnostic.
    /// </summary>
    public static OmniSharpDiagnostic ToLsp(this BcplLsp.Analysis.Diagnostic diag)  =>
        new()
        {
            Range    = diag.Range.ToLsp(),
            Message  = diag.Message,
            Severity = diag.Severity.ToLsp(),
            Source   = diag.Source,
        };

    // Both types are 0-based. No coordinate conversion needed.

    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.Location ToLsp(this Workspace.Location location) =>
        new()
        {
            Uri   = DocumentUri.From(location.Uri),
            Range = location.Range.ToLsp(),
        };

    // Map CompletionItemKind to the LSP CompletionItemKind.
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind ToLsp(this BcplLsp.Workspace.Features.CompletionItemKind kind) =>
        kind switch
        {
            BcplLsp.Workspace.Features.CompletionItemKind.Function => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Function,
            BcplLsp.Workspace.Features.CompletionItemKind.Variable => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Variable,
            BcplLsp.Workspace.Features.CompletionItemKind.Constant => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Constant,
            BcplLsp.Workspace.Features.CompletionItemKind.Module => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Module,
            BcplLsp.Workspace.Features.CompletionItemKind.Keyword => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Keyword,
            BcplLsp.Workspace.Features.CompletionItemKind.Text => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Text,
            _ => OmniSharp.Extensions.LanguageServer.Protocol.Models.CompletionItemKind.Text,
        };

    /// <summary>
    /// Only Snippet has its own arm; every other value becomes PlainText, so the client inserts the
    /// text literally without expanding placeholders.
    /// </summary>
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.InsertTextFormat ToLsp(this BcplLsp.Workspace.Features.InsertTextFormat fmt) =>
        fmt switch
        {
            BcplLsp.Workspace.Features.InsertTextFormat.Snippet => OmniSharp.Extensions.LanguageServer.Protocol.Models.InsertTextFormat.Snippet,
            _ => OmniSharp.Extensions.LanguageServer.Protocol.Models.InsertTextFormat.PlainText,
        };

    /// <summary>
    /// Kinds without their own arm fall back to Variable, the same default that
    /// MapCallHierarchyKind uses.
    /// </summary>
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind ToLsp(this DocumentSymbolKind kind) =>
        kind switch
        {
            DocumentSymbolKind.Function => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Function,
            DocumentSymbolKind.Variable => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Variable,
            DocumentSymbolKind.Constant => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Constant,
            DocumentSymbolKind.Module   => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Module,
            _ => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Variable,
        };

    /// <summary>
    /// No Children list is set, so every converted symbol reaches the client with no nesting
    /// beneath it.
    /// </summary>
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.DocumentSymbol ToLsp(this BcplLsp.Workspace.Features.DocumentSymbol sym) =>
        new()
        {
            Name     = sym.Name,
            Detail   = sym.Detail,
            Kind     = sym.Kind.ToLsp(),
            Range    = sym.Range.ToLsp(),
            SelectionRange = sym.SelectionRange.ToLsp(),
        };

    /// <summary>
    /// Kind arrives as a string and is mapped by MapCallHierarchyKind, while the plain URI string
    /// is wrapped with DocumentUri.From.
    /// </summary>
    public static LspCallHierarchyItem ToLsp(this BcplLsp.Workspace.Features.CallHierarchyItem item) =>
        new()
        {
            Name           = item.Name,
            Kind           = MapCallHierarchyKind(item.Kind),
            Uri            = OmniSharp.Extensions.LanguageServer.Protocol.DocumentUri.From(item.Uri),
            Range          = item.Range.ToLsp(),
            SelectionRange = item.SelectionRange.ToLsp(),
        };

    /// <summary>
    /// Converts the calling item and every call-site range, keeping the ranges in their source
    /// order.
    /// </summary>
    public static LspCallHierarchyIncomingCall ToLsp(this IncomingCall call)
    {
        // The list is sized to the source count up front, so it never grows while the ranges are
        // copied.
        List<LspRange> fromRanges = new(call.FromRanges.Count);
        foreach (var r in call.FromRanges) fromRanges.Add(r.ToLsp());

        return new()
        {
            From        = call.From.ToLsp(),
            FromRanges  = new Container<LspRange>(fromRanges),
        };
    }

    /// <summary>
    /// Mirrors the incoming-call converter but fills To with the callee; as LSP defines for
    /// outgoing calls, FromRanges are still call sites inside the caller.
    /// </summary>
    public static LspCallHierarchyOutgoingCall ToLsp(this OutgoingCall call)
    {
        List<LspRange> fromRanges = new(call.FromRanges.Count);
        foreach (var r in call.FromRanges) fromRanges.Add(r.ToLsp());

        return new()
        {
            To          = call.To.ToLsp(),
            FromRanges  = new Container<LspRange>(fromRanges),
        };
    }

    /// <summary>
    /// Only the Changes map is filled, never DocumentChanges; each URI-string key becomes a
    /// DocumentUri, and its edits are converted in their original order.
    /// </summary>
    public static WorkspaceEdit ToLsp(this BcplLsp.Workspace.Features.RenameResult result)
    {
        Dictionary<DocumentUri, IEnumerable<OmniSharp.Extensions.LanguageServer.Protocol.Models.TextEdit>> changes = new();
        foreach (var kvp in result.Changes)
        {
            var uri = DocumentUri.From(kvp.Key);
            List<OmniSharp.Extensions.LanguageServer.Protocol.Models.TextEdit> edits = new(kvp.Value.Count);
            foreach (var e in kvp.Value) edits.Add(e.ToLsp());
            // This is an indexer assignment, so if two keys resolve to the same DocumentUri, the
            // later key's edits replace the earlier ones instead of being merged.
            changes[uri] = edits;
        }
        return new() { Changes = changes };
    }

    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.TextEdit ToLsp(this BcplLsp.Workspace.Features.TextEdit edit) =>
        new()
        {
            Range   = edit.Range.ToLsp(),
            NewText = edit.NewText,
        };

    /// <summary>
    /// No Command is set here; the Data payload (uri, name, kind and optional slot) is what a later
    /// resolve request receives to identify the symbol.
    /// </summary>
    public static LspCodeLens ToLsp(this BcplCodeLens lens, DocumentUri uri)
    {
        // OmniSharp deserializes Data via Newtonsoft.Json, so we must pass a
        // JToken (not a raw JsonElement from System.Text.Json).
        var data = new JObject
        {
            ["uri"] = uri.ToString(),
            ["name"] = lens.SymbolName,
            ["kind"] = (int)lens.Kind,
        };
        // The slot key is written only when GlobalNumber has a value, so a GlobalNumber of 150
        // adds "slot": 150, and a null leaves the key out entirely rather than storing null.
        if (lens.GlobalNumber is int slot)
            data["slot"] = slot;

        return new LspCodeLens
        {
            Range = lens.Range.ToLsp(),
            Data = data,
        };
    }

    /// <summary>
    /// Every hint is marked as a Parameter hint with right padding, which separates the label from
    /// the text that follows; Line and Col are used as they are.
    /// </summary>
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.InlayHint ToLsp(this BcplInlayHint hint) =>
        new()
        {
            Position = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Position(hint.Line, hint.Col),
            Label = new StringOrInlayHintLabelParts(hint.Label),
            Kind = OmniSharp.Extensions.LanguageServer.Protocol.Models.InlayHintKind.Parameter,
            PaddingRight = true,
        };

    /// <summary>
    /// The Location is built inline from the item's URI string and range, and Kind goes through the
    /// DocumentSymbolKind mapping.
    /// </summary>
    public static OmniSharp.Extensions.LanguageServer.Protocol.Models.WorkspaceSymbol ToLsp(this WorkspaceSymbolItem item) =>
        new()
        {
            Name = item.Name,
            Kind = item.Kind.ToLsp(),
            Location = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Location
            {
                Uri = OmniSharp.Extensions.LanguageServer.Protocol.DocumentUri.From(item.Uri),
                Range = item.Range.ToLsp(),
            },
        };

    /// <summary>
    /// Only the exact string "function" yields Function; "global", "variable" and any other string
    /// become Variable, and because matching is case-sensitive, "Function" also maps to Variable.
    /// </summary>
    private static OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind MapCallHierarchyKind(string kind) =>
        kind switch
        {
            "function" => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Function,
            "global" => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Variable,
            "variable" => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Variable,
            _ => OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Variable,
        };

    /// <summary>
    /// Returns null instead of throwing when the URI has no usable file-system path, which lets
    /// AnalyzeAndPublish publish parse diagnostics and skip the workspace index for such documents.
    /// </summary>
    public static string? ToFsPath(DocumentUri uri)
    {
        // Only these two exception types are turned into null; any other exception reaches the
        // caller.
        try
        {
            string path = uri.GetFileSystemPath();
            // An empty path is treated the same as a failed conversion.
            return string.IsNullOrEmpty(path) ? null : path;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    // Extracts the filename from a URI path; returns the whole URI string if it has no '/'.
    // DocumentUri.ToString() returns the file:// URI string in OmniSharp.
    public static string? UriFilename(DocumentUri uri)
    {
        string raw = uri.ToString();
        int last = raw.LastIndexOf('/');
        return last < 0 ? raw : raw[(last + 1)..];
    }
}
