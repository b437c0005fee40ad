/*
 * Turns one file's resolution result into editor diagnostics by running four independent passes
 * and concatenating their output: unresolved-name warnings, duplicate GLOBAL slot warnings,
 * unused-local hints, and information notes naming another file that defines an unresolved name.
 * No pass shares or changes state with another, so one unresolved reference can yield both a
 * warning and a suggestion on the same range.
 */
using System.Collections.Generic;
using BcplLsp.Analysis;
using BcplLsp.Parser;

namespace BcplLsp.Workspace;

public static class SemanticDiagnostics
{
    /// <summary>
    /// Compute cross-file semantic diagnostics for a file.
    /// </summary>
    public static IReadOnlyList<Analysis.Diagnostic> Compute(
        ResolvedFile resolvedFile,
        IReadOnlyList<Symbol> allSymbols)
    {
        // The order of the AddRange calls below fixes the order of diagnostics in the returned
        // list.
        var diags = new List<Analysis.Diagnostic>();
        diags.AddRange(UnresolvedWarnings(resolvedFile));
        diags.AddRange(DuplicateGlobalWarnings(resolvedFile.Symbols));
        diags.AddRange(UnusedLocalHints(resolvedFile));
        diags.AddRange(MissingGetSuggestions(resolvedFile, allSymbols));
        return diags;
    }

    // ----- unresolved references -----

    internal static List<Analysis.Diagnostic> UnresolvedWarnings(ResolvedFile resolvedFile)
    {
        var warnings = new List<Analysis.Diagnostic>();
        foreach (var uRef in resolvedFile.UnresolvedRefs)
        {
            warnings.Add(new Analysis.Diagnostic
            {
                Range = uRef.Range,
                Message = $"Unresolved symbol '{uRef.Name}'",
                Severity = DiagnosticSeverity.Warning,
            });
        }
        return warnings;
    }

    // ----- duplicate globals -----

    internal static List<Analysis.Diagnostic> DuplicateGlobalWarnings(IReadOnlyList<Symbol> fileSymbols)
    {
        // The first Global seen for each slot number becomes that slot's owner, and every later
        // Global on the slot is compared against it.
        var globalsByNumber = new Dictionary<int, Symbol>();
        var duplicateDiags = new List<Analysis.Diagnostic>();

        foreach (var sym in fileSymbols)
        {
            if (sym.Kind != SymbolKind.Global) continue;
            if (!sym.GlobalNumber.HasValue) continue;

            int gn = sym.GlobalNumber.Value;
            if (globalsByNumber.TryGetValue(gn, out var existing))
            {
                // Only the later declaration is flagged, and re-declaring the same name on the
                // same slot is not. Example: 'a' at slot 100, then 'b' at 100, then 'c' at 100
                // gives two warnings, on b and c, both naming 'a'.
                if (existing.Name != sym.Name)
                {
                    duplicateDiags.Add(new Analysis.Diagnostic
                    {
                        Range = sym.Range,
                        Message = $"Duplicate GLOBAL slot {gn} (also declared as '{existing.Name}')",
                        Severity = DiagnosticSeverity.Warning,
                    });
                }
            }
            else
            {
                globalsByNumber[gn] = sym;
            }
        }
        return duplicateDiags;
    }

    // ----- unused locals -----

    internal static List<Analysis.Diagnostic> UnusedLocalHints(ResolvedFile resolvedFile)
    {
        // Use is matched by name only: any reference in the file, resolved or not, marks every
        // Variable or Parameter of that name as used.
        var usedNames = new HashSet<string>();
        foreach (var reference in resolvedFile.ResolvedRefs)
            usedNames.Add(reference.Reference.Name);
        foreach (var reference in resolvedFile.UnresolvedRefs)
            usedNames.Add(reference.Name);

        // Count declarations per name to skip shadowed names
        var declCounts = new Dictionary<string, int>();
        // A name declared more than once as Variable or Parameter is skipped entirely, because
        // name-only matching cannot tell which declaration a use belongs to; two locals named x
        // with no references produce no hint.
        foreach (var sym in resolvedFile.Symbols)
        {
            if (sym.Kind == SymbolKind.Variable || sym.Kind == SymbolKind.Parameter)
                declCounts[sym.Name] = declCounts.TryGetValue(sym.Name, out var c) ? c + 1 : 1;
        }
        var shadowedNames = new HashSet<string>();
        foreach (var (name, count) in declCounts)
        {
            if (count > 1)
                shadowedNames.Add(name);
        }

        var unusedDiags = new List<Analysis.Diagnostic>();
        foreach (var sym in resolvedFile.Symbols)
        {
            // Functions, Globals and Constants never receive an unused hint here.
            if (sym.Kind != SymbolKind.Variable && sym.Kind != SymbolKind.Parameter) continue;
            if (shadowedNames.Contains(sym.Name)) continue;
            if (!usedNames.Contains(sym.Name))
            {
                unusedDiags.Add(new Analysis.Diagnostic
                {
                    Range = sym.Range,
                    Message = $"Unused local variable '{sym.Name}'",
                    Severity = DiagnosticSeverity.Hint,
                });
            }
        }
        return unusedDiags;
    }

    // ----- missing GET suggestions -----

    internal static List<Analysis.Diagnostic> MissingGetSuggestions(
        ResolvedFile resolvedFile,
        IReadOnlyList<Symbol> allSymbols)
    {
        // Later symbols overwrite earlier ones, so when several other files define the same name,
        // the file of the last such symbol in allSymbols is the one suggested.
        var symbolToOwningFile = new Dictionary<string, string>();
        // Symbols carry the URI the index mints from their file's path, so the file's own URI is
        // minted the same way.
        var fileUri = WorkspaceIndex.FromFsPath(resolvedFile.Path);
        foreach (var sym in allSymbols)
        {
            if (string.IsNullOrEmpty(sym.Uri)) continue;
            // Symbols from this file are excluded, since a name it defines itself needs no GET.
            if (sym.Uri == fileUri) continue;
            symbolToOwningFile[sym.Name] = sym.Uri;
        }

        var suggestions = new List<Analysis.Diagnostic>();
        foreach (var uRef in resolvedFile.UnresolvedRefs)
        {
            // No kind filter is applied, so a symbol of any kind defined in another file can
            // trigger the suggestion.
            if (symbolToOwningFile.TryGetValue(uRef.Name, out var owningFile))
            {
                suggestions.Add(new Analysis.Diagnostic
                {
                    Range = uRef.Range,
                    Message = $"'{uRef.Name}' is defined in '{owningFile}' — consider adding a GET directive",
                    Severity = DiagnosticSeverity.Information,
                });
            }
        }
        return suggestions;
    }
}
