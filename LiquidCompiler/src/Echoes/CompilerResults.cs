/*
 * A plain data record: public fields, with no constructor or logic, carry a compile run's success
 * flag, file paths, space sizes, timing and error details.
 */
using System;

namespace LiquidCompiler.Echoes
{
    public class CompilerResults
    {
        public bool Success;
        public int LineCount;
        public string InputPath;
        public string InputFile;
        public string OutputPath;
        public string OutputFile;
        public int CodeSpaceInBytes;
        public int DataSpaceInBytes;
        /// <summary>
        /// Stored as text rather than as a duration, so callers must parse it before doing any
        /// arithmetic.
        /// </summary>
        public string ElapsedTime;
        public string Line;
        public string ExceptionMessage;
        public string Exception;
        public string ExceptionStackTrace;
        public string TokenFileName;
        public int TokenLineNumber;
        public int TokenLinePosition;
        public string TokenType;
        public string TokenLexeme;
    }
}
