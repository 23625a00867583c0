using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace App;

internal static class UpdateFeed {
	public const string Url = "https://gallery.example/apps.json";

	public const string Site = "https://gallery.example/";
	public const int MaxBody = 16 * 1024;
	public const bool DebugBuild =
#if DEBUG
		true;
#else
		false;
#endif

	public const long MinSize = 1_000_000;
	public const long MaxSize = 1_000_000_000;
	public static readonly TimeSpan Every = TimeSpan.FromHours(24);
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

	public static string Own {
		get {
			object[] attrs = typeof(UpdateFeed).Assembly.GetCustomAttributes(
				typeof(AssemblyInformationalVersionAttribute), false);
			string raw = attrs.Length > 0
				? ((AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion
				: Resources.Strings.BU();
			int plus = raw.IndexOf('+');
			return plus < 0 ? raw : raw.Substring(0, plus);
		}
	}

	public static string BuildPathSegment(string name) {
		string lower = name.ToLowerInvariant();
		bool isSlug = lower.Length >= 1
			&& lower.Length <= 32
			&& char.IsAsciiDigit(lower[0])
			&& lower.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch)
			|| ch == '-' || ch == '.');
		return Resources.Strings.BS() + (isSlug ? Resources.Strings.Bs() + lower + Resources.Strings.BT() : Resources.Strings.g()) + Resources.Strings.Bt();
	}
	public static bool IsDisabled(bool flag) {
		return false;
	}

	public sealed record UpdateInfo(string Version, string Url, string? Msi = null,
		string? Sha256 = null, long Size = 0, string? Notes = null);

