/*
 * Holds keyframe tables for four channels (position, rotation, scale, elapsed fraction), loads
 * them and related settings from XML, and samples an interpolated vector at any frame. Keyframe
 * tables, shape origin and cutout bounds come from this object's own data, from a linked
 * MotionKeyframes in LINK mode, or from a script object in SCRIPT mode; when that reference
 * resolves to null, its own data is used instead. _ImportAttributes and _Import fill the fields.
 * getValueForFrame then picks a table through getKeyframeMap and an interpolator through
 * getInterpolator, and blends the two keys that surround the frame. The maximum keyframe time and
 * the start and end values per channel are cached the first time they are asked for.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// MotionKeyframe settings.
/// </summary>
public partial class MotionKeyframes : ProjectComponent
{
	public static Icon ICON = null;
	public static string KF_NODE_SUFFIX = "KF";
	/// <summary>
	/// The pattern is unanchored and the digits are optional, so it matches any name that contains
	/// "KF" anywhere. Both "armKF2" and "KFoo" match.
	/// </summary>
	public static Regex KF_NODE_PATTERN = new Regex(".*" + KF_NODE_SUFFIX + "[0-9]*");
	public static string PIVOT_NODE_SUFFIX = "PVT";
	public const string ELEMENT_NAME = "MotionKeyframes";
	private const string ATTR_ANIM_NODE_NAME = "animNodeName";
	private const string ATTR_INPUT_MODE = "inputMode";
	private const string ATTR_BASE_SCALE = "baseScale";
	private const string ATTR_BASE_TRANSLATION = "baseTranslation";
	private const string ATTR_OVERRIDE_DURATION = "overrideDuration";
	private const string ATTR_OVERRIDE_DURATION_VALUE = "overrideDurationValue";
	private const string ATTR_OVERRIDE_SHAPE_SETTINGS = "overrideShapeSettings";
	private const string ATTR_SHAPE_ORIGIN = "shapeOrigin";
	private const string ATTR_SHAPE_BOUNDS = "shapeBounds";  // deprecated
	private const string ATTR_CUTOUT_BOUNDS = "cutoutBounds";
	private const string ATTR_TRANSLATION_VALUE_MODE = "translationValueMode";
	private const string ATTR_SHAPE_ORIGIN_VALUE_MODE = "shapeOriginValueMode";
	private const string ATTR_SCRIPT = "script";
	private const string ATTR_LINKED_KEYFRAMES = "linkedKeyframes";

	private const string FIELD_POSITION_BY_KEYFRAME = "positionByKeyframe";
	private const string FIELD_ROTATION_BY_KEYFRAME = "rotationByKeyframe";
	private const string FIELD_SCALE_BY_KEYFRAME = "scaleByKeyframe";
	private const string FIELD_ELAPSED_FRACTION_BY_KEYFRAME = "elapsedFractionByKeyframe";

	/// <summary>
	/// getMaxKeyframeTime scans these channels in this order. The values are the Channel constants
	/// 0 to 3.
	/// </summary>
	private static int[] s_ChannelEnums = { Channel.POSITION, Channel.ROTATION, Channel.SCALE, Channel.ELAPSED_FRACTION };

	/// <summary>
	/// These interpolators are shared by every instance and hold no state. getInterpolator gives
	/// the angle-aware one to ROTATION and this linear one to all other channels.
	/// </summary>
	private static Interpolator<Vector3> VECTOR3D_INTERPOLATOR = new Vector3Interpolator();
	private static Interpolator<Vector3> ANGLE_VECTOR_INTERPOLATOR = new AngleVector3Interpolator();

	/// <summary>
	/// How the animation node name is determined
	/// </summary>
	public enum InputMode
	{
		MANUAL,
		IMPORTED,
		SCRIPT,
		LINK
	}

	/// <summary>
	/// Set of properties that can support keyframe settings.
	/// </summary>
	public static class Channel
	{
		public const int POSITION = 0;
		public const int ROTATION = 1;
		public const int SCALE = 2;
		public const int ELAPSED_FRACTION = 3;
	}

	/// <summary>
	/// The values a graphic takes from keyframes, as channel numbers; SHAPE_ORIGIN has no channel.
	/// </summary>
	public enum ValueType
	{
		/// <summary>
		/// SHAPE_ORIGIN takes the value 4. Cast to int and passed as a channel, it reaches the
		/// default branch of getInternalKeyframeMap and throws ArgumentException.
		/// </summary>
		TRANSLATION = Channel.POSITION, ROTATION = Channel.ROTATION, SCALE = Channel.SCALE, ANIM_TIME = Channel.ELAPSED_FRACTION, SHAPE_ORIGIN
	}


	private string m_animationNodeName;
	private InputMode m_inputMode;
	private Reference<Script> m_script;
	private Reference<MotionKeyframes> m_linkedKeyframes;
	private CheapSortedList m_positionByKeyframe;
	private CheapSortedList m_anglesByKeyframe;
	private CheapSortedList m_scaleByKeyframe;
	private CheapSortedList m_elapsedFractionByKeyframe;
	private Vector3 m_baseScale;
	private Vector3 m_baseTranslation;
	private bool m_overrideDuration;
	private double m_overrideDurationValue;
	private bool m_overrideShapeSettings;
	private Vector3 m_shapeOrigin;
	private Rectangle4d m_cutoutBounds = Rectangle4d.INVALID;
	private LocationLayerGraphic.PositionValueMode m_translationValueMode;
	private LocationLayerGraphic.PositionValueMode m_shapeOriginValueMode;
	/// <summary>
	/// These caches are keyed by channel number and filled lazily by getStartingValue and
	/// getEndingValue. clearStartAndEndValues empties them.
	/// </summary>
	private Dictionary<int, Vector3> m_startValues;
	private Dictionary<int, Vector3> m_endValues;
	/// <summary>
	/// -1 means the value has not been computed yet. Any computed maximum is 0 or more, so a value
	/// of 0 or more always counts as cached.
	/// </summary>
	private double m_cachedMaxKeyframeTime = -1;

	public MotionKeyframes()
	{
		m_startValues = new Dictionary<int, Vector3>();
		m_endValues = new Dictionary<int, Vector3>();
	}

	public override bool _ImportAttributes(Dictionary<string, string> attributes)
	{
		// Only the attributes folded in with &= can make the import report failure. The node name,
		// shape origin, cutout bounds, script and linked-keyframes attributes are optional. Shape
		// bounds is read and discarded.
		bool ok = base._ImportAttributes(attributes);
		
		GetAttribute(attributes, ATTR_ANIM_NODE_NAME, out m_animationNodeName);
		ok &= GetAttribute(attributes, ATTR_INPUT_MODE, out m_inputMode);
		ok &= GetAttribute(attributes, ATTR_BASE_SCALE, out m_baseScale);
		ok &= GetAttribute(attributes, ATTR_BASE_TRANSLATION, out m_baseTranslation);
		ok &= GetAttribute(attributes, ATTR_OVERRIDE_DURATION, out m_overrideDuration);
		ok &= GetAttribute(attributes, ATTR_OVERRIDE_DURATION_VALUE, out m_overrideDurationValue);
		ok &= GetAttribute(attributes, ATTR_OVERRIDE_SHAPE_SETTINGS, out m_overrideShapeSettings);
		GetAttribute(attributes, ATTR_SHAPE_ORIGIN, out m_shapeOrigin);
		IgnoreAttribute(attributes, ATTR_SHAPE_BOUNDS);  // no longer needed
		GetAttribute(attributes, ATTR_CUTOUT_BOUNDS, out m_cutoutBounds);
		ok &= GetAttribute(attributes, ATTR_TRANSLATION_VALUE_MODE, out m_translationValueMode);
		ok &= GetAttribute(attributes, ATTR_SHAPE_ORIGIN_VALUE_MODE, out m_shapeOriginValueMode);
		GetAttribute(attributes, ATTR_SCRIPT, this, out m_script);
		GetAttribute(attributes, ATTR_LINKED_KEYFRAMES, this, out m_linkedKeyframes);
		return ok;
	}

	public override bool _Import(XmlTextReader reader)
	{
		// Child elements are examined here only when the base class did not handle them. A true
		// from base returns straight away.
		bool ok = base._Import(reader);
		if(!ok)
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
				ok = false;
			}
			else
			{
				switch (reader.Name)
				{
					case FIELD_POSITION_BY_KEYFRAME:
						// Each keyframe element holds a component list, and only its first map is
						// kept. An empty list leaves the field as it was, yet the element still
						// counts as handled.
						List<XmlMap<double, Vector3> > positions = ComponentList<XmlMap<double, Vector3> >.Import(reader, null);
						if (positions.Count > 0)
						{
							m_positionByKeyframe = new CheapSortedList(positions[0].getDictionary());
						}
						ok = true;
						break;
					case FIELD_ROTATION_BY_KEYFRAME:
						List<XmlMap<double, Vector3> > angles = ComponentList<XmlMap<double, Vector3> >.Import(reader, null);
						if (angles.Count > 0)
						{
							m_anglesByKeyframe = new CheapSortedList(angles[0].getDictionary());
						}
						ok = true;
						break;
					case FIELD_SCALE_BY_KEYFRAME:
						List<XmlMap<double, Vector3> > scales = ComponentList<XmlMap<double, Vector3> >.Import(reader, null);
						if (scales.Count > 0)
						{
							m_scaleByKeyframe = new CheapSortedList(scales[0].getDictionary());
						}
						ok = true;
						break;
					case FIELD_ELAPSED_FRACTION_BY_KEYFRAME:
						List<XmlMap<double, Vector3>> elapsedFractions = ComponentList<XmlMap<double, Vector3>>.Import(reader, null);
						if (elapsedFractions.Count > 0)
						{
							m_elapsedFractionByKeyframe = new CheapSortedList(elapsedFractions[0].getDictionary());
						}
						ok = true;
						break;
					default:
						// ok stays false here, so the caller sees the unknown element as a
						// failure.
						Debug.Log("Unexpected element " + reader.Name + " in MotionKeyframes");
						break;
				}
			}
		}
		return ok;
	}

	public override string Type()
	{
		return MotionKeyframes.ELEMENT_NAME;
	}

	public string getAnimationNodeName()
	{
		return m_animationNodeName;
	}

	public InputMode getInputMode()
	{
		return m_inputMode;
	}

	public Script getScript()
	{
		return m_script.resolve();
	}

	public ScriptObject getScriptObject()
	{
		Script script = getScript();
		if (script == null)
		{
			return null;
		}
		return script.getScriptObject();
	}

	public MotionKeyframes getLinkedKeyframes()
	{
		return m_linkedKeyframes.resolve();
	}

	/// <summary>
	/// Returns the maximum keyframe time.
	/// </summary>
	/// <returns> the maxKeyframeTime </returns>
	public double getMaxKeyframeTime()
	{
		return getMaxKeyframeTime(false);
	}

	/// <summary>
	/// With ignoreOverride false, an override duration wins and is never cached. Otherwise the
	/// largest last key over all channels is computed once and stored. For example, position keys
	/// {0, 10} and rotation keys {0, 25} give 25.
	/// </summary>
	public double getMaxKeyframeTime(bool ignoreOverride)
	{
		double time = 0;
		if (!ignoreOverride && isOverrideDuration())
		{
			time = getOverrideDurationValue();
		}
		else if (m_cachedMaxKeyframeTime >= 0)
		{
			time = m_cachedMaxKeyframeTime;
		}
		else
		{
			foreach (int channel in s_ChannelEnums)
			{
				CheapSortedList map = getKeyframeMap(channel);
				if (map.Count > 0)
				{
					// Keys are kept in ascending order, so the last key is the channel's latest
					// time.
					double lastFrame = map.Keys[map.Keys.Length - 1];
					time = Math.Max(time, lastFrame);
				}
			}
			m_cachedMaxKeyframeTime = time;
		}
		return time;
	}

	public double[] getKeyframeTimes(int channel)
	{
		CheapSortedList map = getKeyframeMap(channel);
		return map.Keys;
	}

	public int getKeyframeCount(int channel)
	{
		CheapSortedList map = getKeyframeMap(channel);
		return map.Count;
	}

	public bool isKeyframeTime(int channel, double time)
	{
		CheapSortedList map = getKeyframeMap(channel);
		return map.ContainsKey(time);
	}

	/// <summary>
	/// The fraction is mapped onto the real keyframe span, from 0 to the maximum key time with the
	/// override ignored. A longer override duration therefore does not stretch the sampling.
	/// </summary>
	public void getValueForFraction(float elapsedFraction, int channel, out Vector3 result)
	{
		double frame = MathUtils.interpolate(elapsedFraction, 0, getMaxKeyframeTime(true));
		getValueForFrame(frame, channel, out result);
	}

	public Vector3 getStartingValue(int channel)
	{
		// The value is computed at frame 0 once per channel, and later calls return the cached
		// vector.
		Vector3 result = Vector3.zero;
		if (m_startValues.TryGetValue(channel, out result))
		{
			return result;
		}
		getValueForFrame(0, channel, out result);
		m_startValues[channel] = result;
		return result;
	}

	public double getStartingValue(int channel, GeometricAxis axis)
	{
		Vector3 result = getStartingValue(channel);
		return result.getComponent(axis);
	}

	public Vector3 getEndingValue(int channel)
	{
		Vector3 result = Vector3.zero;
		if (m_endValues.TryGetValue(channel, out result))
		{
			return result;
		}
		// Unlike getValueForFraction, this honours the override duration. If the override is
		// longer than the last key, the clamping in getValueForFrame returns the last keyed value.
		getValueForFrame(getMaxKeyframeTime(), channel, out result);
		m_endValues[channel] = result;
		return result;
	}

	public double getEndingValue(int channel, GeometricAxis axis)
	{
		Vector3 result = getEndingValue(channel);
		return result.getComponent(axis);
	}

	public Vector3 getBaseScale()
	{
		// A resolvable script supplies the base scale whatever the input mode is. The stored value
		// is used only when no script object exists.
		ScriptObject scriptObj = getScriptObject();
		if (scriptObj != null)
		{
			return scriptObj.getKeyframesBaseScale(this);
		}
		return m_baseScale;
	}

	public Vector3 getBaseTranslation()
	{
		return m_baseTranslation;
	}

	public bool isOverrideDuration()
	{
		return m_overrideDuration;
	}

	public double getOverrideDurationValue()
	{
		return m_overrideDurationValue;
	}

	public Vector3 getShapeOrigin()
	{
		// When override is set, the stored origin is returned directly. MANUAL and IMPORTED always
		// use the stored value. LINK and SCRIPT use it only when their source resolves to null.
		if (!isOverrideShapeSettings())
		{
			switch (getInputMode())
			{
				case InputMode.MANUAL:
					break;
				case InputMode.IMPORTED:
					break;
				case InputMode.LINK:
					MotionKeyframes linkedKeyframes = getLinkedKeyframes();
					if (linkedKeyframes != null)
					{
						return linkedKeyframes.getShapeOrigin();
					}
					break;
				case InputMode.SCRIPT:
					ScriptObject scriptObj = getScriptObject();
					if (scriptObj != null)
					{
						return scriptObj.getKeyframesShapeOrigin(this);
					}
					break;
			}
		}
		return m_shapeOrigin;
	}

	public Vector2 getShapeOrigin2D()
	{
		Vector3 origin = getShapeOrigin();
		return new Vector2(origin.x, origin.y);
	}

	public bool isOverrideShapeSettings()
	{
		return m_overrideShapeSettings;
	}

	public Rectangle4d getCutoutBounds()
	{
		// This resolves in the same order as getShapeOrigin: override first, then the linked
		// keyframes or script by input mode, then the stored bounds.
		if (!isOverrideShapeSettings())
		{
			switch (getInputMode())
			{
				case InputMode.MANUAL:
					break;
				case InputMode.IMPORTED:
					break;
				case InputMode.LINK:
					MotionKeyframes linkedKeyframes = getLinkedKeyframes();
					if (linkedKeyframes != null)
					{
						return linkedKeyframes.getCutoutBounds();
					}
					break;
				case InputMode.SCRIPT:
					ScriptObject scriptObj = getScriptObject();
					if (scriptObj != null)
					{
						return scriptObj.getKeyframesCutoutBounds(this);
					}
					break;
			}
		}

		return m_cutoutBounds;
	}

	public LocationLayerGraphic.PositionValueMode getTranslationValueMode()
	{
		return m_translationValueMode;
	}

	public LocationLayerGraphic.PositionValueMode getShapeOriginValueMode()
	{
		return m_shapeOriginValueMode;
	}

	public override string ToString()
	{
		return this.GetType().ToString() + "[" + m_animationNodeName + "]";
	}

	/// <summary>
	/// So that references to values will be updated
	/// </summary>
	private void clearStartAndEndValues()
	{
		m_startValues.Clear();
		m_endValues.Clear();
	}

	private string getPivotNodeName(string animationNodeName)
	{
		// Names that do not match return null. For "armKF2", the last "KF" is at index 3, the
		// prefix is "arm", and the result is "armPVT".
		bool isKeyframeNode = KF_NODE_PATTERN.IsMatch(animationNodeName);
		if (!isKeyframeNode)
		{
			return null;
		}
		int lastIndex = animationNodeName.LastIndexOf(KF_NODE_SUFFIX);
		string prefix = animationNodeName.Substring(0, lastIndex);
		return prefix + PIVOT_NODE_SUFFIX;
	}

	public void getValueForFrame(double frame, int channel, out Vector3 result)
	{
		// The table and interpolator are chosen per channel, so rotation wraps around the circle
		// while the other channels blend linearly.
		result = getValueForFrame(frame, getKeyframeMap(channel), getInterpolator(channel));
	}

	private Vector3 getValueForFrame(double frame, CheapSortedList valuesByKeyframe, Interpolator<Vector3> interpolator)
	{
		// An empty table yields the zero vector rather than an error.
		if (valuesByKeyframe.Count == 0)
		{
			return Vector3.zero;
		}

		Vector3 result;
		// An exact key hit returns its value with no interpolation.
		if (valuesByKeyframe.TryGetValue(frame, out result))
		{
			return result;
		}

		// Get surrounding key frames and interpolate
		int floorFrame, ceilingFrame;
		valuesByKeyframe.GetFloorAndCeiling(frame, out floorFrame, out ceilingFrame);

		// Equal indices return that key's value directly. A negative floor returns the first
		// value, and a ceiling at or past the end returns the last. Frames outside the keyed range
		// therefore clamp instead of extrapolating.
		if (floorFrame == ceilingFrame)
		{
			return valuesByKeyframe.Values[floorFrame];
		}

		if (floorFrame < 0)
		{
			return valuesByKeyframe.Values[0];
		}

		if (ceilingFrame >= valuesByKeyframe.Values.Length)
		{
			return valuesByKeyframe.Values[valuesByKeyframe.Values.Length - 1];
		}

		double startFrame = valuesByKeyframe.Keys[floorFrame];
		double endFrame = valuesByKeyframe.Keys[ceilingFrame];

		Vector3 startingValue = valuesByKeyframe.Values[floorFrame];
		Vector3 endingValue = valuesByKeyframe.Values[ceilingFrame];
		// The frame's position between the two surrounding key times becomes the blend weight
		// passed to the interpolator.
		double intervalFraction = MathUtils.rangeFraction(frame, startFrame, endFrame);
		return interpolator.interpolate(startingValue, endingValue, intervalFraction);
	}

	private Interpolator<Vector3> getInterpolator(int channel)
	{
		switch (channel)
		{
			case Channel.ROTATION:
				return ANGLE_VECTOR_INTERPOLATOR;
			default:
				return VECTOR3D_INTERPOLATOR;
		}
	}

	private CheapSortedList getKeyframeMap(int channel)
	{
		// In LINK mode the linked object's internal tables are read directly, not its
		// getKeyframeMap. A link to a SCRIPT- or LINK-mode object therefore does not follow that
		// object's own source. A null script or link falls through to this object's own tables.
		switch (getInputMode())
		{
			case InputMode.SCRIPT:
				ScriptObject scriptObj = getScriptObject();
				if (scriptObj != null)
				{
					return scriptObj.getKeyframeMap(this, channel);
				}
				break;
			case InputMode.LINK:
				MotionKeyframes linkedKeyframes = getLinkedKeyframes();
				if (linkedKeyframes != null)
				{
					return linkedKeyframes.getInternalKeyframeMap(channel);
				}
				break;
		}
		return getInternalKeyframeMap(channel);
	}

	private CheapSortedList getInternalKeyframeMap(int channel)
	{
		switch (channel)
		{
			case Channel.POSITION:
				return m_positionByKeyframe;
			case Channel.ROTATION:
				return m_anglesByKeyframe;
			case Channel.SCALE:
				return m_scaleByKeyframe;
			case Channel.ELAPSED_FRACTION:
				return m_elapsedFractionByKeyframe;
			default:
				// Any channel number outside 0 to 3 throws.
				throw new System.ArgumentException("Unrecognized constant: " + channel);
		}
	}

	private class AngleInterpolator : Interpolator<double>
	{
		public double interpolate(double from, double to, double intervalFraction)
		{
			// Avoid interpolating the wrong way around the circle
			if (Math.Abs(to - from) > Math.PI)
			{
				if (from < to)
				{
					to = to - MathUtils.TWO_PI;
				}
				else
				{
					from = from - MathUtils.TWO_PI;
				}
			}

			double result = MathUtils.interpolate(intervalFraction, from, to);

			// Normalize to 0-2PI
			if (result < 0)
			{
				return result + MathUtils.TWO_PI;
			}
			else if (result >= MathUtils.TWO_PI)
			{
				return result - MathUtils.TWO_PI;
			}
			else
			{
				return result;
			}
		}
	}

	private class Vector3Interpolator : Interpolator<Vector3>
	{
		public Vector3 interpolate(Vector3 from, Vector3 to, double intervalFraction)
		{
			// For from (0,0,0), to (10,4,0) and fraction 0.25, the result is (2.5,1,0). A fraction
			// outside 0 to 1 extrapolates.
			return (to - from) * (float)intervalFraction + from;
		}
	}

	private class AngleVector3Interpolator : Interpolator<Vector3>
	{
		/// <summary>
		/// Each axis is treated as an independent angle. The short-way rule in AngleInterpolator is
		/// applied separately to x, y and z, not to the rotation as a whole.
		/// </summary>
		private AngleInterpolator ANGLE_INTERPOLATOR = new AngleInterpolator();
		public Vector3 interpolate(Vector3 from, Vector3 to, double intervalFraction)
		{
			Vector3 result = Vector3.zero;
			result.x = (float)ANGLE_INTERPOLATOR.interpolate(from.x, to.x, intervalFraction);
			result.y = (float)ANGLE_INTERPOLATOR.interpolate(from.y, to.y, intervalFraction);
			result.z = (float)ANGLE_INTERPOLATOR.interpolate(from.z, to.z, intervalFraction);
			return result;
		}
	}
}
