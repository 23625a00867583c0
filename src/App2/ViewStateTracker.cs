using System;
using System.Collections.Generic;
using System.Linq;

namespace App2 {

/// <summary>
/// Decide what the buttons look like.
/// No I/O, no clock of its own; the same inputs give the same answer.
/// A pressed button is `Loading` until its page arrives or the hold expires,
/// then it follows the page's line until its end; a page that is on shows the
/// off label; otherwise the button is fresh, carrying the label given.
/// </summary>
internal sealed class ViewStateTracker {
	/// <summary>
	/// A press is held at most 10 000 ms after its time, for example a press at 1000 stops loading
	/// at 11000.
	/// </summary>
	public const long LoadingMaxMs = 10_000;
	public const long NoEntryWaitMs = 500;
	/// <summary>
	/// A page start up to 1 000 ms before the press still counts as the press's own window.
	/// </summary>
	public const long StartEarlyMs = 1_000;
	public const long MaxLineMs = 120_000;
	private readonly Func<long> _now;
	private long _reportedMs;
	/// <summary>
	/// at is the caller's press time, pressed is this tracker's clock at Press, and shown records
	/// whether the page was on then.
	/// </summary>
	private readonly Dictionary<string, (long at, long pressed, bool shown)> _press =
		new Dictionary<string, (long at, long pressed, bool shown)>();
	private IReadOnlyDictionary<string, TimeWindow> _report = new Dictionary<string, TimeWindow>();
	public ViewStateTracker(Func<long> now) {
		_now = now;
	}
	public void Reset() {
		_press.Clear();
		_report = new Dictionary<string, TimeWindow>();
		// Zero means no report since the reset, so the no-entry wait keeps holding.
		_reportedMs = 0;
	}
	/// <summary>
	/// Hold the button until the page behind it arrives.
	/// Press records the moment and whether the last report showed the
	/// page on; Release drops the hold; a report drops the shown flag of held
	/// pairs whose page it no longer shows on.
	/// </summary>
	public void Press(string id, long atMs) {
		TimeWindow page;
		// Pressing again replaces the hold and restarts its timer.
		_press[id] = (at: atMs, pressed: _now.Invoke(), shown: _report.TryGetValue(id, out page) && page.On);
	}
	public void Release(string id) {
		_press.Remove(id);
	}
	public void ApplyReport(IReadOnlyDictionary<string, TimeWindow> report) {
		// A null report keeps the previous report and its time.
		if (report == null) {
			return;
		}
		_report = report;
		_reportedMs = _now.Invoke();
		// The list copy lets the loop write into _press without enumerating it at the same time.
		foreach (var (id, held) in _press.Where(pressed => pressed.Value.shown).ToList()) {
			TimeWindow page;
			// shown is only ever cleared, never set again, so a press loses its switching-off look
			// for good.
			if (!report.TryGetValue(id, out page) || !page.On) {
				_press[id] = (at: held.at, pressed: held.pressed, shown: false);
			}
		}
	}
	/// <summary>
	/// What one button looks like now.
	/// While the report's page is on, `Loading` (switching off) for a
	/// shown press younger than LoadingMaxMs, else `On` with the off label;
	/// with no press, the fresh button; a press whose page started near it
	/// follows that page's line from its start; a press on another's page, or
	/// one not yet answered, holds `Loading` until LoadingMaxMs; after
	/// NoEntryWaitMs with a report since, the line runs from the press.
	/// </summary>
	public ViewState Resolve(EffectDefinition request, bool held) {
		PressContext context = default;
		context.Request = request;
		context.now = _now.Invoke();
		_report.TryGetValue(context.Request.Id, out context.page);
		// With no OffLabel, an on page falls through to the press rules below.
		if (context.page != null && context.page.On && context.Request.OffLabel != null) {
			// For example, a shown press at 1000 keeps switching-off Loading until now reaches
			// 11000.
			if (_press.TryGetValue(context.Request.Id, out var shownPress) && shownPress.shown && context.now < shownPress.at + LoadingMaxMs) {
				return new ViewState(context.Request.Id, RunState.Loading, context.Request.OffLabel, shownPress.pressed, null, null, true);
			}
			return new ViewState(context.Request.Id, RunState.On, context.Request.OffLabel);
		}
		context.ready = new ViewState(context.Request.Id, held ? RunState.Ready : RunState.Off, context.Request.Label);
		if (!_press.TryGetValue(context.Request.Id, out var press)) {
			return context.ready;
		}
		context.PressedAtMs = press.at;
		context.pressed = press.pressed;
		// For a press at 5000, starts from 4000 to 15000 count; NaN and infinite starts are
		// rejected.
		if (context.page?.StartMs is double start && double.IsFinite(start) && start >= context.PressedAtMs - StartEarlyMs && start <= context.PressedAtMs + LoadingMaxMs) {
			// The page already carries our trigger's window
			long startMs = (long)start;
			if (context.now >= startMs) {
				return FromLine(startMs, ref context);
			}
			return HoldLoading(ref context);
		}
		if (context.page != null) {
			// The page's window is another's: the hold waits for it
			return HoldLoading(ref context);
		}
		// For a press at 2000, the line starts only once now and the last report are both at 2500
		// or later.
		if (context.now < context.PressedAtMs + NoEntryWaitMs || _reportedMs < context.PressedAtMs + NoEntryWaitMs) {
			return HoldLoading(ref context);
		}
		return FromLine(context.PressedAtMs, ref context);
	}
	private static long? LineEnd(EffectDefinition request, long startMs, double? endMs) {
		double end;
		if (endMs.HasValue) {
			end = endMs.GetValueOrDefault();
			if (double.IsFinite(end)) {
				// An end at or before the start gives no line; otherwise it is capped, for example
				// start 1000 and end 200000 give 121000.
				return end > startMs ? (long)Math.Min(end, startMs + MaxLineMs) : null;
			}
		}
		double? busy = request.BusyMs;
		// A missing, zero, negative or NaN BusyMs gives no line.
		if (!busy.HasValue || !(busy.GetValueOrDefault() > 0)) {
			return null;
		}
		// An infinite BusyMs is capped at MaxLineMs.
		return startMs + (long)Math.Min(busy.Value, MaxLineMs);
	}
	/// <summary>
	/// The whole strip.
	/// One view per switch, in the given order.
	/// </summary>
	public ViewSnapshot ResolveAll(IReadOnlyList<EffectDefinition> requests, bool held) {
		List<ViewState> list = new List<ViewState>();
		using IEnumerator<EffectDefinition> enumerator = requests.GetEnumerator();
		while (enumerator.MoveNext()) {
			EffectDefinition current = enumerator.Current;
			list.Add(Resolve(current, held));
		}
		// Each Resolve reads its own clock, so the views can use slightly different times.
		return new ViewSnapshot(list.AsReadOnly(), _now.Invoke());
	}
	/// <summary>
	/// Whether a button is settled.
	/// True while the button is off, running its line or on; false
	/// while it is loading or ready.
	/// </summary>
	public bool IsQuiet(EffectDefinition request) {
		// With held false, Ready never arises here, so only Loading reads as not quiet.
		RunState phase = Resolve(request, false).Phase;
		return phase == RunState.Off || phase == RunState.Busy || phase == RunState.On;
	}
	/// <summary>
	/// Keep showing the press.
	/// `Loading` from the press until LoadingMaxMs after it, then the
	/// fresh button.
	/// </summary>
	private static ViewState HoldLoading(ref PressContext m) {
		// The limit counts from the caller's press time, while the view shows the tracker's own
		// press time.
		if (m.now >= m.PressedAtMs + LoadingMaxMs) {
			return m.ready;
		}
		return new ViewState(m.Request.Id, RunState.Loading, m.Request.Label, m.pressed);
	}

	private static ViewState FromLine(long startMs, ref PressContext context) {
		long? end = LineEnd(context.Request, startMs, context.page?.EndMs);
		// A finished or missing line shows the fresh button.
		if (!end.HasValue || context.now >= end.GetValueOrDefault()) {
			return context.ready;
		}
		return new ViewState(context.Request.Id, RunState.Busy, context.Request.Label, null, startMs, end.GetValueOrDefault());
	}
	private struct PressContext {
		public long now;
		public long PressedAtMs;
		public EffectDefinition Request;
		public long pressed;
		public ViewState ready;
		public TimeWindow page;
	}
}
}
