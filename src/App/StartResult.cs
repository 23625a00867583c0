/*
 * Lists the four outcomes a start attempt can report.
 */
namespace App;

internal enum StartResult
{
    Started = 0,
    Cancelled = 1,
    Refused = 2,
    Failed = 3,
}
