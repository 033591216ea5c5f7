using LiquidCompiler;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A code document for SQL scripts: a plain code document with the SQL data type and the .sql
    /// file filter.
    /// </summary>
    public class SqlCode : Code
    {
        public SqlCode(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "SqlCode";
        }

        /// <summary>
        /// The base call runs first and creates the highlighter when asked; the data type and
        /// filter it sets are then overwritten here.
        /// </summary>
        public void Constructor(bool isSyntaxHighlighted)
        {
            base.Constructor(isSyntaxHighlighted);
            dataType = DataType.SqlCode;
            fileFilter = "SQL files (*.sql)|*.sql";
        }
    }
}
