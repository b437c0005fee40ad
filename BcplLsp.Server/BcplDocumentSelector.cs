/*
 * Declares which documents the server handles: any file whose path ends in .b or .bcpl.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace BcplLsp.Server;
// Document selector for BCPL files
internal static class BcplDocumentSelector
{
    public static readonly TextDocumentSelector Default = new(
        new TextDocumentFilter { Pattern = "**/*.b" },
        new TextDocumentFilter { Pattern = "**/*.bcpl" });
}
