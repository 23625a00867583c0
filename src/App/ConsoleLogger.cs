using System;

namespace App
{
    /// <summary>
    /// Writes console lines prefixed with the local time.
    /// </summary>
    internal static class ConsoleLogger
    {
        public static void WriteTimestamped(string message)
        {
            // Uses local time, not UTC, in the format held in resources.
            Console.WriteLine($"{DateTime.Now.ToString(Resources.Strings.n())} {message}");
        }
    }
}
