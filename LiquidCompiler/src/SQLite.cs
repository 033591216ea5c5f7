/*
 * Wraps one System.Data.SQLite connection and the reader from its latest query. Open must run
 * first. Each execute method then clears the stored error and logs the SQL when logging is on. On
 * an exception it keeps the message for GetError and HasErrors instead of throwing. A successful
 * ExecuteReader leaves its reader for Read and the Get* methods, which act on the current row or
 * columns. ExecuteReader, Insert and RunScript return true on failure. Close releases reader and
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace LiquidCompiler {
    public class SQLite {
        /// <summary>
        /// Null until Open and again after Close; every command runs on it.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Reader from the latest successful executeReader; Read, the Get* methods, HasRows and
        /// submit use it.
        /// </summary>
        private SQLiteDataReader dataReader;

        private bool   logging;
        private string logPath;

        /// <summary>
        /// Empty after a successful execute call; otherwise the exception message.
        /// </summary>
        private string error;

        // --- Properties ---

        public bool HasErrors => error != "";
        public bool HasRows    => dataReader != null && dataReader.HasRows;
        /// <summary>
        /// 0 when no query has produced a reader.
        /// </summary>
        public int  RecordsAffected   => dataReader?.RecordsAffected ?? 0;

        // --- Methods ---

        public SQLite() {
            error = "";
        }

        // --- Basics ---

        public void Open() {
            // Private in-memory database whose data lasts only while this connection is open.
            connection = new SQLiteConnection("Data Source=:memory:;Version=3;");
            connection.Open();
        }

        public void Open(string path, bool missionCritical = false) {
            if(!missionCritical) {
                // Synchronous=OFF with WAL journaling speeds up writes but gives up durability on
                // a crash or power loss; missionCritical keeps SQLite's defaults.
                connection = new SQLiteConnection("Data Source=" + path + ";Version=3;Synchronous=OFF;Journal Mode=WAL;");
                connection.Open();
            } else {
                connection = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                connection.Open();
            }
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        [SuppressMessage("ReSharper", "InvertIf")]
        public string GetVersion() {
            string sql = "SELECT SQLITE_VERSION()";
            return ExecuteScalar(sql);
        }

        public string GetError() {
            return error;
        }

        public void ClearError() {
            error = "";
        }

        private void log(string contents) {
            if(logging) {
                try {
                    // Each statement becomes one line of the log; a failed write turns logging off
                    // until LogToFile is called again.
                    File.AppendAllText(logPath, contents + "\n");
                } catch(Exception) {
                    logging = false; // file failed, turn logging off
                    logPath = "";
                }
            }
        }

        public void LogToFile(string path) {
            logging = true;
            logPath = path;
        }

        public void StopLogging() {
            logging = false;
            logPath = "";
        }

        // --- Execute SQL ---

        // SQL statement that returns: a scalar value
        // cases: CREATE, DELETE, DROP, UPDATE, INSERT, SELECT
        // returns: the first column in the first row; empty if no results (such as syntax error)
        public string ExecuteScalar(string sql) {
            return executeScalar(sql);
        }

        private string executeScalar(string sql, params SQLiteParameter[] parameters) {
            // Reset first so HasErrors reports on this call alone.
            error = "";
            using(var command = new SQLiteCommand(sql, connection)) {
                // Parameters are bound by name, such as @key in the key-value methods.
                command.Parameters.AddRange(parameters);
                try {
                    log(sql);
                    var result = command.ExecuteScalar();
                    // No row gives null, mapped to "", and a NULL column also prints as "", so an
                    // empty result means failure only when HasErrors is true.
                    return result?.ToString() ?? "";
                } catch(Exception exception) {
                    error = exception.Message;
                    return ""; // failed
                }
            }
        }

        // SQL statement that returns: no results
        // cases: CREATE, DROP,         INSERT, UPDATE, DELETE (for "DELETE FROM", use DELETE ... WHERE 1)
        // returns: number of rows inserted, updated, or deleted (including DELETEs caused by constraints); 0 if none affected
        public int ExecuteNonQuery(string sql) {
            return executeNonQuery(sql);
        }

        private int executeNonQuery(string sql, params SQLiteParameter[] parameters) {
            error = "";
            using(var command = new SQLiteCommand(sql, connection)) {
                command.Parameters.AddRange(parameters);
                try {
                    log(sql);
                    // Row count on success; -1 marks failure, so it can't be mistaken for 0 rows
                    // affected.
                    return command.ExecuteNonQuery();
                } catch(Exception exception) {
                    error = exception.Message;
                    return -1; // failed
                }
            }
        }

        // SQL statement that returns: a subset of rows/columns
        // cases: SELECT
        // uses:    Read(), GetNames(), GetDataTypeName(), GetResult(), GetResults();
        //          use HasRows if SELECT returns some rows and RecordsAffected to get count
        public bool ExecuteReader(string sql) {
            return executeReader(sql);
        }

        private bool executeReader(string sql, params SQLiteParameter[] parameters) {
            error = "";
            using(var command = new SQLiteCommand(sql, connection)) {
                command.Parameters.AddRange(parameters);
                try {
                    log(sql);
                    dataReader = command.ExecuteReader();
                    return false;
                } catch(Exception exception) {
                    error = exception.Message;
                    return true;
                }
            }
        }

        // --- Convert Results ---

        public bool Read() {
            // False with no reader, so a Read loop ends at once.
            return dataReader != null && dataReader.Read();
        }

        // usage: while(Read()) { us each column } until false (EOF)
        // both the row and column arguments are zero-based

        public string GetTableName(int index) {
            return dataReader.GetTableName(index);
        }

        public string GetName(int index) {
            return dataReader.GetName(index);
        }

        /// <summary>
        /// Column names of the current result joined by commas, e.g. "ID,Key,Value".
        /// </summary>
        public string GetNames() {
            string s = "";

            for(int i = 0; i < dataReader.FieldCount; i++) {
                string name = dataReader.GetName(i);
                s += name + ",";
            } // end for

            s = s.TrimEnd(',');
            return s;
        }

        // usage: for(int i = 0; i < fieldCount; i++) { us each column }

        public List<string> GetNamesList() {
            var list = new List<string>();

            for(int i = 0; i < dataReader.FieldCount; i++) {
                string name = dataReader.GetName(i);
                list.Add(name);
            } // end for

            return list;
        }

        public string GetDataTypeName(int index) {
            return dataReader.GetDataTypeName(index);
        }

        // usage: while(Read()) { Echo row, adding commas }

        public string GetResult(int index) {
            // A result with no columns gives "" instead of calling GetValue.
            if(dataReader.FieldCount == 0) {
                return "";
            }

            // Needs a current row from Read; a NULL column gives "".
            return dataReader.GetValue(index).ToString();
        }

        /// <summary>
        /// Values of the current row only, comma-joined like GetNames.
        /// </summary>
        public string GetResults() {
            string s = "";

            for(int i = 0; i < dataReader.FieldCount; i++) {
                object result = dataReader.GetValue(i);
                s += result + ",";
            } // end for

            s = s.TrimEnd(',');
            return s;
        }

        public List<string> GetResultsList() {
            var list = new List<string>();

            for(int i = 0; i < dataReader.FieldCount; i++) {
                object result = dataReader.GetValue(i);
                list.Add(result.ToString());
            } // end for

            return list;
        }

        public List<List<string>> GetResultsTable() {
            var table = new List<List<string>>();

            // Consumes every remaining row, so rows already passed by Read are left out and Read
            // returns false afterwards.
            while(dataReader.Read()) {
                var list = new List<string>();

                for(int i = 0; i < dataReader.FieldCount; i++) {
                    object result = dataReader.GetValue(i);
                    list.Add(result.ToString());
                }

                table.Add(list);
            }

            return table;
        }

        // --- Meta ---

        public List<string> GetTables() {
            // User tables by name, without SQLite's internal sqlite_ tables; null if the query
            // fails.
            string sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
            return Submit(sql);
        }

        public List<string> GetColumns(string table) {
            // Column names come back sorted by name, not by position; an unknown or null table
            // gives no rows.
            string sql = "SELECT p.name FROM sqlite_master m LEFT OUTER JOIN pragma_table_info(m.name) p ON m.name <> p.name WHERE m.name = @table ORDER BY p.name";
            return submit(sql, new SQLiteParameter("@table", table ?? ""));
        }

        // --- Misc ---

        public List<string> Submit(string sql) {
            return submit(sql);
        }

        private List<string> submit(string sql, params SQLiteParameter[] parameters) {
            // Null when the query fails, an empty list when it has no rows; only column 0 of each
            // row is kept.
            if(!executeReader(sql, parameters)) {
                var result = new List<string>();

                while(dataReader.Read()) {
                    string line = GetResult(0);
                    result.Add(line);
                }

                return result;
            }

            return null;
        }

        // --- Query Format Shortcuts ---

        public bool Insert(string table, string[] columns, string[] values) {
            // Table and column names go in as given, and each value becomes a quoted text literal
            // with single quotes doubled, so it's becomes 'it''s'; columns and values pair by
            // position.
            string sql = "INSERT INTO " + table + " (";

            foreach(string c in columns) {
                sql += c + ",";
            }

            sql = sql.TrimEnd(',');
            sql += ") VALUES (";

            foreach(string v in values) {
                string s = v.Replace("'", "''"); // escape single quote
                sql += "'" + s + "',";
            }

            sql = sql.TrimEnd(',');
            sql += ")";

            int rowsAffected = ExecuteNonQuery(sql);

            // 0 rows and -1 (exception) both count as failure.
            if(rowsAffected > 0) {
                return false; // success!
            } else {
                return true; // failed
            }
        }

        // --- Key-Value Table Methods ---

        public bool HasKey(string table, string key) {
            // Expects Key and Value columns (and ID for the insert and update lookups); the table
            // name is concatenated while the key is bound, and a null key stands for "".
            string sql = "SELECT COUNT(*) FROM " + table + " WHERE Key = @key";
            // Util.Int turns a failed query's "" into 0, so an error reads as a missing key.
            return Util.Int(executeScalar(sql, new SQLiteParameter("@key", key ?? ""))) > 0;
        }

        public string GetKey(string table, string key) {
            string sql = "SELECT Value FROM " + table + " WHERE Key = @key";
            return executeScalar(sql, new SQLiteParameter("@key", key ?? ""));
        }

        public int InsertKey(string table, string key, string value) {
            string sql = "INSERT INTO " + table + " (Key, Value) VALUES (@key, @value)";
            // A null value is bound as given, not replaced by "".
            int    n   = executeNonQuery(sql, new SQLiteParameter("@key", key ?? ""), new SQLiteParameter("@value", value));

            if(n == -1) {
                return 0; // exception
            }

            // Returns the row's ID looked up again by key; with several rows for a key, the first
            // one SQLite returns wins.
            sql = "SELECT ID FROM " + table + " WHERE Key = @key";
            n   = Util.Int(executeScalar(sql, new SQLiteParameter("@key", key ?? "")));

            return n;
        }

        /// <summary>
        /// Updates every row with this key and returns its ID like InsertKey, or 0 when no row has
        /// the key or the update fails.
        /// </summary>
        public int UpdateKey(string table, string key, string value) {
            string sql = "UPDATE " + table + " SET Value = @value WHERE Key = @key";
            int    n   = executeNonQuery(sql, new SQLiteParameter("@value", value), new SQLiteParameter("@key", key ?? ""));

            if(n == -1) {
                return 0; // exception
            }

            sql = "SELECT ID FROM " + table + " WHERE Key = @key";
            n   = Util.Int(executeScalar(sql, new SQLiteParameter("@key", key ?? "")));

            return n;
        }

        public int UpsertKey(string table, string key, string value) {
            // A failing count also takes the insert path.
            if(!HasKey(table, key)) {
                return InsertKey(table, key, value);
            } else {
                return UpdateKey(table, key, value);
            }
        }

        public void DeleteKey(string table, string key) {
            string sql = "DELETE FROM " + table + " WHERE Key = @key";
            // The row count is discarded; check HasErrors for failure.
            executeNonQuery(sql, new SQLiteParameter("@key", key ?? ""));
        }

        public bool RunScript(string path) {
            string[] script = File.ReadAllLines(path);
            return RunScript(script);
        }

        /// <summary>
        /// Trimmed lines gather until a line whose untrimmed text ends in ';', then run as one
        /// statement: 'CREATE TABLE t(' and 'a);' run together. The first failing statement stops
        /// the script with true; text after the last ';' runs at the end.
        /// </summary>
        public bool RunScript(string[] script) {
            int    n   = 0;
            string sql = "";

            foreach (string line in script) {
                sql += line.Trim() + "\n";
                // Uses the untrimmed line, so ';' followed by spaces doesn't end the statement
                // yet.
                if(line.EndsWith(";")) {
                    n = ExecuteNonQuery(sql);
                    if(n == -1) {
                        return true; // error
                    } else {
                        sql = "";
                    }
                }
            }

            if(sql != "") {
                n = ExecuteNonQuery(sql);
            }

            // After the loop only the trailing statement can have failed; an empty script gives
            // false.
            return n == -1;
        }

        // --- Close ---

        public void CloseDataReader() {
            // Releases the current reader but keeps the connection for more commands.
            dataReader?.Close();
            dataReader = null;
        }

        public void Close() {
            dataReader?.Close();
            connection?.Close();

            dataReader = null;
            connection = null;

            // Runs a full collection and waits for finalizers, so unreferenced objects are
            // finalized before Close returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    } // end SQLite
} // end namespace
