/**
    Support an animation that reposition's the player's location to give the effect
    of motion when transitioning between two locations. If no view positions (e.g. _From and _To)
    were given the location positions would be used.

    By default if no time value specified, it will interpolate uniformally
    at a speed of about 100% screen per second

    Example:
        #begin
        AnimationList=PassingTrainAnimation
        LocationTransitionAnimation.PassingTrainAnimation.0
        PassingTrainAnimation.FromLocation=Entering Location
        PassingTrainAnimation.ToLocation=Exit Location
        #end
    */

using System.Collections.Generic;
using UnityEngine;

public class LocationTransitionAnimation : SimulationClockAnimation
{
    private SceneLocation m_fromLocation;
    private SceneLocation m_toLocation;

    private Viewpoint m_fromViewpoint;
    private Viewpoint m_toViewpoint;

    private SimpleViewpoint m_vp;

    private TransformAnimator m_positionKeyframes;
    private bool m_reverseKeyframes;
    private int m_startKeyframe;

    private List<SceneLocation> m_emptyLocations = new List<SceneLocation>();
    private InterpFunction m_interpFunction = InterpFunction.NONE;

    public LocationTransitionAnimation(string id) : base()
    {
        m_vp = new SimpleViewpoint();
    }

    public LocationTransitionAnimation(string id, SceneLocation fromLocation, SceneLocation toLocation) : this(id)
    {
        setFromLocation(fromLocation);
        setToLocation(toLocation);
    }

    public Viewpoint getViewPoint()
    {
        return m_vp;
    }

    public SceneLocation getFromLocation()
    {
        return m_fromLocation;
    }

    public void setFromLocation(SceneLocation location)
    {
        m_fromLocation = location;
    }

    public SceneLocation getToLocation()
    {
        return m_toLocation;
    }

    public void setToLocation(SceneLocation location)
    {
        m_toLocation = location;
    }

    public Viewpoint getFromViewpoint()
    {
        if (m_fromViewpoint != null) return m_fromViewpoint;
        if (m_fromLocation != null) return m_fromLocation.getViewpoint();
        return null;
    }

    public void setFromViewpoint(Viewpoint fromViewpoint)
    {
        m_fromViewpoint = fromViewpoint;
    }

    public Viewpoint getToViewpoint()
    {
        if (m_toViewpoint != null) return m_toViewpoint;
        if (m_toLocation != null) return m_toLocation.getViewpoint();
        return null;
    }

    public void setToViewpoint(Viewpoint toViewpoint)
    {
        m_toViewpoint = toViewpoint;
    }

    public List<SceneLocation> getTransitionLocations()
    {
        // Returns the shared empty list when either end is missing, so callers get an empty list
        // rather than null.
        if (m_fromLocation == null || m_toLocation == null) return m_emptyLocations;
        Scene owner = m_fromLocation.getParentComponent<Scene>();
        return owner.getInterpLocations(m_fromLocation, m_toLocation);
    }

    public void setPositionKeyframes(TransformAnimator positionKeyframes)
    {
        m_positionKeyframes = positionKeyframes;
    }

    public void setReverseKeyframes(bool reverse)
    {
        m_reverseKeyframes = reverse;
    }

    public void setStartKeyframe(int startKeyframe)
    {
        m_startKeyframe = startKeyframe;
    }

    public void setInterpFunction(InterpFunction function)
    {
        m_interpFunction = function;
    }

    protected override void elapsedFractionChanged(float elapsedFraction)
    {
        float fraction;
        if (m_positionKeyframes != null)
        {
            // With keyframes, the fraction runs from 1 to 0 when the keyframes are reversed, and
            // no easing is applied.
            fraction = m_reverseKeyframes ? 1.0f - m_elapsedFraction : m_elapsedFraction;
        }
        else
        {
            // Without keyframes, the interpolation function shapes the fraction.
            fraction = getInertiaAdjustedFraction(elapsedFraction);
        }

        Viewpoint fromVp = getFromViewpoint();
        Viewpoint toVp = getToViewpoint();
        // With no viewpoint at either end there is nothing to interpolate between, so the camera
        // is left unchanged.
        if (fromVp == null || toVp == null) return;
        Rectangle4d viewport = fromVp.getViewport().interpolate(toVp.getViewport(), fraction);
        m_vp.setViewport(viewport);

        _Camera fromCamera = fromVp.getCamera();
        _Camera toCamera = toVp.getCamera();

        Vector3 offset;
        _Camera newCamera = _Camera.INVALID;
        if (getKeyframeOffset(fraction, out offset))
        {
            newCamera = fromCamera.createOffsetCamera(offset, false);
        }
        else
        {
            // The camera moves linearly from the start camera by the given share of the distance
            // between the two cameras.
            Vector3 position = (toCamera.getGlobalPosition() - fromCamera.getGlobalPosition()) * fraction;
            newCamera = fromCamera.createOffsetCamera(position, false);
        }
        m_vp.setCamera(newCamera);
    }


    private bool getKeyframeOffset(float elapsedFraction, out Vector3 result)
    {
        if (m_positionKeyframes == null)
        {
            result = Vector3.zero;
            return false;
        }

        // The fraction is mapped onto the keyframe range from m_startKeyframe to the last
        // keyframe.
        result = m_positionKeyframes.getValueAt(
                    MathUtils.interpolate(elapsedFraction, m_startKeyframe, m_positionKeyframes.getLastKeyframe()));

        // The offset is taken relative to the last keyframe when reversed and to the start
        // keyframe otherwise, so it is zero at the starting end of the motion.
        if (m_reverseKeyframes)
        {
            result = result - m_positionKeyframes.getValueAt(m_positionKeyframes.getLastKeyframe());
        }
        else
        {
            result = result - m_positionKeyframes.getValueAt(m_startKeyframe);
        }

        return true;
    }


    /**
     @return Returns the elapsed fraction of the transition, transformed with an
     interpehase flag if set. The interpehase method modulates the frequency of time by varying the
     time delta such that the inertia is speeded up at the start or slowed at the
     end, or sped up at the begin, or some combination of the two. Inertia is
     pedantry called "acceleration," but we use it because it conjures an image
     of physical law.
     */
    private float getInertiaAdjustedFraction(float elapsedFraction)
    {
        return m_interpFunction.getInterpFraction(elapsedFraction);
    }
}
