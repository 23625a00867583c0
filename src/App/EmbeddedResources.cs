/*
 * Reads three embedded assembly resources, each named by a Resources.Strings call: script text,
 * style text and a font returned as a data URI. ReadResource copies the whole manifest stream into
 * memory. It turns a missing resource or any read error into null. The public readers also return
 * null for an empty resource, so callers get either content or null.
 */
using System.Reflection;

namespace App;

internal static class EmbeddedResources
{
    public const string ScriptName = "VibeBackgrounds.mark.js";
    public const string FontName = "VibeBackgrounds.mark-font.woff2";

    private static byte[]? ReadResource(string name)
    {
        try
        {
            using var stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                return null;
            }

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch
        {
            return null;
        }
    }

    public static string? ReadScriptText()
    {
        var buf = ReadResource(Resources.Strings.cE());
        // The bytes are decoded as UTF-8. A zero-length buffer counts as absent, the same as null.
        return buf is { Length: > 0 } ? System.Text.Encoding.UTF8.GetString(buf) : null;
    }

    public static string? ReadStyleText()
    {
        var buf = ReadResource(Resources.Strings.ce());
        return buf is { Length: > 0 } ? System.Text.Encoding.UTF8.GetString(buf) : null;
    }

    public static string? ReadFontDataUri()
    {
        var buf = ReadResource(Resources.Strings.cF());
        // The font bytes are base64-encoded and appended to the text returned by
        // Resources.Strings.cf().
        return buf is { Length: > 0 } ? Resources.Strings.cf() + Convert.ToBase64String(buf) : null;
    }
}
