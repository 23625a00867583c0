/*
 * Classifies a source's origin; default(SourceOrigin) is Genuine, at 0.
 */
namespace SceneHost;

internal enum SourceOrigin
{
    Genuine = 0,
    Foreign = 1,
    Unknown = 2,
}
