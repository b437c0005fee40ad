/*
 * Tests for header lookup, workspace discovery and dependency tracking, and semantic diagnostics.
 * Each test writes a temporary folder tree with TempTree.Make. Tests that need the joined index
 * and scope resolver get them from TempTree.Services, then parse files before querying them.
 */
using BcplLsp.Analysis;
using BcplLsp.Workspace;

namespace BcplLsp.Tests;

public class GetResolutionTests
{
    [Fact]
    public void NamesMatchWithoutCaseAndGainExtensionsAndTheLocalFolderComesFirst()
    {
        // The header hdr.h exists both beside a.b and in lib, and lib/x.h.b needs two extensions
        // to match "x.h".
        var root = TempTree.Make(("a.b", ""), ("Sub/Thing.B", ""), ("hdr.h", ""), ("lib/hdr.h", ""), ("lib/x.h.b", ""));
        var resolver = new GetResolver([Path.Combine(root, "lib")]);
        var from = Path.Combine(root, "a.b");

        // "SUB/thing" reaching Sub/Thing.B shows that lookup ignores case and adds the .B
        // extension. "HDR" picking root/hdr.h over lib/hdr.h shows that the requesting file's
        // folder is searched first.
        Assert.Equal(Path.Combine(root, "Sub", "Thing.B"), resolver.Resolve("SUB/thing", from));
        Assert.Equal(Path.Combine(root, "hdr.h"), resolver.Resolve("HDR", from));
        Assert.Null(resolver.Resolve("x.h", from));
    }

    [Fact]
    public void AFileTakesHeadersFromTheGFolderOfTheSystemThatHoldsIt()
    {
        var root = TempTree.Make(("one/g/hdr.h", ""), ("two/g/hdr.h", ""), ("two/src/p.b", ""));
        var resolver = new GetResolver();
        resolver.DetectSystems(root);
        var file = Path.Combine(root, "two", "src", "p.b");

        // DetectSystems must run before ResolverForFile. The file lies under "two", so two/g/hdr.h
        // wins over one/g/hdr.h.
        Assert.Equal(Path.Combine(root, "two", "g", "hdr.h"), resolver.ResolverForFile(file).Resolve("hdr", file));
    }

    [Fact]
    public void SearchPathsServeTheChainWhichVisitsEachFileOnce()
    {
        // a.b and b.b GET each other, and lib/inc.h GETs b again, so the chain has cycles.
        var root = TempTree.Make(("src/a.b", "GET \"b\"\nGET \"inc\""), ("src/b.b", "GET \"a\"\nGET \"inc\""), ("lib/inc.h", "GET \"b\""));
        var resolver = new GetResolver([Path.Combine(root, "lib")]);

        var chain = resolver.ResolveChain(Path.Combine(root, "src", "a.b"));

        // Each file appears once, in the order it is first reached, and inc is found only through
        // the lib search path.
        Assert.Equal(["src/a.b", "src/b.b", "lib/inc.h"], chain.Select(p => Path.GetRelativePath(root, p)));
    }
}

public class WorkspaceIndexTests
{
    [Fact]
    public void DiscoveryTakesBcplFilesSniffsExtensionlessOnesAndSkipsExcludedFolders()
    {
        // notes.txt holds BCPL-like text but is still rejected, while the extensionless "tool"
        // passes the content check and "prose" does not.
        var root = TempTree.Make(("a.b", ""), ("deep/b.BCPL", ""), ("notes.txt", "LET x = 1"), ("tool", "LET x = 1"),
            ("prose", "just words"), ("node_modules/c.b", ""), ("build/d.b", ""));

        var found = new WorkspaceIndex(root).Discover();

        // The results are sorted so that the test does not depend on discovery order.
        Assert.Equal(["a.b", "deep/b.BCPL", "tool"], found.Select(p => Path.GetRelativePath(root, p)).Order());
    }

    [Fact]
    public void DependentsFollowGetsTransitivelyAndDropEdgesAnEditRemoves()
    {
        var root = TempTree.Make(("h.h", "GLOBAL $( g: 1 $)"), ("a.b", "GET \"h\""), ("b.b", "GET \"a\""));
        var (index, _) = TempTree.Services(root);
        string P(string name) => Path.Combine(root, name);
        // Both files are parsed so that their GET edges are known to the index.
        index.EnsureParsed(P("a.b"));
        index.EnsureParsed(P("b.b"));

        // b.b counts as a dependent although it reaches h.h only through a.b.
        Assert.Equal([P("a.b"), P("b.b")], index.Dependents(P("h.h")));

        // The new text for a.b has no GET, so its edge is dropped, and b.b loses its indirect path
        // as well.
        index.Update(P("a.b"), "LET x = 1");
        Assert.Empty(index.Dependents(P("h.h")));
    }

