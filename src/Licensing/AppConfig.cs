/*
 * Supplies shared configuration values. It builds a path from an environment-variable root (or the
 * temp directory), a fixed folder and caller parts, decodes a key blob, and reads a build token
 * from assembly metadata.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Licensing;

internal static class AppConfig
{
    public const string ServerPublicKey = "MWb7WPQensYTB4eLUbw+oAa5Dw53igPQsHJKRZ9L29o=";

    public static string CombinePath(params string[] parts)
    {
        string root = Environment.GetEnvironmentVariable(Resources.Messages.Mb()) ?? Path.GetTempPath();
        string folder = Resources.Messages.aF();
        return Path.Combine([root, folder, .. parts]);
    }

    public static IReadOnlyList<byte[]> LoadKeyBlobs() => [Convert.FromBase64String(Resources.Messages.MC())];

    /// <summary>
    /// This is computed once, at type initialisation. When no metadata attribute carries the
    /// matching key, the fallback message value is used.
    /// </summary>
    public static string CatalogBuildToken { get; } =
        typeof(AppConfig).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == Resources.Messages.Tw())?.Value
        ?? Resources.Messages.g();
}
