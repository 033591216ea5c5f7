/*
 * One source line and its file and line numbers, copied into each token.
 */
namespace LiquidCompiler.Echoes
{
    public struct Line {
        public string Data { get; set; }
        public int FileNumber { get; set; }
        public int LineNumber { get; set; }
    }
}
