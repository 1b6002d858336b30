/*
 * Turns game time, read through Startup.GameTime in seconds and scaled to milliseconds, into
 * fixed-length ticks and passes them to listeners. update must be called repeatedly to advance it.
 * In the normal mode listeners get the total ticks and the elapsed milliseconds minus paused time.
 * With forced regular ticks, listeners instead get at most one tick per update, on a count that
 * ignores skipped periods. Pausing shifts the last tick time forward, so time spent paused
 * produces no ticks.
 */
using System.Collections.Generic;
using UnityEngine;

public class SimulationClock
{
	private List<SimulationClockListener>
		m_listeners;
	private int
		m_millisPerTick;
	private bool
		m_running,
		m_paused;
	private long
		m_lastPauseTime,
		m_totalPausedTime;
	private long
		m_startTime,
		m_lastTickTime;
	private int
		m_elapsedTicks;
	private long
		m_elapsedMillis;
	private bool
		m_forceRegularTicks;
	private int
		m_regularElapsedTicks;
	private long
		m_regularStartTime;

	public SimulationClock(int millisPerTick) {
		m_millisPerTick = millisPerTick;
		m_listeners = new List<SimulationClockListener>();
	}

	public void start() {
		m_running = true;
		// Starting while paused resumes without a reset; otherwise every counter restarts from the
		// current game time.
		if (!m_paused) {
			m_startTime = (long) (Startup.GameTime() * 1000);
			m_lastTickTime = m_startTime;
			m_totalPausedTime = 0;

			m_elapsedMillis = 0;
			m_elapsedTicks = 0;
		} else {
			setPaused(false);
		}
		m_paused = false;
	}

	public void stop() {
		m_running = false;
		m_paused = false;
	}

	public bool isPaused() {
		return m_paused;
	}

	public void setPaused(bool paused) {
		if (m_paused != paused) {
			if (paused) {
				//start pausing
				m_lastPauseTime = (long) (Startup.GameTime() * 1000);
				m_running = false;
			} else {
				//end pausing
				long pausedTime = (long) (Startup.GameTime() * 1000) - m_lastPauseTime;
				m_totalPausedTime += pausedTime;
				// Moving the last tick time by the pause length stops the paused interval from
				// turning into a burst of ticks on the next update.
				m_lastTickTime += pausedTime;
				m_running = true;
			}
			m_paused = paused;
		}
	}

	public bool isRunning() {
		return m_running;
	}

	public int getMillisPerTick() {
		return m_millisPerTick;
	}

	public int getElapsedTicks() {
		if (m_forceRegularTicks) {
			return m_regularElapsedTicks;
		}
		return m_elapsedTicks;
	}

	public long getElapsedMillis() {
		if (m_forceRegularTicks) {
			// Reported milliseconds are a fixed grid of tick periods from the start offset
			// captured in setForceRegularTicks.
			return m_regularStartTime + (m_regularElapsedTicks * m_millisPerTick);
		}
		return m_elapsedMillis;
	}

	public void addListener(SimulationClockListener listener) {
		m_listeners.Add(listener);
	}

	public void removeListener(SimulationClockListener listener) {
		m_listeners.Remove(listener);
	}

	public void setForceRegularTicks(bool regularTicks) {
		m_forceRegularTicks = regularTicks;
		if (regularTicks) {
			m_regularElapsedTicks = m_elapsedTicks;
			// Offset so that regular tick times line up with the clock's current position. For
			// example, 1050 ms after 10 ticks of 100 ms gives a start of 50, and the next regular
			// tick reports tick 11 at 50 + 1100 = 1150.
			m_regularStartTime = m_elapsedMillis - (m_elapsedTicks * m_millisPerTick);
		}
	}

	public void update() {
		long
			gameMillis = (long) (Startup.GameTime() * 1000);
		long
			deltaMillis = gameMillis - m_lastTickTime;
		// Whole ticks since the last tick are added; the rest carries over to the next update.
		int
			ticks = (int) (deltaMillis / m_millisPerTick);
		tick(ticks);

		// tick still advances the normal counters in this mode, but its listener calls are
		// skipped. The check below uses the delta measured before tick ran.
		if (m_forceRegularTicks) {
			// In regular mode at most one tick is added per update, when a full tick period has
			// passed since the last tick, so time cannot jump ahead.
			if (deltaMillis >= m_millisPerTick) {
				m_regularElapsedTicks++;
				foreach (SimulationClockListener listener in m_listeners) {
					listener.tick(m_regularElapsedTicks, m_regularStartTime
					              + (m_regularElapsedTicks * m_millisPerTick));
				}
			}
		}
	}

	private void tick(int ticks) {
		m_elapsedTicks += ticks;
		m_lastTickTime += ticks * m_millisPerTick;
		// Elapsed time is measured from the start time on each call, not summed from ticks, so it
		// includes the part of a tick not yet counted.
		m_elapsedMillis = ((long) (Startup.GameTime() * 1000) - m_startTime) - m_totalPausedTime;

		if (!m_forceRegularTicks) {
			foreach (SimulationClockListener listener in m_listeners) {
				listener.tick(m_elapsedTicks, m_elapsedMillis);
			}
		}
	}

	private void Update() {
	}
}
