/*
 * An immutable record that pairs a capture target with its corner and size settings.
 */
using Windows.Graphics.Capture;

namespace Licensing;

internal sealed record CaptureRequest(GraphicsCaptureItem Capture, string Corner, string Size);
