/*
 * Allows a strike only for an effect whose Effect matches a resource string and that is neither
 * busy nor disabled.
 */
namespace App2;

internal static class StrikeRules
{
	public const string Id = "zap";
	public const double DefaultStrikeMs = 1500;

	public static bool CanStrike(EffectDefinition effect, bool busy, bool disabled) => effect.Effect == Resources.Strings.cv() && !busy && !disabled;
}