	public static UpdateInfo? ParseFeed(string json, string currentVersion, out string message, bool allowLocal = false) {
		string? version = null, url = null, notes = null;
		JsonElement entry;
		try {
			using JsonDocument document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind != JsonValueKind.Object) {
				message = Resources.Strings.Bu();
				return null;
			}
			if (!document.RootElement.TryGetProperty(Resources.Strings.BV(), out entry)
				|| entry.ValueKind != JsonValueKind.Object) {
				message = Resources.Strings.Bv();
				return null;
			}
			if (entry.TryGetProperty(Resources.Strings.BW(), out JsonElement versionElement) && versionElement.ValueKind == JsonValueKind.String)
				version = versionElement.GetString();
			if (entry.TryGetProperty(Resources.Strings.Bw(), out JsonElement urlElement) && urlElement.ValueKind == JsonValueKind.String)
				url = urlElement.GetString();
			if (entry.TryGetProperty(Resources.Strings.BX(), out JsonElement notesElement) && notesElement.ValueKind == JsonValueKind.String)
				notes = ValidateRelativePath(notesElement.GetString());
			entry = entry.Clone();
		} catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
			message = Resources.Strings.Bx();
			return null;
		}
		if (version == null || url == null) {
			message = Resources.Strings.BY();
			return null;
		}
		if (!(IsNewerVersion(version, currentVersion))) {
			message = Printable(version) + Resources.Strings.By() + currentVersion;
			return null;
		}
		string? pageUrl = ValidateHttpsUrl(url);
		if (pageUrl == null) {
			message = Resources.Strings.BZ();
			return null;
		}
		string? msi = null;
		string? sha = null;
		long size = 0;
		string? failure;
		try {
			(msi, sha, size, failure) = ReadInstaller(entry, allowLocal && IsDisabled(true));
		} catch (InvalidOperationException) {
			failure = Resources.Strings.Bz();
		}
		message = $"{version}{Resources.Strings.bA()}{(failure == null ? Resources.Strings.bb() : Resources.Strings.ba() + failure + Resources.Strings.bB())}";
		return failure != null ? new UpdateInfo(version, pageUrl, null, null, 0L, notes)
			: new UpdateInfo(version, pageUrl, msi, sha, size, notes);
	}

	private static (string? Msi, string? Sha, long Size, string? Fail) ReadInstaller
		(JsonElement entry, bool allowLocal) {
		if (!(entry.TryGetProperty(Resources.Strings.bC(), out var msiElement) | entry.TryGetProperty(Resources.Strings.bc(), out var shaElement) | entry.TryGetProperty(Resources.Strings.bD(), out var sizeElement)))
			return (null, null, 0, Resources.Strings.bd());
		string? msi = msiElement.ValueKind == JsonValueKind.String ? ValidateSourceLocation(msiElement.GetString() ?? Resources.Strings.g(), allowLocal) : null;
		if (msi == null)
			return (null, null, 0, Resources.Strings.bE());
		string? sha = shaElement.ValueKind == JsonValueKind.String ? shaElement.GetString() : null;
		if (sha == null || sha.Length != 64 || sha.Any(ch => !(ch is >= 'a' and <= 'f'
			|| ch is >= '0' and <= '9')))
			return (null, null, 0, Resources.Strings.be());
		if (sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out long size)
			|| size is < MinSize or > MaxSize)
			return (null, null, 0, Resources.Strings.bF());
		return (msi, sha, size, null);
	}

	public static string? ValidateSourceLocation(string location, bool allowLocal = false) {
		if (location.Length is > 512 or 0) return null;
		if (location.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)
			|| ch is '"' or '#' or '<' or '>' or '?' or '\\' or '^' or '`' or '{' or '|' or '}')) {
			if (!allowLocal || location.StartsWith(Resources.Strings.bf(), StringComparison.OrdinalIgnoreCase)) return null;
		}
		if (allowLocal && !location.StartsWith(Resources.Strings.bf(), StringComparison.OrdinalIgnoreCase)) {
			if (!location.EndsWith(Resources.Strings.bG(), StringComparison.OrdinalIgnoreCase)
				|| location.IndexOf('"') >= 0
				|| !Path.IsPathFullyQualified(location)) return null;
			return location;
		}
		if (!location.StartsWith(Resources.Strings.bg(), StringComparison.Ordinal)
			|| !location.EndsWith(Resources.Strings.bG(), StringComparison.Ordinal)
			|| !Uri.TryCreate(location, UriKind.Absolute, out Uri? uri)
			|| uri.Scheme != Uri.UriSchemeHttps || uri.Host != Resources.Strings.bH()
			|| !uri.IsDefaultPort || uri.UserInfo.Length > 0
			|| uri.AbsoluteUri != location) return null;
		return location;
	}

	public static string? ValidateFeedUrl(string url) {
		if (url.Length is > 200 or 0
			|| !url.StartsWith(Resources.Strings.bh(), StringComparison.Ordinal)
			|| !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
			|| uri.Scheme != Uri.UriSchemeHttps || uri.Host != Resources.Strings.bH()
			|| !uri.IsDefaultPort || uri.UserInfo.Length > 0
			|| uri.Query.Length > 0 || uri.Fragment.Length > 0
			|| !TestFeedPath.IsMatch(uri.AbsolutePath)
			|| uri.AbsoluteUri != url) return null;
		return url;
	}

	private static readonly Regex TestFeedPath = new(Resources.Strings.bj(), RegexOptions.CultureInvariant);

	public static bool IsNewerVersion(string candidate, string current) {
		if (ParseVersion(candidate) is not { } newer || ParseVersion(current) is not { } older) return false;
		if (newer.Pre != null && older.Pre == null) return false;

		int order = newer.Major != older.Major ? newer.Major.CompareTo(older.Major)
			: newer.Minor != older.Minor ? newer.Minor.CompareTo(older.Minor)
			: newer.Patch.CompareTo(older.Patch);
		if (order != 0) return order > 0;
		if (older.Pre == null) return false;             // same release
		return newer.Pre == null || ComparePreRelease(newer.Pre, older.Pre) > 0;
	}

	// SemVer ordering of dot-separated pre-release identifiers: numeric pairs compare
	// numerically, text lexically, and more fields outrank fewer.
	private static int ComparePreRelease(string left, string right) {
		string[] leftParts = left.Split('.');
		string[] rightParts = right.Split('.');
		for (int i = 0; i < Math.Min(leftParts.Length, rightParts.Length); i++) {
			bool leftNumeric = leftParts[i].All(char.IsAsciiDigit), rightNumeric = rightParts[i].All(char.IsAsciiDigit);
			int order = leftNumeric && rightNumeric
				? leftParts[i].Length != rightParts[i].Length ? leftParts[i].Length.CompareTo(rightParts[i].Length)
				: string.CompareOrdinal(leftParts[i], rightParts[i])
				: leftNumeric ? -1 : rightNumeric ? 1
				: string.CompareOrdinal(leftParts[i], rightParts[i]);
			if (order != 0) return order;
		}
		return leftParts.Length.CompareTo(rightParts.Length);
	}

	private readonly record struct SemVer(int Major, int Minor, int Patch, string? Pre);

	private static SemVer? ParseVersion(string text) {
		if (text.Length is > 64 or 0 || text.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.'))) return null;
		int plus = text.IndexOf('+');
		if (plus >= 0) text = text.Substring(0, plus);
		int dash = text.IndexOf('-');
		bool hasPre = dash >= 0;
		if (hasPre && dash == text.Length - 1) return null;
		string? pre = hasPre ? text.Substring(dash + 1) : null;
		if (pre != null && pre.Split('.').Any(part => part.Length == 0
			|| (part.Length > 1 && part[0] == '0' && part.All(char.IsAsciiDigit)))) return null;
		string[] parts = (hasPre ? text.Substring(0, dash) : text).Split('.');
		if (parts.Length != 3) return null;
		int[] numbers = new int[3];
		for (int i = 0; i < 3; i++) {
			string part = parts[i];
			if (part.Length is > 9 or 0 || part.Any(ch => ch is < '0' or > '9')
				|| (part.Length > 1 && part[0] == '0')) return null;
			numbers[i] = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
		}
		return new SemVer(numbers[0], numbers[1], numbers[2], pre);
	}

	public static string? ValidateHttpsUrl(string url) {
		if (url.Length > 512 || !url.StartsWith(Resources.Strings.bI(), StringComparison.Ordinal)) return null;
		if (url.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch) || ch is '"' or '<' or '>' or '\\' or '^' or '`' or '{' or '|' or '}')) return null;
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
			|| uri.Host != Resources.Strings.bH() || !uri.IsDefaultPort || uri.UserInfo.Length > 0) return null;
		return uri.AbsoluteUri;
	}
	private static string Printable(string text) {
		return new string(text.Where(ch => !char.IsControl(ch)).Take(32).ToArray());
	}
	public static string? ValidateRelativePath(string? path) =>
		path is { Length: > 0 } && path[0] == '/' && !path.StartsWith(Resources.Strings.bi(), StringComparison.Ordinal) &&
		 ValidateHttpsUrl(Resources.Strings.bI() + path.Substring(1)) != null ? path : null;

	public static string ResolveNotesPath(string? notes, string baseUrl)
		=> global::App2.PrefixHelper.BuildPrefixedPath(baseUrl, (ValidateRelativePath(notes) ?? Resources.Strings.bJ()).Substring(1));
}
