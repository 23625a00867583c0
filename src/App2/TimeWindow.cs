/*
 * Immutable span with optional start and end milliseconds and an on flag.
 */
namespace App2;

internal sealed record TimeWindow(double? StartMs, double? EndMs, bool On);
