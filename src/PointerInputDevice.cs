/*
 * Declares what a pointer input device exposes: naming, tunable parameters, activation, a target
 * component, click and drag switches, circle centers, listeners and status.
 */
using System.Collections.Generic;
using UnityEngine;
using _PointerInputDevice;

public interface PointerInputDevice {

	string getDisplayName();

	/// <summary>
	/// Returns a HashSet, so parameters that compare equal collapse to one entry.
	/// </summary>
	HashSet<PointerInputDeviceParameter> getParameters();

	void setParameterValue(PointerInputDeviceParameter parameter, double value);

	double getParameterValue(PointerInputDeviceParameter parameter);

	void activate();

	void deactivate();

	void setTarget(awt_Component targetComponent);

	Gesture getButtonActivationGesture();

	bool isCursorPainted();

	bool isClickEnabled();

	void setClickEnabled(bool clickEnabled);

	bool isDragEnabled();

	void setDragEnabled(bool dragEnabled);

	void cancelDrag();

	void setCircleCenters(HashSet<Vector2> circleCenters);

	void addListener(PointerInputListener listener);

	void removeListener(PointerInputListener listener);

	void updateStatus();

	Status getStatus();
}
