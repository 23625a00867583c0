namespace App;

/// <summary>
/// Per-process temp folder naming.
/// </summary>
internal static class FrontFolder
{
    private const string Prefix = "front-";

    public static string Root => Path.Combine(Path.GetTempPath(), Resources.Strings.aF());

    /// <summary>
    /// One folder per process id; id 4120 gives Root joined with the prefix string followed by
    /// "4120".
    /// </summary>
    public static string FolderFor(int processId) => Path.Combine(Root, Resources.Strings.af() + processId);

    /// <summary>
    /// <see langword="true"/> only if <paramref name="processId"/> is a live process whose name still
    /// matches this one's own executable — a recycled PID belonging to an unrelated process
    /// must not count as "in use".
    /// </summary>
    public static bool IsSameProcess(int processId)
    {
        // The current process always counts, without a lookup.
        if (processId == Environment.ProcessId) return true;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(processId);
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            return p.ProcessName.Equals(self.ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }
}
