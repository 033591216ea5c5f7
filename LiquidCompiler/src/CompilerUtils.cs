/*
 * Declares the shared enums and the delegate type that the compiler's symbol table and parser use:
 * member access levels, compression formats, punctuation delimiters and the language's keywords.
 * Access levels are compared by value, and Extends in the symbol table passes on only Public and
 * Protected members.
 */
using System;


namespace LiquidCompiler
{
    /// <summary>
    /// Private starts at 1, so Protected is 2 and Public is 3, while None stays 0 and names a
    /// member with no access level.
    /// </summary>
    public enum AccessModifier
    {
        None,
        Private = 1,
        Protected,
        Public
    }

    public enum CompressionType
    {
        Deflate,
        GZip
    }

    public enum Delimiter
    {
        None,
        Period,
        Comma,
        Colon,
        Semicolon,
        OpenParen,
        CloseParen,
        OpenBrace,
        CloseBrace,
        OpenCurlyBrace,
        CloseCurlyBrace
    }

    /// <summary>
    /// Signature of a callback that takes an integer id; the symbol table wraps one in a Target
    /// when a method or function is added by stub.
    /// </summary>
    public delegate void FunctionDelegate(int id);

    public enum Keyword
    {
        None,
        Library,
        Import,
        Process,
        Widget,
        Retro,
        App,
        Applet,
        GLApp,
        Console,
        Null,
        True,
        False,
        Const,
        Bool,
        Byte,
        Short,
        Int,
        Long,
        Float,
        Double,
        String,
        Color,
        Function,
        Ref,
        To,
        As,
        Is,
        IsNot,
        Abstract,
        Final,
        Class,
        Extends,
        Private,
        Protected,
        Public,
        Override,
        Virtual,
        Method,
        Main,
        This,
        Var,
        Get,
        Set,
        New,
        Base,
        Goto,
        If,
        Unless,
        Else,
        Switch,
        Case,
        Default,
        Do,
        While,
        Until,
        For,
        ForEach,
        In,
        Continue,
        Break,
        Return,
        Fail
    }
}
