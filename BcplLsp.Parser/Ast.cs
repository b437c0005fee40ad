/*
 * Declares the immutable record types that make up the parser's syntax tree. Every node must be
 * given a Range when it is created. List properties start as empty arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace BcplLsp.Parser;

// Base of all syntax tree nodes
public abstract record AstNode
{
    /// <summary>
    /// Because this is required, any object initializer for any node type that leaves out Range
    /// fails to compile.
    /// </summary>
    public required Range Range { get; init; }
}

// Top-level program
public sealed record Program : AstNode
{
    public IReadOnlyList<AstNode> Declarations { get; init; } = Array.Empty<AstNode>();
}

// Sections, get, needs, globals, manifest
public sealed record Section : AstNode
{
    public string                 Name         { get; init; } = "";
    public IReadOnlyList<AstNode> Declarations { get; init; } = Array.Empty<AstNode>();
}

public sealed record GetDirective : AstNode
{
    public string Filename { get; init; } = "";
}

public sealed record NeedsDirective : AstNode
{
    public string Name { get; init; } = "";
}

// Declarations
public sealed record LetDecl : AstNode
{
    public string                Name       { get; init; } = "";
    /// <summary>
    /// Names can hold several entries while Name holds one string, so code that handles
    /// multi-declarations should read Names and not only Name.
    /// </summary>
    public IReadOnlyList<string> Names      { get; init; } = Array.Empty<string>();  // all names for multi-decl: let a,b,c
    public IReadOnlyList<Range>  NameRanges { get; init; } = Array.Empty<Range>();   // ranges of the names in Names
    public IReadOnlyList<string> Params     { get; init; } = Array.Empty<string>();
    public bool                  IsFunction { get; init; }
    /// <summary>
    /// Body is neither required nor defaulted, so it stays null unless the initializer sets it.
    /// </summary>
    public AstNode               Body       { get; init; }
}

/// <summary>
/// Has the same properties as LetDecl, so consumers can treat both alike.
/// </summary>
public sealed record AndDecl : AstNode
{
    public string                Name       { get; init; } = "";
    public IReadOnlyList<string> Names      { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Range>  NameRanges { get; init; } = Array.Empty<Range>();
    public IReadOnlyList<string> Params     { get; init; } = Array.Empty<string>();
    public bool                  IsFunction { get; init; }
    public AstNode               Body       { get; init; }
}

public sealed record GlobalBlock : AstNode
{
    public IReadOnlyList<GlobalEntry> Entries { get; init; } = Array.Empty<GlobalEntry>();
}

public sealed record GlobalEntry : AstNode
{
    public string Name      { get; init; } = "";
    /// <summary>
    /// NameRange is not required, unlike Range, so an entry built without it keeps the default
    /// value of Range.
    /// </summary>
    public Range  NameRange { get; init; }
    public int?   Number    { get; init; }   // optional global number
}

public sealed record ManifestBlock : AstNode
{
    public IReadOnlyList<ManifestEntry> Entries { get; init; } = Array.Empty<ManifestEntry>();
}