    [Fact]
    public void FilesParsedAfterTheFirstSymbolQueryStillReachAllSymbols()
    {
        var root = TempTree.Make(("a.b", "LET helper() = 1"));
        var (index, _) = TempTree.Services(root);
        // An early, empty symbol query must not freeze the symbol set for later parses.
        Assert.Empty(index.AllSymbols());

        index.EnsureParsed(Path.Combine(root, "a.b"));

        Assert.Equal("helper", Assert.Single(index.AllSymbols()).Name);
    }
}

public class SemanticDiagnosticsTests
{
    /// <summary>
    /// Every file is parsed first, so AllSymbols covers the whole tree, but diagnostics are
    /// computed for one file only.
    /// </summary>
    private static List<Diagnostic> Diagnose(string file, params (string Path, string Text)[] files)
    {
        var root = TempTree.Make(files);
        var (index, scope) = TempTree.Services(root);
        foreach (var (path, _) in files) index.EnsureParsed(Path.Combine(root, path));
        return SemanticDiagnostics.Compute(scope.Resolve(Path.Combine(root, file)), index.AllSymbols()).ToList();
    }

    [Fact]
    public void UnresolvedNamesAreWarnings()
    {
        var d = Assert.Single(Diagnose("a.b", ("a.b", "LET f() BE g()")));

        // Column 11 is where g starts when columns are counted from zero.
        Assert.Equal(("Unresolved symbol 'g'", DiagnosticSeverity.Warning, 11), (d.Message, d.Severity, d.Range.StartCol));
    }

    [Fact]
    public void ASlotSharedByTwoGlobalNamesIsWarnedOnce()
    {
        var d = Assert.Single(Diagnose("a.b", ("a.b", "GLOBAL $( a: 10; b: 10; a: 10 $)")));

        Assert.Equal("Duplicate GLOBAL slot 10 (also declared as 'a')", d.Message);
        // Column 17 is b. The later 'a: 10' repeats the slot's own name and is not warned.
        Assert.Equal(17, d.Range.StartCol);
    }

    [Fact]
    public void UnusedLocalsAndParametersAreHintedUnlessTheNameIsDeclaredTwice()
    {
        // The name w appears in both f and h, so neither w gets a hint.
        var hints = Diagnose("a.b", ("a.b", "LET f(p, q, w) BE\n$( LET u, v = 1, 2\n   g(p, v)\n$)\nLET h(w) BE RETURN\nLET start() = VALOF RESULTIS 0"))
            .Where(d => d.Severity == DiagnosticSeverity.Hint);

        Assert.Equal(["Unused local variable 'q'", "Unused local variable 'u'"], hints.Select(d => d.Message));
    }

    [Fact]
    public void ConstantsOfAHeaderInTheGetChainResolve()
    {
        // libhdr.h sits in a g folder, so the GET resolves through the detected system.
        Assert.Empty(Diagnose("consts.b", ("g/libhdr.h", "MANIFEST $( bitsperword = 32 $)"),
            ("consts.b", "GET \"libhdr\"\n\nLET size(n) = n * bitsperword")));
    }

    [Fact]
    public void MissingGetSuggestionNamesAnotherFileButNeverTheFileItself()
    {
        var diags = Diagnose("a.b",
            ("a.b", "LET f() = VALOF\n$( LET t = 1\n   RESULTIS t\n$)\n\nLET g(n) BE h(t, n)"),
            ("lib.b", "LET h(x, y) BE RETURN"));

        var info = Assert.Single(diags, d => d.Severity == DiagnosticSeverity.Information);
        Assert.StartsWith("'h' is defined in 'file://", info.Message);
        Assert.Contains("/lib.b' — consider adding a GET directive", info.Message);
        // The name t is local to f, so its use in g gets the plain warning rather than a
        // suggestion pointing back to a.b.
        Assert.Contains(diags, d => d.Message == "Unresolved symbol 't'");
    }
}
