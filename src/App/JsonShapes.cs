using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace App;

// Small positional shapes that are serialised to JSON: DevTools protocol parameters and the
// objects handed to pages.

internal sealed record Pair<T1, T2>([property: JsonPropertyName("origin")] T1 Origin, [property: JsonPropertyName("permission")] T2 Permission);

internal sealed record ProtocolParams<T1, T2, T3>([property: JsonPropertyName("expression")] T1 Expression,
    [property: JsonPropertyName("returnByValue")] T2 ReturnByValue, [property: JsonPropertyName("awaitPromise")] T3 AwaitPromise);

internal sealed record Group<T1, T2, T3>([property: JsonPropertyName("name")] T1 Name, [property: JsonPropertyName("kind")] T2 Kind,
    [property: JsonPropertyName("items")] T3 Items);

internal sealed record Item<T1, T2>([property: JsonPropertyName("id")] T1 Id, [property: JsonPropertyName("count")] T2 Count);

internal sealed record Bundle<T1, T2>([property: JsonPropertyName("name")] T1 Name, [property: JsonPropertyName("nodes")] T2 Nodes);

internal sealed record Node<T1, T2, T3, T4>([property: JsonPropertyName("id")] T1 Id, [property: JsonPropertyName("from")] T2 From,
    [property: JsonPropertyName("to")] T3 To, [property: JsonPropertyName("text")] T4 Text);

internal sealed record CornerSize<T1, T2>([property: JsonPropertyName("corner")] T1 Corner, [property: JsonPropertyName("size")] T2 Size);

internal sealed record PlaceTuple<T1, T2, T3>([property: JsonPropertyName("scale")] T1 Scale, [property: JsonPropertyName("x")] T2 X,
    [property: JsonPropertyName("bottom")] T3 Bottom);

internal sealed record LiftTuple<T1, T2>([property: JsonPropertyName("headTop")] T1 HeadTop, [property: JsonPropertyName("maxScale")] T2 MaxScale);

internal sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>(new[] { item });
