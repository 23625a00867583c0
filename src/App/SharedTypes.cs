namespace App;

internal sealed record CachedResponse(int Status, string ContentType, byte[] Body);

/// <summary>A downloaded installer that passed every check, held open so it can't change before the install.</summary>
internal sealed class StagedUpdate(string version, string path, string sha256, long size, FileStream hold)
{
    public string Version { get; } = version;
    public string Path { get; } = path;
    public string Sha256 { get; } = sha256;
    public long Size { get; } = size;
    public FileStream Hold { get; } = hold;
}

/// <summary>What the window shows of an available update.</summary>
internal sealed record UpdateInfo(string State, string Version, string? Reason, bool Call)
{
    public static UpdateInfo Create(string version, bool blocked, bool ready, bool installing, string? refusalReason, bool call) =>
        new(installing ? "installing" : blocked ? "blocked" : ready ? "ready" : refusalReason != null ? "refused" : "available",
            version, refusalReason, call);
}
