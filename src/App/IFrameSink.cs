namespace App;

/// <summary>Receives rendered frames one at a time.</summary>
internal interface IFrameSink : IDisposable
{
    /// <summary>
    /// The caller must keep length bytes readable at data for the whole call.
    /// </summary>
    unsafe bool WriteFrame(byte* data, int length);

    void Flush();
}
