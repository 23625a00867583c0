using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App2 {
/// <summary>
/// The page as the buttons should draw it.
/// Views is the buttons exactly as given, in order, each with its own
/// phase; NowUnixMs is the clock it was computed against.
/// </summary>
internal sealed class ViewSnapshot : IEquatable<ViewSnapshot> {
	private readonly IReadOnlyList<ViewState> _views;
	private readonly long _nowUnixMs;

	/// <summary>
	/// Synthesized property accessors and methods for compiler-generated record equality
	/// </summary>
	private Type EqualityContract => typeof(ViewSnapshot);
	public IReadOnlyList<ViewState> Views { get => _views; init => _views = value; }
	/// <summary>
	/// ResolveAll reads this clock after every view is resolved, so it can be later than the times
	/// the views used.
	/// </summary>
	public long NowUnixMs { get => _nowUnixMs; init => _nowUnixMs = value; }

	/// <summary>
	/// Synthesized record copy constructor
	/// </summary>
	private ViewSnapshot(ViewSnapshot original) {
		// The copy shares the same list instance, not a copy of the views.
		_views = original._views;
		_nowUnixMs = original._nowUnixMs;
	}

	/// <summary>
	/// Synthesized positional constructor
	/// </summary>
	public ViewSnapshot(IReadOnlyList<ViewState> views, long nowUnixMs) {
		_views = views;
		_nowUnixMs = nowUnixMs;
	}

	/// <summary>
	/// Synthesized record ToString method
	/// </summary>
	public override string ToString() {
		StringBuilder sb = new StringBuilder();
		sb.Append(Resources.Strings.Db());
		sb.Append(Resources.Strings.Y());
		if (PrintMembers(sb)) {
			sb.Append(' ');
		}
		sb.Append('}');
		return sb.ToString();
	}

	/// <summary>
	/// Synthesized record PrintMembers method
	/// </summary>
	private bool PrintMembers(StringBuilder builder) {
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(Resources.Strings.DC());
		// This appends whatever the list's own ToString returns, not the views one by one.
		builder.Append(Views);
		builder.Append(Resources.Strings.Dc());
		builder.Append(NowUnixMs.ToString());
		return true;
	}

	/// <summary>
	/// Synthesized record equality operator
	/// </summary>
	public static bool operator !=(ViewSnapshot left, ViewSnapshot right) {
		return !(left == right);
	}

	/// <summary>
	/// Synthesized record equality operator
	/// </summary>
	public static bool operator ==(ViewSnapshot left, ViewSnapshot right) {
		return (object)left == right || ((object)left != null && left.Equals(right));
	}

	/// <summary>
	/// Synthesized record GetHashCode method
	/// </summary>
	public override int GetHashCode() {
		return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<IReadOnlyList<ViewState>>.Default.GetHashCode(_views)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_nowUnixMs);
	}

	/// <summary>
	/// Synthesized record Equals method
	/// </summary>
	public override bool Equals(object obj) {
		return Equals(obj as ViewSnapshot);
	}

	/// <summary>
	/// Synthesized record type-specific Equals method
	/// </summary>
	public bool Equals(ViewSnapshot other) {
		// Views are compared through the list's own Equals and not item by item here, so equal
		// views in two list instances count as equal only if that list type says so.
		return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyList<ViewState>>.Default.Equals(_views, other._views) && EqualityComparer<long>.Default.Equals(_nowUnixMs, other._nowUnixMs));
	}

	/// <summary>
	/// Synthesized record <c>with</c> expression support method
	/// </summary>
	public ViewSnapshot Clone() {
		return new ViewSnapshot(this);
	}

	public void Deconstruct(out IReadOnlyList<ViewState> views, out long nowUnixMs) {
		views = Views;
		nowUnixMs = NowUnixMs;
	}
}
}
