namespace Licensing;

internal static partial class PipeIpc
{
    /// <summary>The start of every pipe name; the user SID follows it.</summary>
    public const string Pipe = LicenceService.Scheme + "-";

    /// <summary>The reply to a session that sent no complete line.</summary>
    public const string EmptyRequestReply = "error: empty request";
}
