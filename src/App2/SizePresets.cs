/*
 * Maps PresentationSize to and from resource labels. TryParse yields −1 for unmatched text and
 * reports failure. ClampToEntitlement lowers Full to Medium unless the licence unlocks Pro.
 */
namespace App2;

internal static class SizePresets
{
	public static string LabelFor(PresentationSize size) => size switch
	{
		PresentationSize.Small => Resources.Strings.cp(),
		PresentationSize.Medium => Resources.Strings.cQ(),
		_ => Resources.Strings.cq(),
	};

	public static bool TryParse(string text, out PresentationSize size)
	{
		size = text == Resources.Strings.cp() ? PresentationSize.Small : text == Resources.Strings.cQ() ? PresentationSize.Medium : text == Resources.Strings.cq() ? PresentationSize.Full : (PresentationSize)(-1);
		return size >= 0;
	}

	public static PresentationSize ClampToEntitlement(PresentationSize size, Licensing.LicenseState license) => license.ProUnlocked || size != PresentationSize.Full ? size : PresentationSize.Medium;
}
