namespace Catalog;

/// <summary>A named group of scenes.</summary>
internal sealed record SceneGroup(string Name, IReadOnlyList<SceneDefinition> Scenes);
