/*
 * Declares private msi.dll entry points for querying an installer database. A caller opens the
 * database, opens a view with a query, executes it and fetches records one at a time. It reads
 * each record's string fields, then closes every record, view and database handle with
 * MsiCloseHandle. Each call returns a status code that is compared against the constants below.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App2;

internal static partial class MsiNativeMethods
{
    private const uint Ok = 0u;
    /// <summary>
    /// ERROR_MORE_DATA means the buffer passed to MsiRecordGetString was too small for the field.
    /// </summary>
    private const uint MoreData = 234u;

    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, nint persist, out nint database);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint database, string query, out nint view);

    [DllImport("msi.dll", EntryPoint = "MsiViewExecute", ExactSpelling = true)]
    private static extern uint MsiViewExecute(nint view, nint record);

    [DllImport("msi.dll", EntryPoint = "MsiViewFetch", ExactSpelling = true)]
    private static extern uint MsiViewFetch(nint view, out nint record);

    [DllImport("msi.dll", EntryPoint = "MsiCreateRecord", ExactSpelling = true)]
    private static extern nint MsiCreateRecord(uint fieldCount);

    [DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(nint record, uint field, string value);

    /// <summary>
    /// On input, length is the buffer capacity in chars; on return, it is the string length without
    /// the terminator. After MoreData, retry with a buffer of that length plus one.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(nint record, uint field, StringBuilder value, ref uint length);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(nint handle);
}
