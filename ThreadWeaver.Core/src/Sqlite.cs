using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ThreadWeaver.Core
{
    /// <summary>
    /// A thin, synchronous wrapper over the sqlite3 C API — just the calls this program uses.
    /// Parameters are bound by 1-based index.
    /// </summary>
    public sealed class SqliteDb : IDisposable
    {
        private nint _db;
        public string Path { get; private set; }

        public SqliteDb(string path)
        {
            Native.EnsureLoaded();
            Path = path;

            // FULLMUTEX serialises native calls on this connection; statements and the cache here
            // are not guarded by it.
            int rc = Native.sqlite3_open_v2(Utf8(path), out _db,
                Native.OPEN_READWRITE | Native.OPEN_CREATE | Native.OPEN_FULLMUTEX, nint.Zero);
            if (rc != Native.SQLITE_OK)
            {
                // On failure SQLite may still return a handle that carries the message and has to
                // be closed.
                string msg = _db != nint.Zero ? Error() : "error " + rc;
                if (_db != nint.Zero) { Native.sqlite3_close_v2(_db); }
                _db = nint.Zero;
                throw new SqliteException("Couldn't open " + path + ": " + msg, rc);
            }

            // Wait a little on a lock rather than failing.
            Native.sqlite3_busy_timeout(_db, 5000);
        }

        /// <summary>Run one or more statements with no results (DDL, transaction control). SQLite's
        /// exec parses whole scripts with comments and multiple statements.</summary>
        public void Execute(string sql)
        {
            nint err;
            // Parameters can't be bound here; SQL with values goes through Run or Prepare.
            int rc = Native.sqlite3_exec(_db, Utf8(sql), nint.Zero, nint.Zero, out err);
            if (rc != Native.SQLITE_OK)
            {
                string msg = err != nint.Zero ? FromUtf8(err, -1) : Error();
                // The message is allocated by SQLite and has to be freed with sqlite3_free, not by
                // .NET.
                if (err != nint.Zero) { Native.sqlite3_free(err); }
                throw new SqliteException(msg + " [" + Shorten(sql) + "]", rc);
            }
        }

        /// <summary>Prepare a statement, once per distinct SQL string; asking again for the same SQL
        /// returns the cached statement, reset with its bindings cleared. Results are pulled with
        /// Step/GetText/GetLong; bind parameters with Bind.</summary>
        public SqliteStatement Prepare(string sql)
        {
            SqliteStatement cached;
            if (_cache.TryGetValue(sql, out cached))
            {
                // Only one live use per SQL string: a cached statement still being stepped
                // elsewhere is reset under it.
                cached.Reset();
                return cached;
            }

            nint st, tail;
            byte[] bytes = Utf8(sql);
            // The length passed includes the trailing NUL; SQLite stops at the NUL. Text after the
            // first statement is ignored.
            int rc = Native.sqlite3_prepare_v2(_db, bytes, bytes.Length, out st, out tail);
            if (rc != Native.SQLITE_OK) { throw new SqliteException(Error() + " [" + Shorten(sql) + "]", rc); }
            cached = new SqliteStatement(this, st);
            _cache[sql] = cached;
            return cached;
        }

        public SqliteStatement Prepare(string sql, params object[] args)
        {
            SqliteStatement st = Prepare(sql);
            // Arguments bind in order to ?1, ?2 and so on; extra or missing arguments aren't
            // checked here.
            for (int i = 0; i < args.Length; i++) { st.Bind(i + 1, args[i]); }
            return st;
        }

        /// <summary>Execute a non-query with positional parameters.</summary>
        public void Run(string sql, params object[] args)
        {
            Prepare(sql, args).Run();
        }

        /// <summary>Run a query and return the single integer result of its first row (0 if none).</summary>
        public long Scalar(string sql, params object[] args)
        {
            SqliteStatement st = Prepare(sql, args);
            // A NULL first column also reads as 0.
            long result = st.Step() ? st.GetLong(0) : 0;
            // Reset at once so the statement releases its read lock and is ready for its next use.
            st.Reset();
            return result;
        }

        /// <summary>Same, but returns the first row's first column as text (null if no rows or null).</summary>
        public string ScalarText(string sql, params object[] args)
        {
            SqliteStatement st = Prepare(sql, args);
            string result = st.Step() ? st.GetText(0) : null;
            st.Reset();
            return result;
        }

        public long LastInsertRowId { get { return Native.sqlite3_last_insert_rowid(_db); } }

        /// <summary>Rows changed by the most recent statement.</summary>
        public int Changes { get { return Native.sqlite3_changes(_db); } }

        public bool InTransaction { get { return Native.sqlite3_get_autocommit(_db) == 0; } }

        internal string Error()
        {
            return FromUtf8(Native.sqlite3_errmsg(_db), -1);
        }

        // One statement object per distinct SQL string. See Prepare above.
        private readonly Dictionary<string, SqliteStatement> _cache = new Dictionary<string, SqliteStatement>();

        public void Dispose()
        {
            // Every statement has to be finalised before close, or the connection stays open.
            foreach (SqliteStatement st in _cache.Values) { st.Finalise(); }
            _cache.Clear();

            if (_db != nint.Zero)
            {
                // close_v2 defers the close if SQLite objects are still live, instead of failing.
                Native.sqlite3_close_v2(_db);
                _db = nint.Zero;
            }
        }

        // --- char helpers ---

        /// <summary>UTF-8 with a trailing NUL, for passing to the C API as a NUL-terminated string.</summary>
        internal static byte[] Utf8(string s)
        {
            byte[] content = Encoding.UTF8.GetBytes(s ?? "");
            // The array is one longer than the content and left zeroed there, giving the
            // terminating NUL.
            byte[] result = new byte[content.Length + 1];
            Buffer.BlockCopy(content, 0, result, 0, content.Length);
            return result;
        }

        /// <summary>Decodes UTF-8 from native memory; a negative length reads up to the NUL.</summary>
        internal static string FromUtf8(IntPtr p, int len)
        {
            if (p == nint.Zero) { return null; }
            if (len < 0)
            {
                len = 0;
                // Only for NUL-terminated strings; UTF-8 never has a zero byte inside a character.
                while (Marshal.ReadByte(p, len) != 0) { len++; }
            }
            if (len <= 0) { return ""; }
            byte[] content = new byte[len];
            Marshal.Copy(p, content, 0, len);
            return Encoding.UTF8.GetString(content);
        }

        private static string Shorten(string sql)
        {
            sql = (sql ?? "").Replace("\n", " ").Trim();
            return sql.Length <= 120 ? sql : sql.Substring(0, 120) + "…";
        }
    }

    /// <summary>
    /// One prepared statement. Bind values positionally (1-based), step to results, and Reset()
    /// to re-run it with new binds.
    /// </summary>
    public sealed class SqliteStatement
    {
        private readonly SqliteDb _db;
        private nint _st;

        internal SqliteStatement(SqliteDb db, nint handle)
        {
            _db = db;
            _st = handle;
        }

        public void Bind(int index, object value)
        {
            int rc;
            if (value == null) { rc = Native.sqlite3_bind_null(_st, index); }
            else if (value is string) { rc = BindText(index, (string)value); }
            else if (value is bool) { rc = Native.sqlite3_bind_int64(_st, index, (bool)value ? 1 : 0); }
            else if (value is int) { rc = Native.sqlite3_bind_int64(_st, index, (int)value); }
            else if (value is long) { rc = Native.sqlite3_bind_int64(_st, index, (long)value); }
            else if (value is double) { rc = Native.sqlite3_bind_double(_st, index, (double)value); }
            else { rc = BindText(index, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); }

            if (rc != Native.SQLITE_OK) { throw new SqliteException("Bind failed: " + _db.Error(), rc); }
        }

        private int BindText(int index, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            // TRANSIENT makes SQLite copy the bytes, since the managed array can move or be
            // collected after the call.
            return Native.sqlite3_bind_text(_st, index, bytes, bytes.Length, Native.SQLITE_TRANSIENT);
        }

        /// <summary>True while a row is available; false once the statement is done (SQLITE_DONE).</summary>
        public bool Step()
        {
            int rc = Native.sqlite3_step(_st);
            if (rc == Native.SQLITE_ROW) { return true; }
            if (rc == Native.SQLITE_DONE) { return false; }
            string msg = _db.Error();
            // Resetting after an error leaves the statement reusable from the cache.
            Native.sqlite3_reset(_st);
            throw new SqliteException(msg, rc);
        }

        /// <summary>Execute to completion (ignoring any rows).</summary>
        public void Run()
        {
            while (Step()) { }
            Reset();
        }

        public void Reset()
        {
            Native.sqlite3_reset(_st);
            // Bindings are cleared too, so a reused statement never carries over a previous value.
            Native.sqlite3_clear_bindings(_st);
        }

        public long GetLong(int col) { return Native.sqlite3_column_int64(_st, col); }
        /// <summary>
        /// Truncates values outside the int range.
        /// </summary>
        public int GetInt(int col) { return (int)Native.sqlite3_column_int64(_st, col); }
        public double GetDouble(int col) { return Native.sqlite3_column_double(_st, col); }
        public bool GetBool(int col) { return Native.sqlite3_column_int64(_st, col) != 0; }
        public bool IsNull(int col) { return Native.sqlite3_column_type(_st, col) == 5; }   // SQLITE_NULL

        /// <summary>UTF-8 text of a column (null if the column's value is NULL).</summary>
        public string GetText(int col)
        {
            IntPtr p = Native.sqlite3_column_text(_st, col);
            if (p == nint.Zero) { return null; }
            // Read after column_text so the byte count is for the UTF-8 form.
            int len = Native.sqlite3_column_bytes(_st, col);
            return SqliteDb.FromUtf8(p, len);
        }

        internal void Finalise()
        {
            // Clearing the handle makes a second Finalise do nothing.
            if (_st != nint.Zero) { Native.sqlite3_finalize(_st); }
            _st = nint.Zero;
        }
    }

    public sealed class SqliteException : Exception
    {
        public int Code { get; private set; }
        public SqliteException(string message, int code) : base(message) { Code = code; }
    }
}
