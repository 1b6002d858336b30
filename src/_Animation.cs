/*
 * Animation control: a float elapsed fraction, a duration in milliseconds, a loop flag, start and
 * stop, and adding or removing AnimationListener instances.
 */
using UnityEngine;

public interface _Animation {

	  void setElapsedFraction(float elapsedFraction);

	  float getElapsedFraction();

	  void setDurationInMillis(long durationInMillis);

	  long getDurationInMillis();

	  void setLoop(bool isLoop);

	  bool isLoop();

	  void start();

	  void stop();

	  bool isRunning();

	  void addListener(AnimationListener listener);

	  void removeListener(AnimationListener listener);
}
