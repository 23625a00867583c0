/*
 * Immutable effect description where every field after Id and Label is optional and defaults to
 * null.
 */
namespace App2;

internal sealed record EffectDefinition(string Id, string Label, string Icon = null, string Effect = null, double? EffectAtMs = null, double? BusyMs = null, string Description = null, string OffLabel = null);
