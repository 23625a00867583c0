using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace App;

/// <summary>
/// Helpers shared by the custom <see cref="Regex"/>-derived types.
/// </summary>
[GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
internal static class RegexSupport
{
    /// <summary>Default timeout to use when instantiating the <see cref="Regex"/> derived type.</summary>
    internal static readonly TimeSpan s_defaultTimeout =
        AppContext.GetData(Resources.Strings.D()) is TimeSpan timeout ? timeout :
        Regex.InfiniteMatchTimeout;

    /// <summary>Whether <see cref="s_defaultTimeout"/> is non-infinite.</summary>
    internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

    /// <summary>SearchValues for &#39;[0-9a-f]&#39;.</summary>
    internal static readonly SearchValues<char> s_asciiHexDigitsLower = SearchValues.Create(Resources.Strings.d());

    /// <summary>SearchValues for &#39;[-0-9A-Z_a-z]&#39;.</summary>
    internal static readonly SearchValues<char> s_asciiLettersAndDigitsAndDashUnderscore = SearchValues.Create(Resources.Strings.E());

    /// <summary>SearchValues for &#39;[0-9a-z]&#39;.</summary>
    internal static readonly SearchValues<char> s_asciiLettersLowerAndDigits = SearchValues.Create(Resources.Strings.e());

    internal static readonly SearchValues<char> s_ascii_FC00FEFFFF0700000000 = SearchValues.Create(Resources.Strings.F());
}
