/*
 * Declares the SQLite C entry points called through P/Invoke and decides which shared library the
 * name "sqlite3" resolves to on each platform. EnsureLoaded has to run before the first call into
 * any of these functions, because the runtime consults the resolver when it first binds a
 * DllImport. The constants mirror SQLite's result codes and open flags. SQLITE_TRANSIENT is passed
 * as the destructor when binding text.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ThreadWeaver.Core
{
    /// <summary>The sqlite3 C API calls Sqlite.cs makes, bound to the system's own SQLite library.</summary>
    internal static class Native
    {
        /// <summary>
        /// Every DllImport below names this string, and Resolve only steps in for it.
        /// </summary>
        private const string Lib = "sqlite3";

        public const int SQLITE_OK = 0;
        /// <summary>
        /// sqlite3_step returns SQLITE_ROW while rows remain and SQLITE_DONE once the statement has
        /// finished.
        /// </summary>
        public const int SQLITE_ROW = 100;
        public const int SQLITE_DONE = 101;
        /// <summary>
        /// Open flags are bit values ORed together for sqlite3_open_v2. FULLMUTEX opens the
        /// connection in serialized threading mode.
        /// </summary>
        public const int OPEN_READWRITE = 0x2;
        public const int OPEN_CREATE = 0x4;
        public const int OPEN_FULLMUTEX = 0x10000;
        /// <summary>
        /// The special destructor value -1 tells SQLite to make its own copy of bound text during
        /// the call, so the managed byte array needn't outlive it.
        /// </summary>
        public static readonly nint SQLITE_TRANSIENT = (nint)(-1);

        /// <summary>
        /// Guards the one-time registration: the runtime throws if a resolver is set twice for the
        /// same assembly.
        /// </summary>
        private static bool _loaded;
        private static readonly object _lock = new object();

        /// <summary>Makes "sqlite3" findable once per process: winsqlite3 on Windows, libsqlite3.so.0 elsewhere.</summary>
        public static void EnsureLoaded()
        {
            lock (_lock)
            {
                if (_loaded) { return; }
                // Registered for this assembly only; imports in other assemblies keep the default
                // search.
                NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
                _loaded = true;
            }
        }

        private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            // Returning zero hands any other library name back to the runtime's usual probing.
            if (name != Lib) { return nint.Zero; }
            // Windows tries the system's winsqlite3 first and then a plain sqlite3. Other
            // Unix-like systems try the versioned file name before the unversioned one.
            string[] candidates = OperatingSystem.IsWindows() ? new[] { "winsqlite3", "sqlite3" }
                : OperatingSystem.IsMacOS() ? new[] { "libsqlite3.dylib" }
                : new[] { "libsqlite3.so.0", "libsqlite3.so" };
            foreach (string c in candidates)
            {
                if (NativeLibrary.TryLoad(c, assembly, path, out nint handle)) { return handle; }
            }
            // With no candidate loaded, the runtime falls back to its own search for "sqlite3". A
            // failure there surfaces as DllNotFoundException on the first call.
            return nint.Zero;
        }

        /// <summary>
        /// SQLite reads the filename as zero-terminated UTF-8, so the byte array must end in a 0
        /// byte.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_open_v2(byte[] filename, out nint db, int flags, nint vfs);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_close_v2(nint db);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_busy_timeout(nint db, int ms);
        /// <summary>
        /// errmsg receives memory that SQLite allocated, which is released with sqlite3_free.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_exec(nint db, byte[] sql, nint callback, nint arg, out nint errmsg);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void sqlite3_free(nint p);
        /// <summary>
        /// A negative nByte makes SQLite read the SQL up to its terminating zero.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_prepare_v2(nint db, byte[] sql, int nByte, out nint stmt, out nint tail);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern long sqlite3_last_insert_rowid(nint db);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_changes(nint db);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_get_autocommit(nint db);
        /// <summary>
        /// Points into SQLite's own memory, which stays valid only until the next call on that
        /// connection and must not be freed.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern nint sqlite3_errmsg(nint db);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_null(nint stmt, int index);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_int64(nint stmt, int index, long value);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_double(nint stmt, int index, double value);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_text(nint stmt, int index, byte[] utf8, int nByte, nint destructor);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_step(nint stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_reset(nint stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_clear_bindings(nint stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern long sqlite3_column_int64(nint stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern double sqlite3_column_double(nint stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_type(nint stmt, int col);
        /// <summary>
        /// Text comes back as a UTF-8 pointer. sqlite3_column_bytes gives its length in bytes and
        /// should be called after this function.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern nint sqlite3_column_text(nint stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_bytes(nint stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_finalize(nint stmt);
    }
}
