using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace App;

/// <summary>
/// Custom <see cref="Regex"/>-derived type.
/// </summary>
/// <remarks>
/// Pattern:<br/>
/// <code>^[A-Za-z0-9_-]{22}$</code>
/// </remarks>
[GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
[SkipLocalsInit]
internal sealed class ShortIdRegex : Regex
{
    /// <summary>Cached, thread-safe singleton instance.</summary>
    internal static readonly ShortIdRegex Instance = new();

    /// <summary>Initializes the instance.</summary>
    private ShortIdRegex()
    {
        pattern = """^[A-Za-z0-9_-]{22}$""";
        roptions = RegexOptions.CultureInvariant;
        ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
        internalMatchTimeout = RegexSupport.s_defaultTimeout;
        factory = new ShortIdRunnerFactory();
        capsize = 1;
    }

    /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
    private sealed class ShortIdRunnerFactory : RegexRunnerFactory
    {
        /// <summary>Creates an instance of a runner based on the previously recorded pattern analysis.</summary>
        protected override RegexRunner CreateInstance() => new ShortIdRunner();

        /// <summary>Executes the core routine implementing the regular expression logic for a specific pattern and options.</summary>
        private sealed class ShortIdRunner : RegexRunner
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

                // The pattern has a fixed length; subtract one less than that to get the maximum position to consider starting a match.
                if (pos <= inputSpan.Length - 22 && // the minimum required length for the pattern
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
                ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                // Match the regular expression from left to right.
                if (pos != 0)
                {
                    return false;
                }

                // Match a character in the set [-0-9A-Z_a-z] exactly 22 times.
                if ((uint)slice.Length < 22u || slice.Slice(0, 22).ContainsAnyExcept(RegexSupport.s_asciiLettersAndDigitsAndDashUnderscore))
                {
                    return false;
                }

                if (22 < slice.Length)
                {
                    return false;
                }

                pos += 22;

                // The input matched.
                runtextpos = pos;
                Capture(0, start, pos);
                return true;
            }
        }
    }
}
