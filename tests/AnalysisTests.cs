/*
 * Checks the analysis layer without a server. SymbolTableBuilder runs directly on a parsed
 * program, while ScopeResolver and CallGraph run over files that TempTree writes to a temporary
 * folder, using the index and resolver from TempTree.Services. The tests assert symbol kinds and
 * order, which declaration each reference resolves to under nested scopes, and which uses of a
 * name become call-graph edges.
 */
using BcplLsp.Analysis;
using BcplLsp.Parser;
using BcplLsp.Workspace;
using BcplParser = BcplLsp.Parser.Parser;

namespace BcplLsp.Tests;

public class SymbolTableTests
{
    [Fact]
    public void EachDeclarationFormGivesItsKind()
    {
        var builder = new SymbolTableBuilder("file:///t.b");
        builder.Build(new BcplParser(new Lexer("""
            GLOBAL $( g1: 5 $)
            MANIFEST $( size = 10 + 2 $)
            STATIC $( s = 0 $)
            LET f(p) BE
            $( FOR i = 1 TO 3 DO lab: p := i
            $)
            """).Tokenize()).Parse());

        var symbols = builder.AllSymbols.ToDictionary(s => s.Name);
        // AllSymbols keeps declaration order, so the FOR variable i comes after the parameter p,
        // and the label lab comes last.
        Assert.Equal(["g1", "size", "s", "f", "p", "i", "lab"], builder.AllSymbols.Select(s => s.Name));
        Assert.Equal(5, symbols["g1"].GlobalNumber);
        // ValueText holds the MANIFEST expression as written, not its value 12.
        Assert.Equal("10 + 2", symbols["size"].ValueText);
        Assert.Equal([SymbolKind.Global, SymbolKind.Constant, SymbolKind.Static, SymbolKind.Function,
            SymbolKind.Parameter, SymbolKind.Variable, SymbolKind.Label], builder.AllSymbols.Select(s => s.Kind));
        Assert.Equal(["p"], symbols["f"].Params);
    }

    [Fact]
    public void InnerDeclarationsShadowParametersWhichShadowOuterNames()
    {
        var root = TempTree.Make(("s.b", """
            LET x = 1
            LET f(x) BE
            $( LET y = x
               $( LET x = y
                  g(x)
               $)
            $)
            LET h() = x
            """));
        var (_, scope) = TempTree.Services(root);

        var refs = scope.Resolve(Path.Combine(root, "s.b")).ResolvedRefs.Where(r => r.Reference.Name == "x").ToList();

        Assert.Equal([2, 4, 7], refs.Select(r => r.Reference.Range.StartLine));
        Assert.Equal(SymbolKind.Parameter, refs[0].Symbol!.Kind);
        Assert.Equal(3, refs[1].Symbol!.DefinitionRange!.Value.StartLine);
        Assert.Equal(0, refs[2].Symbol!.DefinitionRange!.Value.StartLine);
    }
}

public class CallGraphTests
{
    private static (CallGraph Graph, WorkspaceIndex Index, ScopeResolver Scope, string File) Build(string source)
    {
        var root = TempTree.Make(("c.b", source));
        var (index, scope) = TempTree.Services(root);
        var file = Path.Combine(root, "c.b");
        index.EnsureParsed(file);
        return (new CallGraph(new WorkspaceCallGraphResolver(scope), new WorkspaceCallGraphIndex(index)), index, scope, file);
    }

    [Fact]
    public void CallsBecomeEdgesButOtherUsesDoNot()
    {
        var (graph, _, _, _) = Build("LET a() BE\n$( b(); b()\n   x := c\n$)\nAND b() BE c()\nAND c() BE RETURN\nLET x = 0");

        // Each call site is its own edge, so a's two calls give two entries for b. The plain use x
        // := c adds no edge for c.
        Assert.Equal(["a", "a"], graph.CallersOf("b").Select(s => s.CallerName));
        Assert.Equal(["b"], graph.CallersOf("c").Select(s => s.CallerName));
        Assert.Equal(["b", "b"], graph.CalleesOf("a").Select(s => s.CalleeName));
    }

    [Fact]
    public void CreatecoFirstArgumentIsAnEntryAndInvalidateRebuilds()
    {
        var (graph, index, scope, file) = Build("LET main() BE createco(task, 100, other)\nAND task() BE RETURN\nAND other() BE RETURN");

        // Only createco's first argument counts as an entry; neither createco itself nor the later
        // argument other gives an edge.
        Assert.Equal(["task"], graph.CalleesOf("main").Select(s => s.CalleeName));

        // After the new text, both Invalidate calls come before the query, which must then report
        // the call to other in place of task.
        index.Update(file, "LET main() BE other()\nAND task() BE RETURN\nAND other() BE RETURN");
        scope.Invalidate(file);
        graph.Invalidate();
        Assert.Equal(["other"], graph.CalleesOf("main").Select(s => s.CalleeName));
    }
}
