/*
 * Holds one busy deadline in milliseconds. TryStart refuses while the deadline is still ahead,
 * otherwise sets it from BusyMs and records the scene; Reset or a scene change clears it.
 */
namespace App2;

internal sealed class CooldownGate
{
	private long _until;
	private string _scene;

	public bool IsActive(long now) => now < _until;

	public bool TryStart(EffectDefinition effect, long now, string sceneId)
	{
		if (IsActive(now))
		{
			return false;
		}

		// A missing or non-positive BusyMs stores 0, so the gate is inactive at once and TryExpire
		// never fires; now 1000 with BusyMs 1500 gives 2500.
		_until = effect.BusyMs is double busy and > 0 ? now + (long)busy : 0;
		_scene = sceneId;
		return true;
	}

	public void Reset() => _until = 0;

	public void ResetIfSceneChanged(string sceneId)
	{
		if (sceneId != _scene)
		{
			_until = 0;
		}
	}

	public bool TryExpire(long now)
	{
		if (_until == 0 || now < _until)
		{
			return false;
		}

		_until = 0;
		return true;
	}
}
