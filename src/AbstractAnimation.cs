using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An animation driven by the frames of the game: while it runs, each UpdateAnimations feeds it
/// the game time (paused time left out) as SimulationClockAnimation's clock milliseconds, so the
/// first update after start is its zero point and the rest (fraction, loop, stop at the end,
/// listeners) is shared with the clock-driven animations.
/// </summary>
public abstract class AbstractAnimation : SimulationClockAnimation
{
	private static List<AbstractAnimation>
		s_running = new List<AbstractAnimation>();

	protected AbstractAnimation() {
	}

	/// <summary>
	/// Startup calls this once every unpaused frame.
	/// </summary>
	public static void UpdateAnimations() {
		long millis = (long) (Startup.GameTime() * 1000);
		// A copy, since an animation that ends or whose listeners start or stop others changes the
		// list.
		foreach (AbstractAnimation animation in s_running.ToArray()) {
			animation.setElapsedTicks(Startup.GameFrames(), millis);
		}
	}

	public override void start() {
		base.start();
		if (!s_running.Contains(this)) {
			s_running.Add(this);
		}
	}

	public override void stop() {
		s_running.Remove(this);
		base.stop();
	}
}
