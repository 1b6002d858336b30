/*
 * Turns a needle graphic on its card toward a tracked card, using a constant torque with friction.
 * update registers a simulation clock listener on its first successful call and refreshes the lock
 * flag. It also flags the compass-direction container whenever the needle enters another sector.
 * Each clock tick calls updateCurrentAngle, which moves m_currentAngle and sets m_angleChanged for
 * isGraphicChanged to consume. isSatisfied passes a state transition whose destination ID is the
 * current direction's name in lowercase, and GetGraphicsImpl draws the shadow and needle rotated
 * about the card center.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class NeedleScript : AbstractScriptObject {
	public const string VAR_NEEDLE_GRAPHIC = "needleGraphic";
	public const string VAR_SHADOW_GRAPHIC = "shadowGraphic";
	public const string VAR_TRACK_LOCATION = "trackLocation";
	public const string VAR_ENABLING_STATE = "enablingState";
	public const string VAR_COMPASS_DIR_CONTAINER = "compassDirContainer";
	public const string VAR_OVER_LINK = "overLink";


	private GridViewerPanel m_gridViewer;

	/// <summary>
	/// The needle starts locked, and reset restores that state. While locked the destination
	/// follows the current angle and velocity is 0, so the needle stays still.
	/// </summary>
	private bool m_isLocked = true;
	private bool m_angleChanged = true;

	private double m_currentAngle;
	private double m_lastAngle;
	private double m_currentAngularVelocity;
	private double m_destinationAngle;
	/// <summary>
	/// Simulation time of the previous tick. Tick times are cumulative, so each step length is the
	/// difference between two ticks.
	/// </summary>
	private long m_lastUpdateMillis;

	private CompassDirection m_currentCompassDir;

	/// <summary>
	/// Angles are in radians and times in milliseconds. Force is added to velocity once per tick,
	/// whatever the tick length.
	/// </summary>
	private const double FORCE_MULT = 0.0003;
	private const double ANGLE_SNAP_THRESHOLD = 0.03;
	private const double VELOCITY_STOP_THRESHOLD = 0.0003;
	private const double NEEDLE_MASS = 0.9;
	private const double FRICTION = 0.0002;


	public override Dictionary<string, Type> getVariableTypes() {
		return new Dictionary<string, Type>() {
			{ VAR_NEEDLE_GRAPHIC, typeof(LocationLayerGraphic) },
			{ VAR_SHADOW_GRAPHIC, typeof(LocationLayerGraphic) },
			{ VAR_TRACK_LOCATION, typeof(SceneLocation) },
			{ VAR_ENABLING_STATE, typeof(SceneLayerState) },
			{ VAR_COMPASS_DIR_CONTAINER, typeof(StateContainer) },
			{ VAR_OVER_LINK, typeof(CardLink) }
		};
	}

	public override void reset(Card card) {
		m_currentAngle = 0.0;
		m_lastAngle = 0.0;
		m_currentAngularVelocity = 0.0;
		m_destinationAngle = 0.0;
		m_lastUpdateMillis = 0L;
		m_currentCompassDir = CompassDirection.NORTH;
		m_isLocked = true;
		m_angleChanged = true;
	}

	public override void update(GridViewerPanel panel) {
		if (!variablesAreSatisfied()) {
			return;
		}

		if (m_gridViewer == null) {
			m_gridViewer = panel;
			// A non-null m_gridViewer marks the listener as registered, so it is added only once;
			// reset does not clear it.
			panel.getSimulationClock().addListener(new _SimulationClockListener(this));
		}

		CompassDirection newDir = getNewCompassDir();
		if (newDir != m_currentCompassDir) {
			StateContainer container = (StateContainer) getVariableValue(VAR_COMPASS_DIR_CONTAINER);
			addChangedStateContainer(container);
			m_currentCompassDir = newDir;
		}

		m_isLocked = getLocked(panel);
	}

	public override void initialize(Script script, Dictionary<string, ProjectComponent> variableValues) {
		base.initialize(script, variableValues);
	}

	public override bool isEmpty(ScriptedGraphic graphic) {
		return false;
	}

	public override bool isAnimated(ScriptedGraphic graphic) {
		return false;
	}

	public override int getDurationInMillis(ScriptedGraphic graphic) {
		return 0;
	}

	public override bool isDynamic(ScriptedGraphic graphic) {
		return true;
	}

	/// <summary>
	/// Reports a change once, because reading clears the flag; only a tick that moves the angle
	/// sets it again.
	/// </summary>
	public override bool isGraphicChanged(ScriptedGraphic graphic) {
		bool ret = m_angleChanged;
		m_angleChanged = false;
		return ret;
	}

	public override bool isSatisfied(Predicate predicate) {
		StateTransition ancestor = predicate.getAncestorByType<StateTransition>();
		if (ancestor != null) {
			SceneLayerState dest = ancestor.getDestinationState();
			// Compares against the direction enum name in lowercase; for example, a destination ID
			// of northeast passes while the needle points NORTHEAST.
			if (dest != null && dest.getID().Equals(m_currentCompassDir.ToString().ToLower())) {
				return true;
			}
		}
		return false;
	}

	private void updateCurrentAngle(long elapsedMillis) {
		m_destinationAngle = getNewDestinationAngle();
		// The needle snaps to rest when it is within 0.03 rad of the destination and nearly still.
		// Otherwise it integrates, but only once elapsedMillis is positive. For example, from rest
		// with full torque and no friction (Sign(0) is 0), velocity becomes 0.0003/0.9 ≈ 0.00033
		// rad/ms, which turns about 0.0053 rad over a 16 ms step.
		if (MathUtils.epsilonEquals(m_currentAngle, m_destinationAngle, ANGLE_SNAP_THRESHOLD)
				&& MathUtils.epsilonEquals(m_currentAngularVelocity, 0.0, VELOCITY_STOP_THRESHOLD)) {
			m_currentAngle = m_destinationAngle;
			m_currentAngularVelocity = 0.0;
		}
		else if (elapsedMillis > 0L) {
			m_currentAngularVelocity = getNewAngularVelocity();
			long millis = elapsedMillis - m_lastUpdateMillis;
			m_currentAngle += m_currentAngularVelocity * millis;
			// Keeps the angle within 0..2π so the sectors in getNewCompassDir apply.
			m_currentAngle = MathUtils.positiveModulus(m_currentAngle, MathUtils.TWO_PI);
		}

		if (m_currentAngle != m_lastAngle) {
			m_lastAngle = m_currentAngle;
			m_angleChanged = true;
		}
		m_lastUpdateMillis = elapsedMillis;
	}

	private double getNewDestinationAngle() {
		if (m_gridViewer == null) {
			return 0.0;
		}
		// While locked the current angle is held. Invalid coordinates keep the old destination,
		// and two cards in the same cell give 0.
		if (m_isLocked) {
			return m_currentAngle;
		}

		GridCoords thisCoords = getThisCardCoords(false);
		GridCoords trackCoords = getTrackCardCoords(false);
		if (thisCoords.Invalid() || trackCoords.Invalid()) {
			return m_destinationAngle;
		}

		double deltaX = thisCoords.getColDouble() - trackCoords.getColDouble();
		double deltaY = thisCoords.getRowDouble() - trackCoords.getRowDouble();
		if (deltaX == 0.0 && deltaY == 0.0) {
			return 0.0;
		}

		// Yields 0 when the tracked card is in the same column with a smaller row index (deltaY
		// positive). It yields π/2 when the tracked card is one column to the right in the same
		// row (deltaX = -1), which getNewCompassDir reads as EAST.
		float angle = Mathf.Atan2((float) -deltaX, (float) deltaY);
		return MathUtils.positiveModulus(angle, MathUtils.TWO_PI);
	}

	private GridCoords getThisCardCoords(bool onGridOnly) {
		CardViewer viewer = getCardViewer(m_gridViewer);
		if (onGridOnly && !viewer.isOnGrid()) {
			return GridCoords.INVALID;
		}
		return viewer.getDisplayedGridCoords();
	}

	/// <summary>
	/// Returns INVALID when the enabling state is inactive, when the tracked card is out of play,
	/// or when it is no longer at the tracked location.
	/// </summary>
	private GridCoords getTrackCardCoords(bool onGridOnly) {
		SceneLocation location = (SceneLocation) getVariableValue(VAR_TRACK_LOCATION);
		SceneLayerState enablingState = (SceneLayerState) getVariableValue(VAR_ENABLING_STATE);
		if (!isStateActive(m_gridViewer, enablingState)) {
			return GridCoords.INVALID;
		}

		CardViewer viewer = getCardViewer(m_gridViewer, location);
		if (!viewer.isInPlay()) {
			return GridCoords.INVALID;
		}
		if (onGridOnly && !viewer.isOnGrid()) {
			return GridCoords.INVALID;
		}
		if (!location.Equals(viewer.getCurrentLocation())) {
			return GridCoords.INVALID;
		}
		return viewer.getDisplayedGridCoords();
	}

	private double getNewAngularVelocity() {
		if (m_isLocked) {
			return 0.0;
		}
		double angAccel = getForce() / NEEDLE_MASS;
		return m_currentAngularVelocity + angAccel;
	}

	private double getForce() {
		if (m_isLocked) {
			return 0.0;
		}

		double deltaAngle = m_destinationAngle - m_currentAngle;
		double dir = Math.Sign(deltaAngle);
		deltaAngle = Math.Abs(deltaAngle);
		// Turns the short way round; for example, from 0.2 to 6.0 the raw difference 5.8 exceeds
		// π, so the direction flips and the needle passes through 0. The torque magnitude stays
		// the same however far off the target is.
		if (deltaAngle > Math.PI) {
			dir = -dir;
			deltaAngle = MathUtils.TWO_PI - deltaAngle;
		}

		double torqueForce = dir * FORCE_MULT;
		// Friction opposes the current spin and is zero at rest, since Math.Sign(0) is 0.
		double frictionDir = -Math.Sign(m_currentAngularVelocity);
		double friction = frictionDir * FRICTION;
		return torqueForce + friction;
	}

	private CompassDirection getNewCompassDir() {
		// Splits the circle into 16 slices of π/8, and each direction owns two of them. For
		// example, frac in (1, 3] is NORTHEAST, while frac ≤ 1 or > 15 falls through to NORTH. An
		// angle of π/2 gives frac 4, which is EAST.
		double frac = m_currentAngle / (MathUtils.TWO_PI * 0.0625);

		if (frac > 1.0 && frac <= 3.0) {
			return CompassDirection.NORTHEAST;
		}
		if (frac > 3.0 && frac <= 5.0) {
			return CompassDirection.EAST;
		}
		if (frac > 5.0 && frac <= 7.0) {
			return CompassDirection.SOUTHEAST;
		}
		if (frac > 7.0 && frac <= 9.0) {
			return CompassDirection.SOUTH;
		}
		if (frac > 9.0 && frac <= 11.0) {
			return CompassDirection.SOUTHWEST;
		}
		if (frac > 11.0 && frac <= 13.0) {
			return CompassDirection.WEST;
		}
		if (frac > 13.0 && frac <= 15.0) {
			return CompassDirection.NORTHWEST;
		}
		return CompassDirection.NORTH;
	}

	private bool getLocked(GridViewerPanel panel) {
		CardViewer viewer = getCardViewer(m_gridViewer);
		// The needle is locked exactly when this script's own card is not in play.
		return !viewer.isInPlay();
	}

	public override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords,
			Matrix4x4 mat) {
		List<ActiveGraphicImage> list = ActiveGraphicImage.GetList();

		LocationLayerGraphic needleGraphic = (LocationLayerGraphic) getVariableValue(VAR_NEEDLE_GRAPHIC);
		LocationLayerGraphic shadowGraphic = (LocationLayerGraphic) getVariableValue(VAR_SHADOW_GRAPHIC);

		Vector3 center = new Vector3(PatchworkProject.CARD_SIZE / 2, PatchworkProject.CARD_SIZE / 2, 0.0f);
		Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
		// Quaternion.Euler takes degrees, so the radian angle is converted here.
		Quaternion angleQ = Quaternion.Euler(0.0f, 0.0f, (float) (180.0 / Math.PI) * (float) m_currentAngle);
		Matrix4x4 rotMat = Matrix4x4.TRS(Vector3.zero, angleQ, scale); 

		// Rotates about the card's transformed center. The translation is stripped, the center is
		// pushed through the rest of the matrix and the matrix is shifted by minus that center.
		// The rotation is then applied on the left, and the old translation and the center are
		// added back, so a point p maps to R(Mp - c) + c + t.
		float savedX = mat.m03, savedY = mat.m13;
		mat.m03 = mat.m13 = 0.0f;
		center = mat * center;
		mat.m03 -= center.x;
		mat.m13 -= center.y;

		mat = rotMat * mat;
		mat.m03 += savedX;
		mat.m13 += savedY;
		mat.m03 += center.x;
		mat.m13 += center.y;

		Matrix4x4 shadowMat = mat;
		// The shadow copy is shifted by 1% of the card size along y and added to the list before
		// the needle.
		shadowMat.m13 += PatchworkProject.CARD_SIZE * 0.01f;
		if (shadowGraphic != null) {
			list.AddRange(shadowGraphic.GetGraphics(elapsedFraction, gridCoords, shadowMat, false));
		}
		if (needleGraphic != null) {
			list.AddRange(needleGraphic.GetGraphics(elapsedFraction, gridCoords, mat, false));
		}

		return list;
	}


	private class _SimulationClockListener : SimulationClockListener {

		private NeedleScript m_owner;

		public _SimulationClockListener(NeedleScript owner) {
			m_owner = owner;
		}

		/// <summary>
		/// Passes on the cumulative time, which updateCurrentAngle measures against
		/// m_lastUpdateMillis.
		/// </summary>
		public void tick(int elapsedTicks, long elapsedMillis) {
			m_owner.updateCurrentAngle(elapsedMillis);
		}
	}

}
