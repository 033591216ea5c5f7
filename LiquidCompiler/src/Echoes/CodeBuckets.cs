/*
 * Groups nine CodeBucket instances built on one shared Lexer. They are exposed through get-only
 * properties, so callers can fill and clear the buckets but cannot replace them.
 */
namespace LiquidCompiler.Echoes
{
    public class CodeBuckets
    {
        private Lexer lexer;

        public CodeBuckets(Lexer lexer)
        {
            this.lexer = lexer;

            Target     = new CodeBucket(lexer);
            Cast       = new CodeBucket(lexer);
            Expr       = new CodeBucket(lexer);
            SubExpr    = new CodeBucket(lexer);
            Code       = new CodeBucket(lexer);
            Cleanup    = new CodeBucket(lexer);
            EndFunc    = new CodeBucket(lexer);
            EndClass   = new CodeBucket(lexer);
            EndProcess = new CodeBucket(lexer);
        }

        public CodeBucket Target  { get;  }
        public CodeBucket Cast    { get;  }
        public CodeBucket Expr    { get; }
        public CodeBucket SubExpr { get; }
        public CodeBucket Code    { get; }

        public CodeBucket Cleanup    { get; }
        public CodeBucket EndFunc    { get; }
        public CodeBucket EndClass   { get; }
        public CodeBucket EndProcess { get; }

        /// <summary>
        /// Empties each bucket in place, so references held elsewhere stay valid and now see empty
        /// lists.
        /// </summary>
        public void Clear()
        {
            Target.Clear();
            Cast.Clear();
            Expr.Clear();
            SubExpr.Clear();
            Code.Clear();
            Cleanup.Clear();
            EndFunc.Clear();
            EndClass.Clear();
            EndProcess.Clear();
        }
    }
}
