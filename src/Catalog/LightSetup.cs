using System.Collections.Generic;

namespace Catalog;

/// <summary>
/// Lighting override for a background: key, fill, rim and ambient lights, an optional exposure
/// and a flag for steering the lights with the live accent. A `null` Exposure is left out.
/// </summary>
internal sealed record LightSetup(
	Light Key,
	Light Fill,
	Light Rim,
	Light Ambient,
	double? Exposure,
	bool Live
) {
	/// <summary>Two-level dict (light name → {dir,color,intensity}); only the fields that are set.</summary>
	public Dictionary<string, object> ToDictionary() {
		Dictionary<string, object> values = new Dictionary<string, object>();
		AddLight(Resources.Strings.EB(), Key, values);
		AddLight(Resources.Strings.Gu(), Fill, values);
		AddLight(Resources.Strings.GV(), Rim, values);
		AddLight(Resources.Strings.Gv(), Ambient, values);
		if (Exposure.HasValue) {
			values[Resources.Strings.GW()] = Exposure.Value;
		}
		// A false Live is left out rather than written as false.
		if (Live) {
			values[Resources.Strings.DT()] = true;
		}
		return values;
	}

	private static void AddLight(string name, Light light, Dictionary<string, object> values) {
		// A null light leaves its name out of the result entirely.
		if (light == null) {
			return;
		}
		Dictionary<string, object> entry = new Dictionary<string, object>();
		if (light.Dir != null) {
			entry[Resources.Strings.GX()] = light.Dir;
		}
		if (light.Color != null) {
			entry[Resources.Strings.Gx()] = light.Color;
		}
		if (light.Intensity.HasValue) {
			entry[Resources.Strings.GY()] = light.Intensity.Value;
		}
		// A light with no fields set still stores an empty dictionary, so its name appears even
		// then.
		values[name] = entry;
	}
}
