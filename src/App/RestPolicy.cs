using System;

namespace App
{
    /// <summary>
    /// Pauses rendering while Vibe is unattended. When idle exceeds the threshold
    /// it reports Rest; when the user comes back it reports Wake.
    /// </summary>
    internal sealed class RestPolicy
    {
        /// <summary>
        /// Seconds of idle before resting when nothing else is set; 15 is one of the Choices.
        /// </summary>
        public const double DefaultAfterSeconds = 15;

        /// <summary>Whether rendering is currently paused.</summary>
        public bool Resting { get; private set; }

        /// <summary>The idle reading from the previous sample.</summary>
        private double? _lastSince;

        /// <summary>When the machine was last treated as in use; set by MarkActive.</summary>
        private double _awakeAt;

        /// <summary>
        /// Seconds of idle before Rest. Zero or less means never rest.
        /// </summary>
        public double After { get; set; }

        public RestPolicy(double after, double nowSeconds)
        {
            After = after;
            // The idle clock starts at construction, so the first Rest comes no sooner than After
            // seconds later, even if the idle reading is already large.
            _awakeAt = nowSeconds;
        }

        /// <summary>Treat the machine as just used and leave the resting state.</summary>
        public void MarkActive(double nowSeconds)
        {
            Resting = false;
            _awakeAt = nowSeconds;
        }

        /// <summary>
        /// Report what the latest observation means for rendering.
        /// </summary>
        public RestState Evaluate(bool enabled, double? secondsSinceInput, double nowSeconds, bool previewing = false)
        {
            // When disabled a pending rest is cleared without reporting Wake, and the result is
            // always None.
            if (!enabled)
            {
                MarkActive(nowSeconds);
                _lastSince = secondsSinceInput;
                return RestState.None;
            }

            // After 0 means never rest: only a pending rest is woken.
            if (After <= 0)
            {
                bool wasResting = Resting;
                MarkActive(nowSeconds);
                _lastSince = secondsSinceInput;
                return wasResting ? RestState.Wake : RestState.None;
            }

            // While previewing there is no resting either.
            if (previewing)
            {
                bool wasResting = Resting;
                MarkActive(nowSeconds);
                _lastSince = secondsSinceInput;
                return wasResting ? RestState.WakePreview : RestState.None;
            }
            // Rest is reported once. Later calls return None until input shows up.
            if (Resting)
            {
                // A drop in the idle reading means input arrived since the
                // previous sample; the first reading after none counts too.
                bool inputSeen = secondsSinceInput is double since
                                 && (_lastSince is not double last || since < last);

                _lastSince = secondsSinceInput;
                if (!inputSeen)
                {
                    return RestState.None;
                }
                MarkActive(nowSeconds);
                return RestState.Wake;
            }
            _lastSince = secondsSinceInput;

            // A missing idle reading counts as endless idle, so only time since MarkActive limits
            // it. Example: After 15, reading 40 s, awake 10 s ago gives idleFor 10, so no rest
            // yet.
            double idleFor = Math.Min(secondsSinceInput ?? double.MaxValue, nowSeconds - _awakeAt);
            if (idleFor < After)
            {
                return RestState.None;
            }
            Resting = true;
            return RestState.Rest;
        }

        /// <summary>
        /// Choices shown in settings, in seconds. 0 means never rest.
        /// </summary>
        public static readonly int[] Choices = { 0, 15, 60, 300 };

        public enum RestState { None, Rest, Wake, WakePreview }
    }
}
