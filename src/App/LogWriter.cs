using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SceneHost;

namespace App
{
    /// <summary>
    /// Writes scrubbed error lines to a rotating log.
    /// </summary>
    internal static class LogWriter
    {
        // 1 MB before rotating.
        private const long MaxBytes = 1_000_000;

        /// <summary>
        /// Stays null until Initialize runs, and Write drops messages until then.
        /// </summary>
        private static FileSink? _file;

        public static void Initialize(StoreLocations paths)
        {
            var v = typeof(LogWriter).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            // Falls back to "dev" when no informational version is stamped. FileSink keeps only
            // the part before '+'.
            string app = v.Length > 0
                ? ((AssemblyInformationalVersionAttribute)v[0]).InformationalVersion
                : "dev";
            _file = new FileSink(
                GetLogPath(paths), app, () => DateTime.UtcNow, MaxBytes);
        }

        /// <summary>
        /// FileSink treats this path as the folder that holds error.log and old.error.log.
        /// </summary>
        public static string GetLogPath(StoreLocations paths) => Path.Combine(paths.Folder, "vibe-background-log.txt");

        /// <summary>No-op before the log is set up.</summary>
        public static void Write(string message) => _file?.Append(message);

        // Ordered most-specific first: a URL is full of '/' that the unix
        // path rule would otherwise break up.
        private static readonly Regex Url = new(@"https?://\S+", RegexOptions.Compiled);
        /// <summary>
        /// Runs after Url, so addresses inside links are already masked.
        /// </summary>
        private static readonly Regex Email = new(@"\b[\w.+-]+@[\w-]+\.[\w.-]+\b", RegexOptions.Compiled);
        private static readonly Regex WinPath = new(@"\b[A-Za-z]:\\\S+", RegexOptions.Compiled);
        private static readonly Regex UnixPath = new(@"(?<![\w])/(?:[\w.-]+/)+[\w.-]*", RegexOptions.Compiled);

        // Anything that looks like a credential rather than prose.
        private static readonly Regex Key = new(@"\b\d{5,}:[\w-]{8,}\b", RegexOptions.Compiled);
        /// <summary>
        /// The lazy match pairs each quote with the next one on the same line. An unpaired quote,
        /// or a quote spanning lines, is left unmasked.
        /// </summary>
        private static readonly Regex Quoted = new(@""".*?""|'.*?'", RegexOptions.Compiled);
        private static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Make text safe to share: URLs, e-mail addresses, paths,
        /// credential-like tokens and quoted text are masked, whitespace is
        /// collapsed to one line, and the result is capped at 300 characters.
        /// </summary>
        public static string Sanitize(string? text)
        {
            // Null and empty both give "", which Append then skips.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            string s = Url.Replace(text, "<url>");
            s = Email.Replace(s, "<mail>");
            s = WinPath.Replace(s, "<path>");
            s = UnixPath.Replace(s, "<path>");
            s = Key.Replace(s, "<key>");
            s = Quoted.Replace(s, "<text>");
            // Whitespace collapses only after masking. Example: "open C:\a\b.txt\n failed" becomes
            // "open <path> failed".
            s = Space.Replace(s, " ").Trim();
            return s.Length <= 300 ? s : s.Substring(0, 300);
        }
    }
}
