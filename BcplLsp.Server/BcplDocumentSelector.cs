using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server;
// ....................................................................DocumentSelector..............
// Document selector for BCPL files
internal static class BcplDocumentSelector
{
    // ................................................................Default........
    public static readonly TextDocumentSelector Default = new(
        new TextDocumentFilter { Pattern = "**/*.b" },
        new TextDocumentFilter { Pattern = "**/*.bcpl" });
}
