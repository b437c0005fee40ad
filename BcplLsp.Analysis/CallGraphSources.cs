/*
 * Declares two interfaces: one lists files and supplies each file's parsed AST, the other resolves
 * a file path into a CallGraphResolvedFile.
 */
using BcplLsp.Parser;

using System.Collections.Immutable;

namespace BcplLsp.Analysis;

public interface ICallGraphIndex
{
    List<string> Files();
    Program GetAst(string path);
}

public interface ICallGraphResolver
{
    CallGraphResolvedFile Resolve(string path);
}
