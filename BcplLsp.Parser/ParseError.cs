namespace BcplLsp.Parser;

/// <summary>A syntax error recorded during parsing.</summary>
public sealed record ParseError(string Message, int Line, int Column, int EndLine, int EndColumn);
