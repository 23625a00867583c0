using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App2 {
/// <summary>
/// Current state of one toggle.
/// Phase is the state; Label is what a fresh button should show.
/// </summary>
internal sealed class ViewState : IEquatable<ViewState> {
	private readonly string _id;
	private readonly RunState _phase;
	private readonly string _label;
	private readonly long? _loadingFromMs;
	private readonly long? _lineStartMs;
	private readonly long? _lineEndMs;
	private readonly bool _switchingOff;

	/// <summary>
	/// Synthesized property accessors and methods for compiler-generated record equality
	/// </summary>
	private Type EqualityContract => typeof(ViewState);
	public string Id { get => _id; init => _id = value; }
	public RunState Phase { get => _phase; init => _phase = value; }
	public string Label { get => _label; init => _label = value; }
	public long? LoadingFromMs { get => _loadingFromMs; init => _loadingFromMs = value; }
	public long? LineStartMs { get => _lineStartMs; init => _lineStartMs = value; }
	public long? LineEndMs { get => _lineEndMs; init => _lineEndMs = value; }
	public bool SwitchingOff { get => _switchingOff; init => _switchingOff = value; }

	/// <summary>
	/// Whether the control reads as on.
	/// Also on while it is switching off.
	/// </summary>
	public bool On {
		get {
			// On also reads true while Phase is Loading with SwitchingOff set, so a button waiting
			// to switch off still reads as on.
			return Phase == RunState.On || SwitchingOff;
		}
	}

	/// <summary>
	/// The phase as a name.
	/// Phase in lower case.
	/// </summary>
	public string Name {
		get {
			// The invariant culture keeps the name the same on every machine, for example Loading
			// gives "loading".
			return Phase.ToString().ToLowerInvariant();
		}
	}

	/// <summary>
	/// Synthesized record copy constructor
	/// </summary>
	private ViewState(ViewState original) {
		_id = original._id;
		_phase = original._phase;
		_label = original._label;
		_loadingFromMs = original._loadingFromMs;
		_lineStartMs = original._lineStartMs;
		_lineEndMs = original._lineEndMs;
		_switchingOff = original._switchingOff;
	}

	/// <summary>
	/// Synthesized positional constructor
	/// </summary>
	public ViewState(string id, RunState phase, string label, long? loadingFromMs = default(long?), long? lineStartMs = default(long?), long? lineEndMs = default(long?), bool switchingOff = false) {
		_id = id;
		_phase = phase;
		_label = label;
		_loadingFromMs = loadingFromMs;
		_lineStartMs = lineStartMs;
		_lineEndMs = lineEndMs;
		_switchingOff = switchingOff;
	}

	/// <summary>
	/// Synthesized record ToString method
	/// </summary>
	public override string ToString() {
		StringBuilder sb = new StringBuilder();
		sb.Append(Resources.Strings.cY());
		sb.Append(Resources.Strings.Y());
		// PrintMembers always returns true here, so a space always comes before the closing brace.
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
		// This throws InsufficientExecutionStackException instead of overflowing the stack when
		// printing is nested too deeply.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(Resources.Strings.cr());
		builder.Append(Id);
		builder.Append(Resources.Strings.cy());
		builder.Append(Phase.ToString());
		builder.Append(Resources.Strings.cS());
		builder.Append(Label);
		builder.Append(Resources.Strings.cZ());
		builder.Append(LoadingFromMs.ToString());
		builder.Append(Resources.Strings.cz());
		builder.Append(LineStartMs.ToString());
		builder.Append(Resources.Strings.DA());
		builder.Append(LineEndMs.ToString());
		builder.Append(Resources.Strings.Da());
		builder.Append(SwitchingOff.ToString());
		builder.Append(Resources.Strings.cx());
		// On and Name are printed although equality ignores them; they follow from Phase and
		// SwitchingOff.
		builder.Append(On.ToString());
		builder.Append(Resources.Strings.DB());
		builder.Append(Name);
		return true;
	}

	/// <summary>
	/// Synthesized record equality operator
	/// </summary>
	public static bool operator !=(ViewState left, ViewState right) {
		return !(left == right);
	}

	/// <summary>
	/// Synthesized record equality operator
	/// </summary>
	public static bool operator ==(ViewState left, ViewState right) {
		// Two nulls are equal, and a null on the left is never equal to a non-null right.
		return (object)left == right || ((object)left != null && left.Equals(right));
	}

	/// <summary>
	/// Synthesized record GetHashCode method
	/// </summary>
	public override int GetHashCode() {
		// Any field added to Equals must be added here too, or equal views could hash differently.
		return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_id)) * -1521134295 + EqualityComparer<RunState>.Default.GetHashCode(_phase)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_label)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(_loadingFromMs)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(_lineStartMs)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(_lineEndMs)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_switchingOff);
	}

	/// <summary>
	/// Synthesized record Equals method
	/// </summary>
	public override bool Equals(object obj) {
		return Equals(obj as ViewState);
	}

	/// <summary>
	/// Synthesized record type-specific Equals method
	/// </summary>
	public bool Equals(ViewState other) {
		// All seven stored fields are compared; the derived On and Name add nothing because they
		// come from Phase and SwitchingOff.
		return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_id, other._id) && EqualityComparer<RunState>.Default.Equals(_phase, other._phase) && EqualityComparer<string>.Default.Equals(_label, other._label) && EqualityComparer<long?>.Default.Equals(_loadingFromMs, other._loadingFromMs) && EqualityComparer<long?>.Default.Equals(_lineStartMs, other._lineStartMs) && EqualityComparer<long?>.Default.Equals(_lineEndMs, other._lineEndMs) && EqualityComparer<bool>.Default.Equals(_switchingOff, other._switchingOff));
	}

	/// <summary>
	/// Synthesized record <c>with</c> expression support method
	/// </summary>
	public ViewState Clone() {
		// The copy shares the same string instances as the original.
		return new ViewState(this);
	}

	public void Deconstruct(out string id, out RunState phase, out string label, out long? loadingFromMs, out long? lineStartMs, out long? lineEndMs, out bool switchingOff) {
		id = Id;
		phase = Phase;
		label = Label;
		loadingFromMs = LoadingFromMs;
		lineStartMs = LineStartMs;
		lineEndMs = LineEndMs;
		switchingOff = SwitchingOff;
	}
}
}
