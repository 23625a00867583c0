using System;
using System.IO;

namespace App
{
    /// <summary>
    /// Appends scrubbed, timestamped lines to an error log in a folder,
    /// dropping repeats within a minute and rotating the file once it
    /// reaches the size limit.
    /// </summary>
    internal sealed class FileSink
    {
        private readonly string _path;
        private readonly string _app;
        private readonly Func<DateTime> _now;
        private readonly long _max;

        // The last entry written, so an identical one within a minute is skipped.
        private readonly object _lock;
        private string? _last;
        private DateTime _lastAt;

        /// <summary>app is the version written on each line.</summary>
        public FileSink(string path, string app, Func<DateTime> now, long max)
        {
            _path = path;
            _app = app;
            _now = now;
            _max = max;
            _lock = new();
        }

        /// <summary>
        /// One line per entry, stamped with time and version.
        /// Never throws: a logger that can crash its host is worse than none.
        /// </summary>
        public void Append(string? text)
        {
            // Any failure is swallowed, including IO errors, so an entry can be lost silently.
            try
            {
                // Masking runs before the repeat check, so entries that differ only in masked
                // parts count as the same.
                string message = LogWriter.Sanitize(text);
                if (message.Length == 0)
                {
                    return;
                }

                DateTime now = _now();
                // For example "1.2.3+abc" is written as "1.2.3".
                string norm = LogWriter.Sanitize(_app.Split('+')[0]);

                lock (_lock)
                {
                    // Only the previous entry is compared, so alternating messages are all
                    // written. _lastAt moves only on a write, so a constant repeat appears once a
                    // minute.
                    if (message == _last && now - _lastAt < TimeSpan.FromMinutes(1))
                    {
                        return;
                    }
                    _last = message;
                    _lastAt = now;

                    Directory.CreateDirectory(_path);
                    string file = Path.Combine(_path, "error.log");

                    // The size is checked before appending, so the file can pass _max by one line.
                    // old.error.log is overwritten, so at most two files are kept.
                    if (File.Exists(file) && new FileInfo(file).Length >= _max)
                    {
                        File.Move(file, Path.Combine(_path, "old.error.log"), true);
                    }
                    File.AppendAllText(
                        file,
                        $"{now:yyyy-MM-dd HH:mm:ss} {norm} {message}\n"
                    );
                }
            }
            catch
            {
                // Last resort: ignore
            }
        }
    }
}
