/*
 * An animation whose progress comes from simulation clock ticks passed to setElapsedTicks. The
 * first tick after start records the start time. Later ticks convert the time since then into a
 * fraction of the duration. Looping animations wrap the fraction; others clamp it and stop on
 * reaching 1. Each new fraction first goes to the subclass hook, then to the registered listeners.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class SimulationClockAnimation : _Animation
{
	private List<AnimationListener>
		m_listeners = new List<AnimationListener>();
	private bool
		m_isRunning,
		m_isLoop;
	private long
		m_durationInMillis = 2000,
		m_startMillis = -1,
		m_elapsedMillis;
	protected float
		m_elapsedFraction;

	protected SimulationClockAnimation() {
	}

	protected abstract void elapsedFractionChanged(float elapsedFraction);

	/// <summary>
	/// Elapsed millis are stored even while not running, but progress only moves while running. For
	/// example, with a start at 5000 ms and a duration of 2000, a tick at 6000 ms gives fraction
	/// 0.5.
	/// </summary>
	public void setElapsedTicks(int elapsedTicks, long elapsedMillis) {
		m_elapsedMillis = elapsedMillis;
		if (m_isRunning) {
			if (m_startMillis < 0) {
				m_startMillis = m_elapsedMillis;
			}
			setElapsedMillis(m_elapsedMillis - m_startMillis);
		}
	}

	/// <summary>
	/// Sets the fraction directly, running or not, and never triggers the automatic stop.
	/// </summary>
	public void setElapsedFraction(float elapsedFraction) {
		setElapsedFractionImpl(elapsedFraction);
	}

	public float getElapsedFraction() {
		return m_elapsedFraction;
	}

	public void setDurationInMillis(long durationInMillis) {
		this.m_durationInMillis = durationInMillis;
	}

	public long getDurationInMillis() {
		return m_durationInMillis;
	}

	public void setLoop(bool isLoop) {
		this.m_isLoop = isLoop;
	}

	public bool isLoop() {
		return m_isLoop;
	}

	public virtual void start() {
		m_isRunning = true;
		m_startMillis = -1;
		fireStarted();
	}

	public virtual void stop() {
		m_isRunning = false;
		fireStopped();
	}
	
	public bool isRunning() {
		return m_isRunning;
	}

	public void addListener(AnimationListener listener) {
		m_listeners.Add(listener);
	}

	public void removeListener(AnimationListener listener) {
		m_listeners.Remove(listener);
	}

	protected _Animation getEventSource() {
		return this;
	}

	protected void animationStarted(_Animation source) {
		//do nothing
	}

	protected void animationStopped(_Animation source) {
		//do nothing
	}

	protected void elapsedFractionChanged(_Animation source, float elapsedFraction) {
		//do nothing
	}

	private void setElapsedFractionImpl(float fraction) {
		m_elapsedFraction = toNormalRange(fraction);
		elapsedFractionChanged(m_elapsedFraction);
		fireElapsedFractionChanged();
	}

	private void setElapsedMillis(long elapsedMillis) {
		setElapsedFractionImpl(elapsedMillis / (float) m_durationInMillis);
		// A non-looping run stops itself once the fraction reaches 1, which fires the stopped
		// notifications.
		if (m_elapsedFraction >= 1 && m_isRunning && !m_isLoop) {
			stop();
		}
	}

	private float toNormalRange(float elapsedFraction) {
		if (m_isLoop) {
			// For example, a looping fraction of 2.25 becomes 0.25, while a non-looping one is
			// clamped to the range 0 to 1.
			return elapsedFraction % 1;
		}
		return Mathf.Clamp(elapsedFraction, 0, 1);
	}

	private void fireStarted() {
		animationStarted(getEventSource());
		foreach (AnimationListener listener in m_listeners) {
			listener.animationStarted(getEventSource());
		}
	}

	private void fireStopped() {
		animationStopped(getEventSource());
		// Iterating over a copy lets a listener remove itself from inside animationStopped without
		// breaking the loop.
		foreach (AnimationListener listener in m_listeners.ToArray()) {
			listener.animationStopped(getEventSource());
		}
	}

	private void fireElapsedFractionChanged() {
		elapsedFractionChanged(getEventSource(), m_elapsedFraction);
		foreach (AnimationListener listener in m_listeners) {
			listener.elapsedFractionChanged(getEventSource(), m_elapsedFraction);
		}
	}
}
