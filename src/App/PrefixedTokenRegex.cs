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
internal sealed class PrefixedTokenRegex : Regex
{
    /// <summary>Cached, thread-safe singleton instance.</summary>
    internal static readonly PrefixedTokenRegex Instance = new();

    /// <summary>Initializes the instance.</summary>
    private PrefixedTokenRegex()
    {
        pattern = Resources.Strings.B();
        roptions = RegexOptions.CultureInvariant;
        ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
        internalMatchTimeout = RegexSupport.s_defaultTimeout;
        factory = new PrefixedTokenRunnerFactory();
        capsize = 2;
    }

    /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
    private sealed class PrefixedTokenRunnerFactory : RegexRunnerFactory
    {
        /// <summary>Creates an instance of a runner based on the previously recorded pattern analysis.</summary>
        protected override RegexRunner CreateInstance() => new PrefixedTokenRunner();

        /// <summary>Executes the core routine implementing the regular expression logic for a specific pattern and options.</summary>
        private sealed class PrefixedTokenRunner : RegexRunner
        {
            /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            protected override void Scan(ReadOnlySpan<char> inputSpan)
            {
                if (TryFindNextPossibleStartingPosition(inputSpan))
                {
                    if (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos = inputSpan.Length;
                    }
                }
            }

            /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
            private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;

                if (pos <= inputSpan.Length - 18 && // the minimum required length for the pattern
                    pos == 0)
                {
                    return true;
                }
                else
                {
                    runtextpos = inputSpan.Length;
                    return false;
                }
            }

            /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
            /// <param name="inputSpan">The text being scanned by the regular expression.</param>
            /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
            private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                int start = pos;
                int capture_starting_pos = 0;
                ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                // Match the regular expression from left to right.
                if (pos != 0 || !slice.StartsWith(Resources.Strings.Uf().AsSpan()))
                {
                    PopToPos(0);
                    return false;
                }
                pos += 3;
                slice = inputSpan.Slice(pos);
                capture_starting_pos = pos;

                if (slice.IsEmpty)
                {
                    PopToPos(0);
                    return false;
                }

                // Match one of the two alternatives, chosen by their first character.
                switch (slice[0])
                {
                    case 'l':
                        if (!slice.Slice(1).StartsWith(Resources.Strings.Ug().AsSpan()))
                        {
                            PopToPos(0);
                            return false;
                        }
                        break;

                    case 't':
                        if (!slice.Slice(1).StartsWith(Resources.Strings.UG().AsSpan()))
                        {
                            PopToPos(0);
                            return false;
                        }
                        break;

                    default:
                        PopToPos(0);
                        return false;
                }
                pos += 4;
                slice = inputSpan.Slice(pos);
                Capture(1, capture_starting_pos, pos);

                if (slice.IsEmpty || slice[0] != '_')
                {
                    PopToPos(0);
                    return false;
                }
                pos++;
                slice = inputSpan.Slice(pos);

                // Match a character in the set [a-zA-Z0-9] greedy at least 10 times but no more than 200 times.
                int iterations = 0;
                while (iterations < 200 && (uint)iterations < (uint)slice.Length)
                {
                    if (!char.IsAsciiLetterOrDigit(slice[iterations]))
                    {
                        break;
                    }
                    iterations++;
                }
                if (iterations < 10)
                {
                    PopToPos(0);
                    return false;
                }

                slice = slice.Slice(iterations);
                pos += iterations;

                // Match the end of the string.
                if ((uint)pos < (uint)inputSpan.Length)
                {
                    PopToPos(0);
                    return false;
                }

                // The input matched.
                runtextpos = pos;
                Capture(0, start, pos);
                return true;
            }

            /// <summary>Pops the stack up to the specified position.</summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void PopToPos(int pos)
            {
                while (Crawlpos() > pos)
                {
                    Uncapture();
                }
            }
        }
    }
}
