/*
 * Records a span of source code. The file number, line and position in the line are fixed by the
 * constructor. Start and end positions and source text begin as 0, 0 and empty and are set later.
 */
namespace LiquidCompiler {
    public class CodeSegment {
        // --- Properties ---

        public int FileNumber   { get; }
        public int LineNumber   { get; }
        public int LinePosition { get; }

        public int StartPosition { get; set; }
        public int EndPosition   { get; set; }

        public string SourceCode { get; set; }

        // --- Methods ---

        public CodeSegment(int fileNumber, int lineNumber, int linePosition) {
            FileNumber   = fileNumber;
            LineNumber   = lineNumber;
            LinePosition = linePosition;

            StartPosition = 0;
            EndPosition   = 0;

            SourceCode = "";
        }
    } // end CodeSegment
} // end namespace
