/*
 * Checks process input against a fixed list of switch names and strips environment variables by
 * prefix. FindHostileArgument splits each string with SplitArguments, reduces each token to a bare
 * switch key and returns the first list entry it equals. FindHostileRegistryValue sends registry
 * value names and data through the same check, and RemoveHostileEnvironment deletes matching
 * variables from the current process. The list, the registry path and the prefix all come from
 * resource strings, and the two system-facing methods do nothing when passed the test-mode flag.
 */
namespace App;

using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal static class ProcessArguments
{
    /// <summary>
    /// The first hostile switch named by any token of the arguments, or null.
    /// </summary>
    public static string FindHostileArgument(IEnumerable<string> arguments)
    {
        foreach (var argument in arguments)
        {
            // Null entries are skipped, which also covers registry values whose data was null.
            if (argument is null) continue;

            // One argument may hold several tokens, as when a whole command line or a registry
            // string is passed, so each token is checked on its own.
            foreach (var token in SplitArguments(argument))
            {
                // For "--mode=fast" TrimStart gives "mode=fast" and the split keeps "mode";
                // "/mode" also gives "mode".
                var key = token.TrimStart('-', '/').Split('=', 2)[0];
                foreach (var hostile in Hostile)
                {
                    // The result is the list entry as written, not the token's casing.
                    if (key.Equals(hostile, StringComparison.OrdinalIgnoreCase))
                        return hostile;
                }
            }
        }
        return null;
    }

    /// <summary>Windows command-line tokenizer. Backslashes before
    /// a non-quote are LITERAL; runs of 2i backslashes before a quote are i
    /// literal backslashes + a quote toggle; an ODD run before a quote is i
    /// literal backslashes + a LITERAL quote.</summary>
    public static List<string> SplitArguments(string value)
    {
        var result = new List<string>();
        var token = new System.Text.StringBuilder();
        bool inQuotes = false;
        bool started = false;

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '\\')
            {
                // Counts the whole run of backslashes, leaving i on the first other character or
                // at the end.
                int run = 0;
                while (i < value.Length && value[i] == '\\') { run++; i++; }

                if (i < value.Length && value[i] == '"')
                {
                    // Before a quote every pair yields one backslash: two backslashes then a quote
                    // give one backslash and a quote toggle, while three give one backslash and a
                    // literal quote.
                    token.Append('\\', run / 2);
                    if (run % 2 == 1)
                    {
                        token.Append('"');
                        started = true;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                        started = true;
                    }
                }
                else
                {
                    token.Append('\\', run);
                    // Steps back so the loop's increment lands on the character that ended the run
                    // instead of skipping it.
                    i--;
                    started = true;
                }
                continue;
            }
            if (c == '"')
            {
                inQuotes = !inQuotes;
                // Setting started means a bare pair of quotes still produces an empty token.
                started = true;
                continue;
            }
            if ((c == ' ' || c == '\t' || c == '\r' || c == '\n') && !inQuotes)
            {
                // Whitespace outside quotes ends a token; a run of whitespace adds no empty tokens
                // because started is false after the first one.
                if (started)
                {
                    result.Add(token.ToString());
                    token.Clear();
                    started = false;
                }
                continue;
            }
            token.Append(c);
            started = true;
        }

        // Flushes the last token, which has no trailing whitespace to end it.
        if (started)
            result.Add(token.ToString());

        return result;
    }

    public static string FindHostileRegistryValue(bool isTestMode = false)
    {
        // Outside Windows there is no registry, so nothing is reported.
        if (isTestMode || !OperatingSystem.IsWindows()) return null;

        var captured = new List<string>();
        try
        {
            // The machine-wide and per-user hives are read at the same resource path.
            foreach (var (hive, path) in new[]
            {
                (RegistryHive.LocalMachine, Resources.Strings.BO()), (RegistryHive.CurrentUser, Resources.Strings.BO())
            })
            {
                // Both registry views are opened, since 32-bit and 64-bit entries are kept in
                // separate views on 64-bit Windows.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using var hiveKey = RegistryKey.OpenBaseKey(hive, view);
                    using var key = hiveKey.OpenSubKey(path);
                    if (key is null) continue;

                    foreach (var name in key.GetValueNames())
                    {
                        // Names and data go into one list so a switch in either one is found; data
                        // is turned into text and may be null.
                        captured.Add(name);
                        captured.Add(key.GetValue(name)?.ToString());
                    }
                }
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            // Any access or IO failure returns null, the same as finding nothing, and discards
            // values already gathered.
            return null;
        }

        return FindHostileArgument(captured);
    }

    public static string[] RemoveHostileEnvironment(bool isTestMode = false)
    {
        // In test mode nothing is changed and an empty array is returned.
        if (isTestMode) return Array.Empty<string>();

        var removed = new List<string>();
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Names are matched case-insensitively by prefix and collected first; deletion happens
            // in a separate loop, not during the enumeration.
            if (entry.Key is string name && name.StartsWith(Resources.Strings.Bo(), StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
        }
        foreach (var name in removed)
            Environment.SetEnvironmentVariable(name, null);
        // The caller receives the removed names, an empty array when none matched.
        return removed.ToArray();
    }

    /// <summary>
    /// For each token these entries are tried in order, and the first equal one is returned.
    /// </summary>
    private static readonly string[] Hostile =
    {
        Resources.Strings.BP(), Resources.Strings.Bp(), Resources.Strings.BQ(), Resources.Strings.Bq(), Resources.Strings.BR()
    };
}
