using Resources;

namespace Catalog;

/// <summary>
/// Scene lines, from the command line or another copy over the pipe: a package to import
/// (<c>Strings.oK()</c> and a path) or a scene to show (<c>Strings.oj()</c> and an id).
/// </summary>
internal static class LineClassifier
{
    private const string Done = "ok: ", Failed = "error: ";

    private static string? Rest(string line, string prefix) =>
        line.StartsWith(prefix, StringComparison.Ordinal) ? line[prefix.Length..].Trim() : null;

    /// <summary>Whether the line is a scene line.</summary>
    public static bool IsLineCommand(string line) =>
        !line.Contains('\n') && (Rest(line, Strings.oK()) is { Length: > 0 } || Rest(line, Strings.oj()) is { Length: > 0 });

    /// <summary>
    /// Runs a scene line against the library. <paramref name="load"/> puts the scene on screen in
    /// a running host and answers <c>Strings.pH()</c> and the id when it is shown, or another text;
    /// without it the scene is only selected for the next start.
    /// </summary>
    public static async Task<string> RunAsync(string line, SceneLibrary lib, Func<string, Task<string>>? load, Func<string?> onAirId)
    {
        string id;
        if (Rest(line, Strings.oK()) is { Length: > 0 } path)
        {
            var (scene, issue) = lib.ImportFromPackage(path);
            if (scene == null) return Failed + SceneFiles.DescribeError(issue);
            id = scene.Id;
        }
        else if (Rest(line, Strings.oj()) is { Length: > 0 } wanted && lib.FindScene(wanted) != null)
            id = wanted;
        else
            return Failed + "no such scene: " + line;

        if (onAirId() == id) return Done + id;
        if (load == null)
        {
            lib.SelectScene(id);
            return Done + id;
        }
        var shown = await load(id);
        return shown != null && shown.StartsWith(Strings.pH(), StringComparison.Ordinal) ? Done + id : Failed + shown;
    }

    /// <summary>Whether a reply tells of a failure.</summary>
    public static bool IsFailure(string reply) => !reply.StartsWith(Done, StringComparison.Ordinal);
}
