using System.Text;

namespace App2;

internal static partial class MsiNativeMethods
{
    /// <summary>
    /// Reads the named properties from an installer's Property table; a property the table lacks
    /// is left out. Null when the database can't be opened.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadProperties(string msiPath, string[] properties)
    {
        // 0 is MSIDBOPEN_READONLY.
        if (MsiOpenDatabase(msiPath, 0, out nint database) != Ok) return null;
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (string name in properties)
            {
                if (MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out nint view) != Ok) continue;
                nint query = MsiCreateRecord(1);
                try
                {
                    if (MsiRecordSetString(query, 1, name) != Ok || MsiViewExecute(view, query) != Ok
                        || MsiViewFetch(view, out nint row) != Ok) continue;
                    try
                    {
                        uint length = 0;
                        var value = new StringBuilder(1);
                        uint result = MsiRecordGetString(row, 1, value, ref length);
                        if (result == MoreData)
                        {
                            value = new StringBuilder((int)length + 1);
                            length++;
                            result = MsiRecordGetString(row, 1, value, ref length);
                        }
                        if (result == Ok) found[name] = value.ToString();
                    }
                    finally { MsiCloseHandle(row); }
                }
                finally
                {
                    MsiCloseHandle(query);
                    MsiCloseHandle(view);
                }
            }
        }
        finally { MsiCloseHandle(database); }
        return found;
    }
}
