using System;

namespace LiquidCompiler {
    // a compile error in the source; the compiler reports its message with the token's file and line
    public class CompilerException : Exception {
        public CompilerException(string message) : base(message) {
        }
    } // end CompilerException
} // end namespace
