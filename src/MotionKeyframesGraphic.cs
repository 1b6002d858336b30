/*
 * Draws a child graphic as a set of keyframe-animated parts, where each imported MotionKeyframes
 * entry gives one part its translation, rotation, scale, shape origin and optional animation time
 * over a normalized elapsed fraction. Import fills the attributes and the keyframe list. The first
 * duration query computes the overall length, and updateTransientState (run from preload or that
 * query) indexes keyframes by ID and orders part IDs by descending shape-origin z. GetGraphicsImpl
 * walks that order, builds each part's matrix in getCurrentTransform and emits either the whole
 * child graphic or a cropped sprite of its first texture.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class MotionKeyframesGraphic : LocationLayerGraphic {

    public const String ORTHO_FRAME_PREFIX = "OFRAME";
    public const String CUTOUT_FRAME_PREFIX = "CFRAME";

    private static Logger LOGGER = Logger.getLogger(typeof(MotionKeyframesGraphic));

    /// <summary>
    /// Maps a global point into the owner's normal-axis space, using the owner's current
    /// m_normalAxis.
    /// </summary>
    private class GlobalToNormalTransform : CoordinateTransform {
        public GlobalToNormalTransform(MotionKeyframesGraphic owner) : base(owner) {
        }

        public override void transform(Vector3 from, ref Vector3 to) {
            m_owner.globalToNormal(from, ref to);
        }
    }

    private class RotationTransform : CoordinateTransform {
        public RotationTransform(MotionKeyframesGraphic owner) : base(owner) {
        }

        public override void transform(Vector3 from, ref Vector3 to) {
            // The import rotation axis wins when it is set; GeometricAxis.NONE falls back to the
            // normal axis. With normal axis Z the mapping is the identity, so only the z sign
            // flips; for example (10, 20, 30) becomes (10, 20, -30).
            m_owner.globalToNormal(from, ref to, (m_owner.importRotationAxis != GeometricAxis.NONE) ? m_owner.importRotationAxis : m_owner.m_normalAxis);
            if (m_owner.m_normalAxis == GeometricAxis.Z) {
                to.z = -to.z;
            }
        }
    }

    /// <summary>
    /// Produces viewport fractions in x and y for a global point, either against the ortho frame
    /// when one was imported or through the enclosing SceneLocation's camera.
    /// </summary>
    private class GlobalToViewportTransform : CoordinateTransform {
        public GlobalToViewportTransform(MotionKeyframesGraphic owner) : base(owner) {
        }

        public override void transform(Vector3 from, ref Vector3 to) {

            m_owner.globalToNormal(from, ref to);

            double x = 0;
            double y = 0;

            // Ortho branch: the normal-space x and y are taken as fractions of the ortho frame's
            // ranges, and y is then flipped so that it grows downward. to.z keeps the normal-axis
            // component.
            if (m_owner.m_orthoFrame.Valid()) {
                x = MathUtils.rangeFraction(to.x, m_owner.m_orthoFrame.getXMin(), m_owner.m_orthoFrame.getXMax());
                y = MathUtils.rangeFraction(to.y, m_owner.m_orthoFrame.getYMin(), m_owner.m_orthoFrame.getYMax());
                y = 1.0 - y;
            } else {
                // Camera branch: needs a SceneLocation ancestor, and the point is replaced by its
                // camera projection before being measured against this graphic's viewport. y is
                // negated instead of subtracted from 1.
                SceneLocation location = m_owner.getAncestorByType<SceneLocation>();
                to = location.getCamera().globalToProjected(to);
                Rectangle4d location_vp = m_owner.getViewport(true);
                x = MathUtils.rangeFraction(to.x, location_vp.getXMin(), location_vp.getXMax());
                y = MathUtils.rangeFraction(-to.y, location_vp.getYMin(), location_vp.getYMax());
            }

            to.x = (float) x;
            to.y = (float) y;
        }
    }

    /// <summary>
    /// Like the viewport transform, but measured against the cutout frame when it is valid. With no
    /// valid cutout frame it defers to the viewport transform, which must already be built.
    /// </summary>
    private class GlobalToCutoutTransform : CoordinateTransform {
        public GlobalToCutoutTransform(MotionKeyframesGraphic owner) : base(owner) {
        }

        public override void transform(Vector3 from, ref Vector3 to) {
            if (m_owner.m_cutoutFrame.Invalid()) {
                m_owner.m_globalToViewportTransform.transform(from, ref to);
                return;
            }


            m_owner.globalToNormal(from, ref to);

            double x = MathUtils.rangeFraction(to.x, m_owner.m_cutoutFrame.getXMin(), m_owner.m_cutoutFrame.getXMax());
            double y = MathUtils.rangeFraction(to.y, m_owner.m_cutoutFrame.getYMin(), m_owner.m_cutoutFrame.getYMax());

            to.x = (float) x;
            // Flipped as in the ortho branch of the viewport transform, so y grows downward.
            to.y = (float) (1.0 - y);

        }
    }

    public const Icon ICON = null;

    public const String ELEMENT_NAME = "MotionKeyframesGraphic";
    private const String ATTR_ANIM_FILENAME = "animationFilename";
    private const String ATTR_IMPORT_NODE_NAMES = "animationNodeName";
    private const String ATTR_ORTHO_FRAME_MESH_ID = "orthoFrameMeshID";
    private const String ATTR_ORTHO_FRAME = "orthoFrame";
    private const String ATTR_CUTOUT_FRAME_MESH_ID = "cutoutFrameMeshID";
    private const String ATTR_CUTOUT_FRAME = "cutoutFrame";
    private const String ATTR_GRAPHIC = "graphic";
    private const String ATTR_ROTATION_KF_MODE = "rotationKeyframeMode";
    private const String ATTR_TRANSLATION_KF_MODE = "translationKeyframeMode";
    private const String ATTR_DURATION_MODE = "durationMode";
    private const String ATTR_PIXEL_SNAP = "pixelSnapEnabled";
    private const String ATTR_SCALE_TO_OUTPUT = "scaleToOtuput";

    private const String FIELD_CHILD_GRAPHIC = "graphic";
    private const String FIELD_MOTION_KEYFRAMES = "motionKeyframes";

    /// <summary>
    /// Chooses where m_maxKeyframeTime comes from: the longest MotionKeyframes entry, or the child
    /// graphic's own duration.
    /// </summary>
    public enum DurationMode {
        FROM_KEYFRAMES,
        FROM_GRAPHIC,
    }

    /// <summary>
    /// ABSOLUTE uses channel values as they stand. The relative modes subtract the channel's first
    /// or last keyframe value, so a part reads zero at that end of its motion.
    /// </summary>
    public enum KeyframeMode {
        RELATIVE_TO_START,
        RELATIVE_TO_END,
        ABSOLUTE,
    }

    // Fields
    private KeyframeMode m_translationKeyframeMode = KeyframeMode.ABSOLUTE;
    private KeyframeMode m_rotationKeyframeMode = KeyframeMode.ABSOLUTE;
    private List<String> m_importNodeNames;
    /// <summary>
    /// GeometricAxis.NONE means rotation values are mapped using m_normalAxis instead (see
    /// RotationTransform).
    /// </summary>
    private GeometricAxis importRotationAxis = GeometricAxis.NONE;
    /// <summary>
    /// Reference to the child graphic that is drawn for every part. It is resolved on each
    /// getGraphic call, so most methods re-check it for null.
    /// </summary>
    private Reference<LocationLayerGraphic> m_graphic;
    /// <summary>
    /// Both frames start INVALID, and _ImportAttributes overwrites them with the attribute values.
    /// An invalid frame makes the transforms and getParentScale fall back to the viewport, ortho
    /// frame or unit rectangle.
    /// </summary>
    private Rectangle4d m_orthoFrame = Rectangle4d.INVALID;
    private Rectangle4d m_cutoutFrame = Rectangle4d.INVALID;
    private DurationMode m_durationMode;
    private bool m_pixelSnapEnabled;
    private bool m_scaleToOutput;
    /// <summary>
    /// Set only by _Import from the motionKeyframes element. updateTransientState, and
    /// updateMaxKeyframeTime in FROM_KEYFRAMES mode, iterate it without a null check, so it must be
    /// imported before either runs.
    /// </summary>
    private List<MotionKeyframes> m_keyframesList;
    private GeometricAxis m_normalAxis = GeometricAxis.Y;
    private bool negateImportRotation;
    /// <summary>
    /// Per-node sprite cache for cropped part images, filled by GetSprite.
    /// </summary>
    private Dictionary<String, Sprite> m_subSprites = new Dictionary<String, Sprite>();
    /// <summary>
    /// Guards the one-time duration computation in _getDurationInMillis. Once set, nothing clears
    /// it, so later changes to the keyframes or the child graphic do not change the cached
    /// duration.
    /// </summary>
    private bool m_initialized;
    private SceneGraph m_sceneGraph;

    /// <summary>
    /// Only marks the cached lookup tables stale; the next updateTransientState rebuilds them.
    /// </summary>
    private void clearTransientState() {
        m_transientStateNeedsUpdate = true;
    }

    /// <summary>
    /// Transforms are built before the channel map, because the map stores these instances. The
    /// GlobalToCutoutTransform is not created here.
    /// </summary>
    public MotionKeyframesGraphic() {
        m_globalToNormalTransform = new GlobalToNormalTransform(this);
        m_rotationTransform = new RotationTransform(this);
        m_globalToViewportTransform = new GlobalToViewportTransform(this);
        m_keyframesByID = new Dictionary<String, MotionKeyframes>();
        m_partImagesByID = new Dictionary<String, awt_BufferedImage>();
        m_nodeIDsOrderedByDistance = new List<String>();
        m_keyframeChannelTransforms = new Dictionary<int, CoordinateTransform>();
        // Each keyframe channel is bound to the space its values are expressed in: translation in
        // viewport fractions, rotation in rotation space, and shape origin in plain normal-axis
        // coordinates.
        m_keyframeChannelTransforms[(int) MotionKeyframes.ValueType.TRANSLATION] = m_globalToViewportTransform;
        m_keyframeChannelTransforms[(int) MotionKeyframes.ValueType.ROTATION] = m_rotationTransform;
        m_keyframeChannelTransforms[(int) MotionKeyframes.ValueType.SHAPE_ORIGIN] = m_globalToNormalTransform;
        // Starts with the transient state stale, so the first preload or duration query builds the
        // lookup tables.
        clearTransientState();
    }


    /// <summary>
    /// Only the keyframe modes, duration mode, pixel snap and scale-to-output results are ANDed
    /// into success. The frame and graphic reads do not change the return value, and the ignored
    /// attributes are consumed without being stored.
    /// </summary>
    public override bool _ImportAttributes(Dictionary<String, String> attributes) {

        bool success = base._ImportAttributes(attributes);
        _Component.IgnoreAttribute(attributes, ATTR_ANIM_FILENAME);
        _Component.IgnoreAttribute(attributes, ATTR_IMPORT_NODE_NAMES);
        _Component.IgnoreAttribute(attributes, ATTR_ORTHO_FRAME_MESH_ID);

        _Component.GetAttribute(attributes, ATTR_ORTHO_FRAME, out m_orthoFrame);
        _Component.IgnoreAttribute(attributes, ATTR_CUTOUT_FRAME_MESH_ID);
        _Component.GetAttribute(attributes, ATTR_CUTOUT_FRAME, out m_cutoutFrame);
        _Component.GetAttribute(attributes, ATTR_GRAPHIC, this, out m_graphic);
        success &= _Component.GetAttribute(attributes, ATTR_ROTATION_KF_MODE, out m_rotationKeyframeMode);
        success &= _Component.GetAttribute(attributes, ATTR_TRANSLATION_KF_MODE, out m_translationKeyframeMode);
        success &= _Component.GetAttribute(attributes, ATTR_DURATION_MODE, out m_durationMode);
        success &= _Component.GetAttribute(attributes, ATTR_PIXEL_SNAP, out m_pixelSnapEnabled);
        success &= _Component.GetAttribute(attributes, ATTR_SCALE_TO_OUTPUT, out m_scaleToOutput);
        return success;
    }

    /// <summary>
    /// Child elements are tried against the base class first. Only when the base rejects one is it
    /// checked here, and an element with any other name leaves success false.
    /// </summary>
    public override bool _Import(XmlTextReader reader) {

        bool success = base._Import(reader);
        if (!success)
        {
            if (reader.NodeType != XmlNodeType.Element) {
                Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
                success = false;
            }
            else if (reader.Name == FIELD_CHILD_GRAPHIC) {
                // The nested graphic element is skipped rather than parsed, because the child
                // graphic is obtained through the graphic attribute reference.
                reader.Skip();
                success = true;
            }
            else if (reader.Name == FIELD_MOTION_KEYFRAMES) {
                // Replaces any earlier list. The entries are registered as children of this
                // component.
                m_keyframesList = ComponentList<MotionKeyframes>.Import(reader, null);
                RegisterChildren(m_keyframesList);
                success = true;
            }
        }

        return success;
    }


    public override String Type() {
        return ELEMENT_NAME;
    }

    public void setImportRotationAxis(GeometricAxis axis) {
        importRotationAxis = axis;
    }

    public GeometricAxis getImportRotationAxis() {
        return importRotationAxis;
    }

    public void setNegateImportRotation(bool negateImportRotation) {
        this.negateImportRotation = negateImportRotation;
    }

    public bool getNegateImportRotation() {
        return negateImportRotation;
    }

    public LocationLayerGraphic getGraphic() {
        return m_graphic.resolve();
    }

    public DurationMode getDurationMode() {
        return m_durationMode;
    }

    public bool isPixelSnapEnabled() {
        return m_pixelSnapEnabled;
    }

    public List<MotionKeyframes> getKeyframes() {
        return m_keyframesList;
    }

    /// <summary>
    /// Calls the duration query, so it also triggers the one-time duration computation and the
    /// transient-state build.
    /// </summary>
    public override bool isAnimated() {
        return getDurationInMillis() > 0;
    }

    public override awt_AlphaComposite getAlphaComposite() {
        // Blending follows the child graphic when there is one, because the child's pixels are
        // what get drawn.
        if (getGraphic() != null) {
            return getGraphic().getAlphaComposite();
        }
        return base.getAlphaComposite();
    }

    /// <summary>
    /// The first call computes m_maxKeyframeTime and then caches it. Seconds are converted to
    /// milliseconds and truncated: 2.3456 s gives 2345 ms.
    /// </summary>
    public override int _getDurationInMillis() {

        if (!m_initialized) {
            updateMaxKeyframeTime();
            m_initialized = true;
        }

        // Also builds the lookup tables that GetGraphicsImpl relies on, since GetGraphicsImpl
        // never builds them itself.
        updateTransientState();

        return (int) (1000.0 * m_maxKeyframeTime);

    }

    public override bool isEmpty() {
        return getGraphic() == null || getGraphic().isEmpty();
    }

    public override void preload() {

        if (!isPreloadEnabled()) {
            return;
        }

        // Builds the per-part lookup tables ahead of drawing, unless preloading is disabled.
        updateTransientState();
    }


    public override FixedCapacityList<LocationLayerGraphic> getComponentGraphics(FixedCapacityList<LocationLayerGraphic> result) 
    {
        // Adds this graphic first, then recurses into the child, so the result lists graphics in
        // parent-before-child order.
        result.Add(this);

        LocationLayerGraphic child_graphic = getGraphic();
        if (child_graphic != null) {
            child_graphic.getComponentGraphics(result);
        }

        return result;
    }


    // Internal methods

    private awt_BufferedImage paintPartImage(float elapsedFraction, String nodeName) {

        MotionKeyframes motionKeyframes = null;
        if (m_keyframesByID.ContainsKey(nodeName)) {
            motionKeyframes = m_keyframesByID[nodeName];
        }

        if (motionKeyframes == null) {
            return null;
        }

        return new awt_BufferedImage();
    }


    /// <summary>
    /// True when the tables below need rebuilding. Only clearTransientState sets it, and
    /// updateTransientState clears it.
    /// </summary>
    private bool m_transientStateNeedsUpdate;
    /// <summary>
    /// Keyed by the int value of MotionKeyframes.ValueType, filled in the constructor.
    /// </summary>
    private Dictionary<int, CoordinateTransform> m_keyframeChannelTransforms;
    private GlobalToNormalTransform m_globalToNormalTransform;
    private RotationTransform m_rotationTransform;
    private GlobalToViewportTransform m_globalToViewportTransform;

    // Cached list of MotionKeyframe IDs.
    private List<String> m_nodeIDsOrderedByDistance;

    // map of movable parts by ID
    private Dictionary<String, awt_BufferedImage> m_partImagesByID;

    // map of MotionKeyframes by ID
    private Dictionary<String, MotionKeyframes> m_keyframesByID;
    /// <summary>
    /// Overall animation length in seconds, set by updateMaxKeyframeTime. GetGraphicsImpl divides
    /// part lengths by it, so it must be computed first.
    /// </summary>
    private double m_maxKeyframeTime;

    /// <summary>
    /// Rebuilds the ID map, the cropped-part set and the draw order from m_keyframesList, but only
    /// when flagged stale.
    /// </summary>
    private void updateTransientState() {

        if (!m_transientStateNeedsUpdate) {
            return;
        }

        m_keyframesByID.Clear();
        m_nodeIDsOrderedByDistance.Clear();
        m_partImagesByID.Clear();
        LocationLayerGraphic graphic = getGraphic();
        foreach (MotionKeyframes keyframes in m_keyframesList) {
            // If processing an entry throws, the exception is swallowed. The entry may already be
            // in m_keyframesByID but is left out of the draw order, so it is never drawn.
            try {

            String name = keyframes.getID();
            m_keyframesByID[name] = keyframes;

            Rectangle4d cutout_bounds = keyframes.getCutoutBounds();
            // A part is drawn from a cropped sprite only when the child is static and the part's
            // cutout is valid and is not the whole unit rectangle. Otherwise the entire child
            // graphic is drawn transformed.
            if (graphic != null && !graphic.isAnimated() && cutout_bounds.Valid() && !cutout_bounds.Equals(Rectangle4d.UNIT_RECTANGLE)) {
                awt_BufferedImage partImage = paintPartImage(0, name);
                if (partImage != null) {
                    m_partImagesByID[name] = partImage;
                }
            }

            m_nodeIDsOrderedByDistance.Add(name);
            }
            catch {}
        }
        // Stable, so parts at the same depth keep their keyframe-list order.
        m_nodeIDsOrderedByDistance = m_nodeIDsOrderedByDistance.OrderBy(id => id, new _Comparer(this)).ToList();

        m_transientStateNeedsUpdate = false;
    }

    /// <summary>
    /// Recomputes the overall length in seconds. It stays 0 when there is no child in FROM_GRAPHIC
    /// mode or when the list is empty, and a zero duration makes isAnimated false.
    /// </summary>
    private void updateMaxKeyframeTime() {
        m_maxKeyframeTime = 0;
        switch (m_durationMode) {
            case DurationMode.FROM_GRAPHIC: {
                LocationLayerGraphic layered_graphic = getGraphic();
                if (layered_graphic != null) {
                    // The child's duration is in milliseconds, so 1500 becomes 1.5 seconds.
                    m_maxKeyframeTime = layered_graphic.getDurationInMillis() / 1000.0;
                }
                break;
            }
            case DurationMode.FROM_KEYFRAMES: {
                foreach (MotionKeyframes motionKeyframes in m_keyframesList) {
                    double keyframeTime = motionKeyframes.getMaxKeyframeTime();
                    if (keyframeTime > m_maxKeyframeTime) {
                        m_maxKeyframeTime = keyframeTime;
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Builds one part's transform at elapsedFraction. The steps are, in order: translate by the
    /// keyframed position in display units, rotate about z, concatenate the shape-origin offset,
    /// then scale by the part scale.
    /// </summary>
    private ParallaxTransform getCurrentTransform(float elapsedFraction, MotionKeyframes motionKeyframes, bool isSubImage) {

        Vector3 currFrameTranslation = new Vector3();
        motionKeyframes.getValueForFraction(elapsedFraction, (int) MotionKeyframes.ValueType.TRANSLATION, out currFrameTranslation);

        bool relativeToGraphic = motionKeyframes.getTranslationValueMode() == PositionValueMode.RELATIVE_TO_GRAPHIC;
        // Translation keyframes are proportional, so they are converted to display units against
        // either the child graphic's size or the card size, depending on the part's value mode.
        currFrameTranslation = proportionalToDisplayCoords(currFrameTranslation, this, relativeToGraphic);

        Vector3 startFrameTranslation = proportionalToDisplayCoords(motionKeyframes.getStartingValue((int) MotionKeyframes.ValueType.TRANSLATION), this, relativeToGraphic);
        Vector3 endFrameTranslation = proportionalToDisplayCoords(motionKeyframes.getEndingValue((int) MotionKeyframes.ValueType.TRANSLATION), this, relativeToGraphic);
        // Pixel snapping applies only when the current position is within 0.001 of the start or
        // end keyframe, so a part rests on whole pixels at its endpoints while moving smoothly
        // between them. It runs before the relative-mode subtraction.
        if (isPixelSnapEnabled()) {
            if ((currFrameTranslation - startFrameTranslation).magnitude < 0.001 || (currFrameTranslation - endFrameTranslation).magnitude < 0.001) {
                currFrameTranslation.x = Mathf.Round(currFrameTranslation.x);
                currFrameTranslation.y = Mathf.Round(currFrameTranslation.y);
            }
        }

        Vector3 rotation = new Vector3();
        motionKeyframes.getValueForFraction(elapsedFraction, (int) MotionKeyframes.ValueType.ROTATION, out rotation);

        // Only the z component of the rotation channel is used, so the rotation is a planar turn.
        double zRotation = rotation.z;
        switch (m_translationKeyframeMode) {
            case KeyframeMode.RELATIVE_TO_START: {
                currFrameTranslation -= startFrameTranslation;
                break;
            }
            case KeyframeMode.RELATIVE_TO_END: {
                currFrameTranslation -= endFrameTranslation;
                break;
            }
            case KeyframeMode.ABSOLUTE: {
                break;
            }
        }
        switch (m_rotationKeyframeMode) {
            case KeyframeMode.RELATIVE_TO_START: {
                zRotation -= motionKeyframes.getStartingValue((int) MotionKeyframes.ValueType.ROTATION, GeometricAxis.Z);
                break;
            }
            case KeyframeMode.RELATIVE_TO_END: {
                zRotation -= motionKeyframes.getEndingValue((int) MotionKeyframes.ValueType.ROTATION, GeometricAxis.Z);
                break;
            }
            case KeyframeMode.ABSOLUTE: {
                break;
            }
        }

        ParallaxTransform currentTransform = new ParallaxTransform(true);
        currentTransform.translate(currFrameTranslation.x, currFrameTranslation.y);
        currentTransform.rotate(zRotation);

        // Static sub-images use the cutout-relative offset, and whole-graphic parts use the offset
        // against output bounds or the card rect.
        Vector2 o = isSubImage ? getSubImageOffset(elapsedFraction, motionKeyframes) : getGraphicOffset(elapsedFraction, motionKeyframes);
        ParallaxTransform offsetTransform = new ParallaxTransform(true);
        offsetTransform.setToTranslation(o.x, o.y);
        currentTransform.concatenate(offsetTransform);

        Vector2 scale = getPartScale(elapsedFraction, motionKeyframes);
        currentTransform.scale(scale.x, scale.y);

        return currentTransform;
    }

    // Get the offset for drawing the image.  Note that unlike other offset vectors,
    // this returns a vector that points OPPOSITE the shape origin, because it will
    // be used to give presentation to a target rectangle.
    private Vector2 getGraphicOffset(float elapsedFraction, MotionKeyframes motionKeyframes) {

        // The result is the target rectangle's origin minus the pixel shape origin, times the part
        // scale, truncated to whole pixels at each step. Example: origin x 100, shape origin x
        // 30.7 (truncated to 30) and scale 1.5 give 100 - 30 = 70, then 105.
        Vector2 offset = Vector2.zero;

        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null) {
            return offset;
        }

        if (motionKeyframes != null) {
            Vector3 _shapeOrigin = motionKeyframes.getShapeOrigin();
            Rectangle4d cutout_bounds = motionKeyframes.getCutoutBounds();
            // A NaN x shape origin marks a part with no shape origin, and the offset stays zero.
            if (!float.IsNaN(_shapeOrigin.x)) {
                bool relativeToGraphic = motionKeyframes.getShapeOriginValueMode() == PositionValueMode.RELATIVE_TO_GRAPHIC;

                Vector3 graphic_shape_origin = proportionalToGraphicCoords(_shapeOrigin, getGraphic(), relativeToGraphic);
                Vector2 absShapeOrigin = new Vector2((int) graphic_shape_origin.x, (int) graphic_shape_origin.y);

                // The target rectangle is the child's output bounds or the card rect, depending on
                // the shape origin's value mode, and is narrowed to the cutout when the cutout is
                // valid.
                Rectangle4d v = (relativeToGraphic) ? graphic.getOutputBounds() : PatchworkProject.CARD_RECT;
                if (cutout_bounds.Valid()) {
                    v = v.fromProportional(cutout_bounds);
                }

                Rect vrect = v.asRect();
                int ix = (int) (vrect.x - absShapeOrigin.x);
                int iy = (int) (vrect.y - absShapeOrigin.y);
                Vector2 scale = getPartScale(elapsedFraction, motionKeyframes);
                int x = (int) (scale.x * ix);
                int y = (int) (scale.y * iy);
                offset.x += x;
                offset.y += y;
            }
        }
        return offset;
    }


    /// <summary>
    /// Same arithmetic as getGraphicOffset, but the target origin is the cutout's corner within a
    /// rectangle built from the child's output size. With no valid cutout the target origin is (0,
    /// 0).
    /// </summary>
    private Vector2 getSubImageOffset(float elapsedFraction, MotionKeyframes motionKeyframes) {

        Vector2 offset = Vector2.zero;

        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null) {
            return offset;
        }

        if (motionKeyframes != null) {
            Vector3 _shapeOrigin = motionKeyframes.getShapeOrigin();
            Rectangle4d cutout_bounds = motionKeyframes.getCutoutBounds();
            if (!float.IsNaN(_shapeOrigin.x)) {
                bool relativeToGraphic = motionKeyframes.getShapeOriginValueMode() == PositionValueMode.RELATIVE_TO_GRAPHIC;

                Vector3 graphic_shape_origin = proportionalToGraphicCoords(_shapeOrigin, getGraphic(), relativeToGraphic);
                Vector2 absShapeOrigin = new Vector2((int) graphic_shape_origin.x, (int) graphic_shape_origin.y);

                Vector2 container_origin = new Vector2();
                if (cutout_bounds.Valid()) {
                    Rectangle4d v = new Rectangle4d(graphic.getOutputSize()).fromProportional(cutout_bounds);
                    container_origin.x = (float) v.getX();
                    container_origin.y = (float) v.getY();
                }

                int ix = (int) (container_origin.x - absShapeOrigin.x);
                int iy = (int) (container_origin.y - absShapeOrigin.y);
                Vector2 scale = getPartScale(elapsedFraction, motionKeyframes);
                int x = (int) (scale.x * ix);
                int y = (int) (scale.y * iy);
                offset.x += x;
                offset.y += y;
            }
        }
        return offset;
    }

    // Get the scale of a MotionKeyframeGraphic part image.
    // Includes the scale effect of this graphic's parent and the value of this
    // MotionKeyframe's SCALE channel at the given point in time.
    private Vector2 getPartScale(float elapsedFraction, MotionKeyframes motionKeyframes) {
        // Componentwise product of the part's own SCALE channel and the scale-to-output factor.
        // For example, (2, 1) times (0.5, 0.5) gives (1, 0.5).
        Vector2 childScale = getChildScale(elapsedFraction, motionKeyframes);
        Vector2 parentScale = getParentScale();
        return new Vector2(childScale.x * parentScale.x, childScale.y * parentScale.y);
    }

    /// <summary>
    /// Ratio between this graphic's pixels per ortho-frame unit and the child's pixels per
    /// cutout-frame unit. Needs a child graphic, because it calls getGraphic without a null check.
    /// </summary>
    private Vector2 getParentScale() {
        // If the scale-to-output option is not set, just return 1.
        if (!m_scaleToOutput) {
            return new Vector2(1.0f, 1.0f);
        }

        Rectangle4d symbol_output_bounds = getGraphic().getOutputBounds();
        Rectangle4d these_bounds = getOutputBounds();

        // The missing frames fall back in a chain: the cutout falls back to the ortho frame, and
        // the ortho frame falls back to the unit rectangle.
        Rectangle4d ortho_frame = (m_orthoFrame.Invalid()) ? Rectangle4d.UNIT_RECTANGLE : m_orthoFrame;
        Rectangle4d cutout_frame = (m_cutoutFrame.Invalid()) ? ortho_frame : m_cutoutFrame;

        double symbol_scale_x = symbol_output_bounds.getWidth() / cutout_frame.getWidth();
        double symbol_scale_y = symbol_output_bounds.getHeight() / cutout_frame.getHeight();

        double this_scale_x = these_bounds.getWidth() / ortho_frame.getWidth();
        double this_scale_y = these_bounds.getHeight() / ortho_frame.getHeight();

        // Example with no frames: this output is 200x100 and the child output is 100x100, so this
        // scale is (200, 100) and the child scale is (100, 100), giving (2, 1) before snapping.
        double x = this_scale_x / symbol_scale_x;
        double y = this_scale_y / symbol_scale_y;

        x = MathUtils.snap(x, 1.0, .01);
        y = MathUtils.snap(y, 1.0, .01);

        return new Vector2((float) x, (float) y);
    }

    // Get the value of the given MotionKeyframe's SCALE channel at the given point in time.
    private Vector2 getChildScale(float elapsedFraction, MotionKeyframes motionKeyframes) {
        Vector3 rval = Vector3.zero;
        motionKeyframes.getValueForFraction(elapsedFraction, (int) MotionKeyframes.ValueType.SCALE, out rval);
        return new Vector2(rval.x, rval.y);
    }

    // Return true if this key frame should be displayed at the given point time, false otherwise.
    private bool isVisible(float elapsedFraction, MotionKeyframes motionKeyframes) {
        Vector3 scale = new Vector3();
        motionKeyframes.getValueForFraction(elapsedFraction, (int) MotionKeyframes.ValueType.SCALE, out scale);
        // Parts whose smaller scale axis is 0.2 or less are skipped. For example, a scale of (1,
        // 0.1) is hidden and (0.3, 0.5) is shown.
        return Mathf.Min(scale.x, scale.y) > .2;
    }

    /// <summary>
    /// Depth used for draw order is the shape origin's z. A name that is unknown or maps to null
    /// sorts as depth 0.
    /// </summary>
    private double getZDistance(String nodeName) {
        MotionKeyframes keyframes;
        if (m_keyframesByID.TryGetValue(nodeName, out keyframes) && keyframes != null) {
            return keyframes.getShapeOrigin().z;
        }
        return 0;
    }

    /// <summary>
    /// Converts a proportional point to display units across the child's output size or the card
    /// size. In child-relative mode it also subtracts the child's output origin. z passes through
    /// unchanged.
    /// </summary>
    private Vector3 proportionalToDisplayCoords(Vector3 proportionalPoint, LocationLayerGraphic graphic, bool relativeToGraphic) {
        Vector2 graph_size = (relativeToGraphic) ? graphic.getOutputSize() : PatchworkProject.CARD_DIMENSION;
        double x = MathUtils.interpolate(proportionalPoint.x, 0, graph_size.x);
        double y = MathUtils.interpolate(proportionalPoint.y, 0, graph_size.y);

        if (relativeToGraphic) {
            Rectangle4d gfxBounds = graphic.getOutputBounds();
            x -= gfxBounds.getX();
            y -= gfxBounds.getY();
        }

        return new Vector3((float) x, (float) y, proportionalPoint.z);
    }

    /// <summary>
    /// Same conversion as proportionalToDisplayCoords, without the origin subtraction, so the
    /// result is in the child graphic's own pixel space.
    /// </summary>
    private Vector3 proportionalToGraphicCoords(Vector3 proportionalPoint, LocationLayerGraphic graphic, bool relativeToGraphic) {

        // if this vector is relative to the child graphic, convert coords using the size of the
        // graphic, otherwise use the card dimension
        Vector2 graph_size = (relativeToGraphic) ? graphic.getOutputSize() : PatchworkProject.CARD_DIMENSION;

        double x = MathUtils.interpolate(proportionalPoint.x, 0, graph_size.x);
        double y = MathUtils.interpolate(proportionalPoint.y, 0, graph_size.y);

        return new Vector3((float) x, (float) y, proportionalPoint.z);
    }

    private Vector3 globalToNormal(Vector3 globalPoint, ref Vector3 result) {
        return globalToNormal(globalPoint, ref result, m_normalAxis);
    }

    /// <summary>
    /// Re-expresses a point so that z lies along the normal axis and x, y along the two axes of
    /// the plane it faces.
    /// </summary>
    private Vector3 globalToNormal(Vector3 globalPoint, ref Vector3 result, GeometricAxis normalAxis) {
        // Writes to result and also returns it. Example with normal axis Y: global (1, 2, 3)
        // becomes (1, 3, 2). With normal axis X it becomes (2, 3, 1).
        result = new Vector3((float) globalPoint.getComponent(getVirtualXAxis(normalAxis)),
            (float) globalPoint.getComponent(getVirtualYAxis(normalAxis)), (float) globalPoint.getComponent(normalAxis));
        return result;
    }

    /// <summary>
    /// The in-plane y axis for each normal. Any axis other than X, Y or Z, such as NONE, falls back
    /// to Y.
    /// </summary>
    private GeometricAxis getVirtualYAxis(GeometricAxis normalAxis) {
        switch (normalAxis) {
            case GeometricAxis.X: return GeometricAxis.Z;
            case GeometricAxis.Y: return GeometricAxis.Z;
            case GeometricAxis.Z: return GeometricAxis.Y;
        }
        return GeometricAxis.Y;
    }
    /// <summary>
    /// The in-plane x axis for each normal. Any axis other than X, Y or Z falls back to X.
    /// </summary>
    private static GeometricAxis getVirtualXAxis(GeometricAxis normalAxis) {
        switch (normalAxis) {
            case GeometricAxis.X: return GeometricAxis.Y;
            case GeometricAxis.Y: return GeometricAxis.X;
            case GeometricAxis.Z: return GeometricAxis.X;
        }
        return GeometricAxis.X;
    }

    private String getPublishedFilename() {
        return getGUID() + ".dae";
    }

    /// <summary>
    /// Orders part IDs by descending shape-origin z. For example, IDs at z 3 and z 1 come out as z
    /// 3 first.
    /// </summary>
    private class _Comparer : IComparer<String> {
        MotionKeyframesGraphic m_owner;
        public _Comparer(MotionKeyframesGraphic owner) {
            m_owner = owner;
        }

        public int Compare(String o1, String o2) {
            // The arguments are swapped to reverse the order. Both lookups go through the owner's
            // m_keyframesByID, so that map must be filled before sorting.
            return m_owner.getZDistance(o2).CompareTo(m_owner.getZDistance(o1));
        }
    }

    /// <summary>
    /// Emits one image list for the whole graphic. A missing child gives an empty list, and
    /// otherwise ActiveGraphicImage.s_dummy stands in when every part is hidden or skipped.
    /// </summary>
    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat) {

        List<ActiveGraphicImage> images = ActiveGraphicImage.GetList();

        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null) {
            return images;
        }

        // Iterates in the cached order that updateTransientState filled, by descending
        // shape-origin z (_Comparer).
        foreach (String name in m_nodeIDsOrderedByDistance) {

            MotionKeyframes keyframes;
            m_keyframesByID.TryGetValue(name, out keyframes);
            if (keyframes == null) {
                continue;
            }

            // In FROM_KEYFRAMES mode each part runs on its own clock. Its length is placed within
            // the overall duration and the global fraction is re-measured against it, then clamped
            // to 0..1, so a part that ends early holds its last keyframe.
            float thisElapsedFraction = elapsedFraction;
            switch (getDurationMode()) {
                case DurationMode.FROM_KEYFRAMES: {
                    float keyframeTimeFraction = (float) MathUtils.rangeFraction(keyframes.getMaxKeyframeTime(), 0, m_maxKeyframeTime);
                    thisElapsedFraction = MathUtils.clamp(MathUtils.rangeFraction(elapsedFraction, 0, keyframeTimeFraction), 0, 1);
                    break;
                }
            }

            // Defaults to the global fraction rather than the part-local one. When the part has
            // ANIM_TIME keyframes, the x component of that channel at the local fraction chooses
            // the child's frame instead.
            float imageTime = elapsedFraction;
            if (keyframes.getKeyframeCount((int) MotionKeyframes.ValueType.ANIM_TIME) > 0) {
                Vector3 animTime = Vector3.zero;
                keyframes.getValueForFraction(thisElapsedFraction, (int) MotionKeyframes.ValueType.ANIM_TIME, out animTime);
                imageTime = animTime.x;
            }

            if (!isVisible(thisElapsedFraction, keyframes)) {
                continue;
            }

            // Parts without a cropped image draw the entire child graphic under the part matrix,
            // which is post-multiplied onto the incoming matrix.
            if (!m_partImagesByID.ContainsKey(name)) {

                ParallaxTransform currentTransform = getCurrentTransform(thisElapsedFraction, keyframes, false);
                Matrix4x4 transform = mat * currentTransform.mat();

                images.AddRange(graphic.GetGraphics(imageTime, gridCoords, transform, false));

            }
            else {

                ParallaxTransform currentTransform = getCurrentTransform(thisElapsedFraction, keyframes, true);
                Matrix4x4 transform = mat * currentTransform.mat();

                // A null result means there are no textures or no keyframes for this name, and the
                // part is skipped.
                ActiveGraphicImage im = getPartImage(name, imageTime, gridCoords, transform);
                if (im == null) {
                    continue;
                }

                // Each MotionKeyframesGraphic only contains one image layer, so we ignore
                // anything below the top image.
                images.Add(im);
            }
        }

        if (images.Count == 0) {
            images.Add(ActiveGraphicImage.s_dummy);
        }

        return images;
    }

    /// <summary>
    /// Reuses the cached sprite for the node unless there is none or its texture changed. A changed
    /// rect with the same texture keeps the old sprite and only logs.
    /// </summary>
    private Sprite GetSprite(String nodeName, Texture2D imageResource, Rect spriteRect, Vector2 pivot) {

        Sprite sprite = null;
        m_subSprites.TryGetValue(nodeName, out sprite);
        if (sprite == null || sprite.texture != imageResource) {
            sprite = Sprite.Create(imageResource, spriteRect, pivot);
            m_subSprites[nodeName] = sprite;
        }
        else if (sprite.rect != spriteRect) {
            Debug.Log("Mismatched rect on " + getIDPath(10));
        }
        return sprite;
    }

    /// <summary>
    /// Builds a sprite image cropped to the part's cutout from the child's first texture. An
    /// invalid cutout means the whole texture.
    /// </summary>
    private ActiveGraphicImage getPartImage(String nodeName, float elapsedFraction, GridCoords gridCoords, Matrix4x4 mat) {

        MotionKeyframes motionKeyframes = null;

        if (!m_keyframesByID.TryGetValue(nodeName, out motionKeyframes)) {
            return null;
        }

        if (motionKeyframes == null) {
            return null;
        }

        Rectangle4d cutoutBounds = motionKeyframes.getCutoutBounds();
        if (cutoutBounds.Invalid()) {
            cutoutBounds = Rectangle4d.UNIT_RECTANGLE;
        }

        LocationLayerGraphic layeredGraphic = getGraphic();
        Rectangle4d cutoutRect = layeredGraphic.getOutputBounds().fromProportional(cutoutBounds);

        // Scales the incoming matrix by the cutout's size relative to the card, so a cutout half
        // the card's width draws at half width.
        Vector3 scale = new Vector3((float) (cutoutRect.getWidth() / PatchworkProject.CARD_DIMENSION.x), (float) (cutoutRect.getHeight() / PatchworkProject.CARD_DIMENSION.y), 1);
        Vector3 trans = Vector3.zero;
        Matrix4x4 m = Matrix4x4.identity;
        m.SetTRS(trans, Quaternion.identity, scale);
        mat *= m;

        List<VirtualTexture> textures = layeredGraphic.GetTextures();
        if (textures.Count <= 0) {
            return null;
        }
        Texture2D imageResource = textures[0].texture;
        Rectangle4d r = new Rectangle4d(0, 0, textures[0].originalW, textures[0].originalH).fromProportional(cutoutBounds);
        Rect rect = r.asRect();

        // Flips the cutout to a bottom-left origin, as Unity texture rects use. Example: originalH
        // 100 with rect y 10 and height 20 gives y 70.
        rect.y = textures[0].originalH - (rect.y + rect.height);

        // The part of the texture that holds pixels, in original-image coordinates. The crop rect
        // is clipped to it on each axis, and a negative size is forced to 1.
        Rect tbounds = new Rect(textures[0].offsetX, textures[0].offsetY, textures[0].width, textures[0].height);
        Rect crect = rect;

        // Example: tbounds x 5, width 50 and crect x 0, width 40 clip to x 5, width 35. The right
        // edge, 40, is inside 55, so the width is kept.
        if (crect.x < tbounds.x) {
            crect.width -= tbounds.x - crect.x;
            crect.x = tbounds.x;
        }
        else if (crect.x > tbounds.x + tbounds.width) {
            crect.width -= crect.x - (tbounds.x + tbounds.width);
            crect.x = tbounds.x + tbounds.width;
        }

        if (crect.width + crect.x > tbounds.width + tbounds.x) {
            crect.width = tbounds.width + tbounds.x - crect.x;
        }
        if (crect.width < 0) {
            crect.width = 1;
        }

        if (crect.y < tbounds.y) {
            crect.height -= tbounds.y - crect.y;
            crect.y = tbounds.y;
        }
        else if (crect.y > tbounds.y + tbounds.height) {
            crect.height -= crect.y - (tbounds.y + tbounds.height);
            crect.y = tbounds.y + tbounds.height;
        }
        if (crect.height + crect.y > tbounds.height + tbounds.y) {
            crect.height = tbounds.height + tbounds.y - crect.y;
        }
        if (crect.height < 0) {
            crect.height = 1;
        }

        Matrix4x4 spriteTransform = Matrix4x4.identity;
        // When clipping moved or shrank the rect, the sprite matrix scales it down and shifts it
        // in card units, so the visible pixels stay where the full cutout would have put them.
        if (crect != rect) {
            Vector3 scl = new Vector3(crect.width / rect.width, crect.height / rect.height, 1);
            Vector3 off = new Vector3((crect.x - rect.x) / rect.width * PatchworkProject.CARD_DIMENSION.x, -((crect.y + crect.height - (rect.y + rect.height)) / rect.height) * PatchworkProject.CARD_DIMENSION.y, 0);
            spriteTransform.SetTRS(off, Quaternion.identity, scl);
        }

        // The pivot is the full cutout's center in the clipped rect's normalized coordinates. With
        // the example above and rect width 40: (0 + 20 - 5) / 35 is about 0.43.
        Vector2 pivot = new Vector2((rect.x + rect.width / 2f - crect.x) / crect.width, (rect.y + rect.height / 2f - crect.y) / crect.height);
        Rect spriteRect = crect;

        // compensate for stomping on the original sprite sheet rect
        spriteRect.x += textures[0].u - textures[0].offsetX;
        spriteRect.y += textures[0].v - textures[0].offsetY;
        ActiveGraphicImage im = ActiveGraphicImage.Get();
        Sprite sprite = GetSprite(nodeName, imageResource, spriteRect, pivot);
        if (sprite == null) {
            Debug.Log("subSprite failed!!!!");
        }
        else {
            im.m_sprite = sprite;
            // The aspect is height over width of the rect the sprite actually uses.
            im.m_aspect = sprite.rect.height / sprite.rect.width;
        }
        im.m_matrix = mat;
        im.m_spriteMatrix = spriteTransform;
        im.m_alpha = 1f;
        im.m_name = getID();
        return im;
    }
}
