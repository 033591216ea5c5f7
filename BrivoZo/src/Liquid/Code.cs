/*
 * Adds optional syntax colouring to a text document. A highlighter is requested from the sandbox's
 * object factory when colouring is first switched on and handed back to the object pool in
 * shutdown. The SyntaxHighlight overloads pass the cell list and an index range to it and do
 * nothing while colouring is off.
 */
using LiquidCompiler;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A text document with optional syntax colouring. The highlighter is created once, in
    /// Constructor or through IsSyntaxHighlighted, and only when colouring is requested.
    /// </summary>
    public class Code : Text
    {
        protected bool isSyntaxHighlighted;
        protected SyntaxHighlighter syntaxHighlighter;

        public bool IsSyntaxHighlighted
        {
            get { return isSyntaxHighlighted; }
            // Switching off keeps the highlighter, so switching back on reuses it instead of
            // requesting another.
            set
            {
                isSyntaxHighlighted = value;
                if (value && syntaxHighlighter == null)
                    syntaxHighlighter = sandbox.ObjectFactory.NewSyntaxHighlighter(thisId);
            }
        }

        public Code(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Code";
        }

        public void Constructor(bool isSyntaxHighlighted)
        {
            // Text's setup runs first, then the type and filter are overwritten; BasicCode
            // overwrites them again after calling this.
            Constructor();
            dataType = DataType.Code;
            fileFilter = "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
            this.isSyntaxHighlighted = isSyntaxHighlighted;

            if (isSyntaxHighlighted)
            {
                syntaxHighlighter = sandbox.ObjectFactory.NewSyntaxHighlighter(thisId);
            }
        }

        public void SyntaxHighlight()
        {
            // Covers every cell, from index 0 to the last index inclusive.
            if (isSyntaxHighlighted)
                SyntaxHighlight(0, cells.Count - 1);
        }

        public void SyntaxHighlight(int startIndex, int endIndex)
        {
            if (isSyntaxHighlighted)
                syntaxHighlighter.Highlight(cells, startIndex, endIndex);
        }

        public static string GetKeywords()
        {
            return LiquidCompiler.Program.GetKeywords();
        }

        public static string GetClasses()
        {
            return LiquidCompiler.Program.GetLiquidClasses();
        }

        protected override void shutdown()
        {
            // Returned to the pool before Text shuts down, and the field cleared so this object no
            // longer holds the pooled highlighter.
            sandbox.ObjectPool.Free(syntaxHighlighter);
            syntaxHighlighter = null;
            base.shutdown();
        }
    }
}
