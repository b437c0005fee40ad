namespace BcplLsp.Tests;

/// <summary>
/// A workspace with a BCPL system (a g/ header folder holding a GLOBAL and a MANIFEST block) and
/// two files that GET it, served by one server for the whole test class.
/// </summary>
public sealed class JobFixture : IDisposable
{
    public string Root { get; }
    public string Header => Path.Combine(Root, "g", "libhdr.h");
    public string A => Path.Combine(Root, "a.b");
    public string B => Path.Combine(Root, "b.b");
    public LspClient Server { get; }

    public JobFixture()
    {
        Root = TempTree.Make(("g/libhdr.h", """
            GLOBAL $(
              start : 1
              writef : 94
              counter : 200
            $)

            MANIFEST $(
              maxsize = 100
            $)
            """), ("a.b", """
            GET "libhdr"

            LET add(x, y) = x + y

            LET start() BE
            $( LET total = add(1, 2)
               counter := total
               writef("%n*n", total)
               createco(worker, 100)
            $)

            AND worker(arg) BE
            $( counter := counter + maxsize
               add(arg, 3)
            $)
            """), ("b.b", """
            GET "LIBHDR"

            LET helper(n) = VALOF
            $( LET k = n * maxsize
               counter := counter + k
            done: RESULTIS k
            $)
            """));
        Server = new LspClient();
        Server.Initialize(Root);
        // b.b is never opened: its symbols come from the background indexer, which is awaited here.
        Server.WaitForIndexed("helper");
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
