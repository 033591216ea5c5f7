/*
 * Wraps an SQLite connection as a sandboxed object, opening either an unnamed database or a file
 * resolved through the owning process's file manager. Every query, reader, key and logging member
 * forwards to that one SQLite instance. ExecuteNonQuery, GetKey, InsertKey and UpdateKey first
 * check a result or a key's existence and report problems through RaiseError with an ErrorCode. A
 * Constructor overload must run before any other member, because sqLite starts out null. Dispose
 * closes the connection, and shutdown drops the reference to it.
 */
using System.Collections.Generic;
using System.IO;

namespace BrivoZo.Liquid {

public class Database : Object {
    protected string name;
    protected string path;
    /// <summary>
    /// Stays null until a Constructor overload creates and opens it; the properties and forwarding
    /// methods all dereference it directly.
    /// </summary>
    protected SQLite sqLite = null;

    public string Name {
        get { return name; }
    }

    public string Path {
        get { return path; }
    }

    public bool HasErrors {
        get { return sqLite.HasErrors; }
    }

    public bool HasRows {
        get { return sqLite.HasRows; }
    }

    public int RecordsAffected {
        get { return sqLite.RecordsAffected; }
    }

    public Database(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
        return "Database";
    }

    public void Constructor() {
        base.Constructor();

        // With no path given, the object reports a fixed display name and an empty Path, and
        // SQLite.Open is called without a file.
        name = "Untitled.db";
        path = "";

        sqLite = new SQLite();
        sqLite.Open();
    }

    public void Constructor(string path) {
        base.Constructor();

        var fullPath = process.FileManager.GetFullPath(path);
        // Name is only the last segment of the resolved path, e.g. a path resolving to
        // "/data/app/store.db" yields Name "store.db" while Path keeps the full string.
        name = System.IO.Path.GetFileName(fullPath);
        this.path = fullPath;
        sqLite = new SQLite();
        sqLite.Open(fullPath, false);
    }

    public void ClearError() {
        sqLite.ClearError();
    }

    public void CloseDataReader() {
        sqLite.CloseDataReader();
    }

    public void DeleteKey(string table, string key) {
        sqLite.DeleteKey(table, key);
    }

    public int ExecuteNonQuery(string sql) {
        var recordsAffected = sqLite.ExecuteNonQuery(sql);

        // SQLite.ExecuteNonQuery returns -1 on failure; the error text is fetched and flattened
        // onto one line before being raised as BadSQL, e.g. "near x\r\nsyntax error" becomes "near
        // x - syntax error".
        if (recordsAffected == -1) {
            var error = sqLite.GetError();
            error = error.Replace("\r\n", " - ");
            RaiseError(ErrorCode.BadSQL, error);
            return -1;
        }

        return recordsAffected;
    }

    public bool ExecuteReader(string sql) {
        return sqLite.ExecuteReader(sql);
    }

    public string ExecuteScalar(string sql) {
        return sqLite.ExecuteScalar(sql);
    }

    public List<string> GetColumns(string table) {
        return sqLite.GetColumns(table);
    }

    public string GetError() {
        return sqLite.GetError();
    }

    public string GetKey(string table, string key) {
        // A missing key raises KeyNotFound, and "" is returned so the caller still gets a string.
        if (!sqLite.HasKey(table, key)) {
            RaiseError(ErrorCode.KeyNotFound, key);
            return "";
        }

        return sqLite.GetKey(table, key);
    }

    public string GetKeySafe(string table, string key) {
        // Unlike GetKey, a missing key is not reported, so a missing key and a key stored with an
        // empty value both come back as "".
        if (!sqLite.HasKey(table, key)) {
            return "";
        }

        return sqLite.GetKey(table, key);
    }

    public string GetName(int index) {
        return sqLite.GetName(index);
    }

    public string GetNames() {
        return sqLite.GetNames();
    }

    public List<string> GetNamesList() {
        return sqLite.GetNamesList();
    }

    public string GetResult(int index) {
        return sqLite.GetResult(index);
    }

    public string GetResults() {
        return sqLite.GetResults();
    }

    public List<string> GetResultsList() {
        return sqLite.GetResultsList();
    }

    public List<string> GetTables() {
        return sqLite.GetTables();
    }

    public string GetVersion() {
        return sqLite.GetVersion();
    }

    public bool HasKey(string table, string key) {
        return sqLite.HasKey(table, key);
    }

    public int InsertKey(string table, string key, string value) {
        // An existing key raises DuplicateKey and returns 0 without writing; UpsertKey is the
        // variant that skips this check.
        if (sqLite.HasKey(table, key)) {
            RaiseError(ErrorCode.DuplicateKey, key);
            return 0;
        }

        return sqLite.InsertKey(table, key, value);
    }

    public void LogToFile(string path) {
        var fullPath = process.FileManager.GetFullPath(path);
        sqLite.LogToFile(fullPath);
    }

    public bool Read() {
        return sqLite.Read();
    }

    public int RunScript(string path) {
        var fullPath = process.FileManager.GetFullPath(path);
        // The whole file is read into memory and sent as one SQL string; its result is returned as
        // is, so a -1 here does not go through the BadSQL path that ExecuteNonQuery uses.
        var sql = File.ReadAllText(fullPath);
        return sqLite.ExecuteNonQuery(sql);
    }

    public void StopLogging() {
        sqLite.StopLogging();
    }

    public int UpdateKey(string table, string key, string value) {
        // Only existing keys are updated; a missing key raises KeyNotFound and returns 0 as the
        // affected count.
        if (!sqLite.HasKey(table, key)) {
            RaiseError(ErrorCode.KeyNotFound, key);
            return 0;
        }

        return sqLite.UpdateKey(table, key, value);
    }

    public int UpsertKey(string table, string key, string value) {
        return sqLite.UpsertKey(table, key, value);
    }

    protected override void dispose() {
        // The null-conditional call skips Close when sqLite is null, as it is before any
        // Constructor runs or after shutdown cleared it.
        sqLite?.Close();
        base.dispose();
    }

    protected override void shutdown() {
        sqLite = null;
        base.shutdown();
    }
}

}
