/*
 * Holds one token with its text, namespace, value, scope, block, jump values and source line and
 * position, and formats a short one-line description of it.
 */
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// As a struct it is copied on assignment, so setting a field on a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct FatToken
    {
        public Token Token { get; set; }
        public string Lexeme { get; set; }
        public string Namespace { get; set; }
        public Boolean IsInt { get; set; }
        public Value Value { get; set; }
        public Int32 Scope { get; set; }
        public Block Block { get; set; }
        public Int32 Jump { get; set; }
        public Int32 JumpEnd { get; set; }
        public Int32 JumpExitFunc { get; set; }
        public Int32 LineNumber { get; set; }
        public Int32 LinePosition { get; set; }

        public override string ToString()
        {
            // The single quotes keep an empty or whitespace lexeme visible in the output.
            return String.Format("Token {0}, LN: {1}, LP: {2}, Lexeme: '{3}'",
                Token, LineNumber, LinePosition, Lexeme);
        }
    }
}
