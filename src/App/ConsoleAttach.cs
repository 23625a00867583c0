using System;
using System.IO;
using System.Runtime.InteropServices;

namespace App
{
    /// <summary>
    /// Gives Vibe a console to write on by borrowing the console of the
    /// process that launched it.
    /// </summary>
    internal static class ConsoleAttach
    {
        /// <summary>
        /// False once attaching to the parent's console has failed.
        /// </summary>
        internal static bool OutputGoesSomewhere { get; private set; } = true;

        #region Win32

        /// <summary>
        /// Win32 STD_OUTPUT_HANDLE and ATTACH_PARENT_PROCESS values.
        /// </summary>
        private const int StdOutput = -11;
        private const int AttachParentProcess = -1;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        #endregion

        /// <summary>
        /// True when the standard output handle is missing or invalid.
        /// </summary>
        internal static bool HasStdOutput()
        {
            IntPtr stdout = GetStdHandle(StdOutput);
            return IsInvalidHandle(stdout);
        }

        /// <summary>Whether the handle is null or INVALID_HANDLE_VALUE.</summary>
        internal static bool IsInvalidHandle(IntPtr stdout) => stdout == IntPtr.Zero || stdout == new IntPtr(-1);

        /// <summary>
        /// Borrow the launching terminal's console and point the standard
        /// streams at it.
        /// </summary>
        internal static void EnsureConsoleOutput()
        {
            // AttachConsole fails when the parent has no console or this process already has one.
            // The standard streams are then left as they were.
            if (!AttachConsole(AttachParentProcess))
            {
                OutputGoesSomewhere = false;
                return;
            }
            // AutoFlush sends each line to the console as soon as it is written, so nothing waits
            // for a flush at exit.
            Console.SetOut(new StreamWriter(
                Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(
                Console.OpenStandardError()) { AutoFlush = true });
        }
    }
}
