/*
 * A clock callback that passes the elapsed ticks as int and the elapsed milliseconds as long.
 */
using UnityEngine;

public interface SimulationClockListener {

	  void tick(int elapsedTicks, long elapsedMillis);
}
