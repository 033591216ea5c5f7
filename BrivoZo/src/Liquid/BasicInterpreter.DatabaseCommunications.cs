/*
 * Runs the DATABASE statement and its related functions over one shared table, databases, that is
 * indexed directly by handle number. OPEN creates a Database through sandbox.ObjectFactory and
 * stores it in its slot. SCALAR, QUERY, READ and WRITE and the public helpers look up the slot,
 * and each requires it to be filled. CLOSE frees the object through sandbox.ObjectPool and empties
 * the slot. Rows can only be fetched after a QUERY on the same handle has started a reader, which
 * READ then advances one row at a time.
 */
using System;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Runs one or more DATABASE sub-commands on a line until end of line or a colon; an empty
        /// command is an error.
        /// </summary>
        private void basicDatabase()
        {
            // The loop lets several sub-commands share one statement without separators; for
            // example, DATABASE QUERY #1, q$ READ #1, r$ runs both.
            bool gotOne = false;
            while (true)
            {
                switch (currToken)
                {
                    // EOL or a colon ends the statement and is left unconsumed for the caller.
                    case Token.EOL:
                    case Token.Colon:
                        if (!gotOne)
                        {
                            throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        return;
                    case Token.Open:
                        basicDBOpen();
                        break;
                    case Token.Scalar:
                        basicDBScalar();
                        break;
                    case Token.Query:
                        basicDBQuery();
                        break;
                    case Token.Read:
                        basicDBRead();
                        break;
                    case Token.Write:
                        basicDBWrite();
                        break;
                    case Token.Close:
                        basicDBClose();
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                gotOne = true;
            }
        }

        /// <summary>
        /// Opens a database file as a numbered handle; the "#" before the handle is optional.
        /// </summary>
        private void basicDBOpen()
        {
            // Each sub-command begins by stepping past its own keyword, because the loop above
            // only inspects the keyword.
            GetNextToken();
            Value val = ExprString(0);
            // The file name is turned into a full path through fileManager before the handle is
            // parsed or checked.
            string dbname = fileManager.GetFullPath(val.String);
            Match(Token.As);
            GetNextToken();
            // Because the "#" is optional, AS #2 and AS 2 open the same handle.
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            val = ExprReal(0);
            int handle = (int)val.Real;
            // Handles run from 1 to 8; every database command checks this same range.
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            // The handle indexes the table directly, so slot 0 is never used.
            Database database = databases[handle];
            // A handle already in use must be closed first; it is never silently reopened.
            if (database != null)
            {
                throw new BasicException(BasicError.DatabaseOpen);
            }
            // Any exception from the factory becomes UnableToOpenDatabase. The slot stays empty,
            // so the same handle can be opened again later.
            try
            {
                database = sandbox.ObjectFactory.NewDatabase(dbname, thisId);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToOpenDatabase);
            }
            databases[handle] = database;
        }

        private void basicDBScalar()
        {
            // This uses the same handle prologue as the other sub-commands: an optional "#", a
            // numeric handle, a range check and a check that the slot is open.
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value val = ExprReal(0);
            int handle = (int)val.Real;
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            // The SQL text follows a comma after the handle.
            Match(Token.Comma);
            GetNextToken();
            val = ExprString(0);
            string command = val.String;
            // The query runs even without TO, in which case its result is discarded.
            string result = database.ExecuteScalar(command);
            if (currToken == Token.To)
            {
                GetNextToken();
                Match(Token.Identifier);
                string variable = scanner.Identifier.ToLower();
                val = new Value(result);
                ReadVariable(variable, val);
            }
        }

        /// <summary>
        /// QUERY parses the same way as SCALAR, but returns nothing and has no TO clause.
        /// </summary>
        private void basicDBQuery()
        {
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value val = ExprReal(0);
            int handle = (int)val.Real;
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            Match(Token.Comma);
            GetNextToken();
            val = ExprString(0);
            string query = val.String;
            // Only starts a reader; rows are then fetched one at a time by DB READ.
            database.ExecuteReader(query);
        }

        private void basicDBRead()
        {
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value val = ExprReal(0);
            int handle = (int)val.Real;
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            Match(Token.Comma);
            GetNextToken();
            Match(Token.Identifier);
            // The name is lowercased before its last character is checked, so NAME$ and name$
            // refer to the same variable.
            string variable = scanner.Identifier.ToLower();
            // Rows come back as a string, so the target must be a string variable.
            if (variable[variable.Length - 1] != '$')
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            // Gives an empty string once no rows remain or the read fails, rather than an error.
            string result = database.HasRows ? (!database.Read() ? "" : database.GetResults()) : "";
            val = new Value(result);
            ReadVariable(variable, val);
        }

        private void basicDBWrite()
        {
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value val = ExprReal(0);
            int handle = (int)val.Real;
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            Match(Token.Comma);
            GetNextToken();
            val = ExprString(0);
            string command = val.String;
            // The count from ExecuteNonQuery is stored as a numeric value, unlike SCALAR, which
            // always stores a string.
            int result = database.ExecuteNonQuery(command);
            if (currToken == Token.To)
            {
                GetNextToken();
                Match(Token.Identifier);
                string variable = scanner.Identifier.ToLower();
                val = new Value(result);
                ReadVariable(variable, val);
            }
        }

        /// <summary>
        /// The public helpers take a handle that has already been evaluated, and they raise the
        /// same range and not-open errors as the statements.
        /// </summary>
        public string basicDBError(int handle)
        {
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            // Line breaks in the message become ": " so it fits on one output line.
            return database.GetError().Replace("\r\n", ": ");
        }

        /// <summary>
        /// The column names come back as the single string that the database object gives.
        /// </summary>
        public string basicDBNames(int handle)
        {
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            return database.GetNames();
        }

        public bool basicEOQ(int handle)
        {
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            // Returns the row flag as reported by the database object for that handle.
            return database.HasRows;
        }

        private void basicDBClose()
        {
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value val = ExprReal(0);
            int handle = (int)val.Real;
            if (handle < 1 || handle > MAX_DATABASES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Database database = databases[handle];
            if (database == null)
            {
                throw new BasicException(BasicError.DatabaseNotOpen);
            }
            try
            {
                // Any exception while freeing becomes UnableToCloseDatabase. Setting the local
                // variable to null does not touch the table; the slot is cleared below.
                sandbox.ObjectPool.Free(database);
                database = null;
            }
            catch
            {
                throw new BasicException(BasicError.UnableToCloseDatabase);
            }
            // The slot is emptied only after the database is freed, so a failed close leaves the
            // handle still in use.
            databases[handle] = null;
        }
    }
}
