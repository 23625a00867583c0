/*
 * Immutable records describe a level with its settings and choices, slides, hints and optional
 * per-shot speeds, and turn raw setting strings into values.
 */
using System.Collections.Generic;
using Resources;

namespace Catalog
{
    internal sealed record SettingChoice(string Id, string Label);

    internal sealed record Setting(string Id, string Label, SettingKind Type, string Default, string Screenshot, IReadOnlyList<SettingChoice> Choices, string Note = null)
    {
        /// <summary>
        /// For the enum's default kind the string becomes a bool that is true only when it equals
        /// Strings.dj(); every other kind returns the string unchanged.
        /// </summary>
        public object NormalizeValue(string value)
        {
            if (Type != default(SettingKind))
            {
                return value;
            }
            return value == Strings.dj();
        }
    }

    internal sealed record Slide(string Id, string Label, string Description, string Screenshot);

    internal sealed record Hint(string Id, string Label, string Note);

    internal sealed record Level(string Description, IReadOnlyList<string> Screenshots, IReadOnlyList<Setting> Options, IReadOnlyList<Slide> Events, IReadOnlyList<Hint> Calm = null, IReadOnlyList<double> ShotSpeeds = null)
    {
        public bool DeclaresCalm
        {
            get
            {
                IReadOnlyList<Hint> calm = Calm;
                // A null list and an empty list both count as no calm hints.
                return calm != null && calm.Count > 0;
            }
        }

        public double GetShotSpeed(int index)
        {
            IReadOnlyList<double> speeds = ShotSpeeds;
            // Falls back to 1 when there are no speeds or the index is outside them. For example,
            // speeds [0.5, 2] with index 2 gives 1.
            if (speeds == null || index < 0 || index >= speeds.Count)
            {
                return 1d;
            }
            return speeds[index];
        }
    }
}
