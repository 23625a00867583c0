using System.Collections.ObjectModel;

namespace App;

internal sealed class ReadOnlyList<T>(List<T> items) : ReadOnlyCollection<T>(items);

internal sealed record CachedResponse(int Status, string ContentType, byte[] Body);
