using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace App;

/// <summary>
/// Custom <see cref="Regex"/>-derived type.
/// </summary>
[GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
[SkipLocalsInit]
internal sealed class SafeTextRegex : Regex
{
    /// <summary>Cached, thread-safe singleton instance.</summary>
    internal static readonly SafeTextRegex Instance = new();

    /// <summary>Initializes the instance.</summary>
    private SafeTextRegex()
    {
        pattern = Resources.Strings.C();
        roptions = RegexOptions.None;
        ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
        internalMatchTimeout = RegexSupport.s_defaultTimeout;
        factory = new SafeTextRunnerFactory();
        capsize = 1;
    }

    /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
    private sealed class SafeTextRunnerFactory : RegexRunnerFactory
    {
        /// <summary>Creates an instance of a runner based on the previously recorded pattern analysis.</summary>
        protected override RegexRunner CreateInstance() => new SafeTextRunner();

        /// <summary>Executes the core routine implementing the regular expression logic for a specific pattern and options.</summary>
        private sealed class SafeTextRunner : RegexRunner
        {
            /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            protected override void Scan(ReadOnlySpan<char> inputSpan)
            {
                if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                {
                    runtextpos = inputSpan.Length;
                }
            }

            /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
            private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;

                if ((uint)pos < (uint)inputSpan.Length && pos == 0)
                {
                    return true;
                }

                runtextpos = inputSpan.Length;
                return false;
            }

            /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
            private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                int start = pos;
                ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                if (pos != 0)
                {
                    return false;
                }

                // Match an allowed character greedily, one to 64 times.
                int iterations = 0;
                while (iterations < 64 && (uint)iterations < (uint)slice.Length)
                {
                    char ch = slice[iterations];
                    if (ch >= '{' || (Resources.Strings.UH()[ch >> 4] & (1 << (ch & 15))) == 0)
                    {
                        break;
                    }
                    iterations++;
                }
                if (iterations == 0)
                {
                    return false;
                }

                slice = slice.Slice(iterations);
                pos += iterations;

                // Match the end of the string.
                if ((uint)pos < (uint)inputSpan.Length)
                {
                    return false;
                }

                // The input matched.
                runtextpos = pos;
                Capture(0, start, pos);
                return true;
            }
        }
    }
}
