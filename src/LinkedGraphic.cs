/*
 * Stands in for another project component named by the graphic attribute, which may be a scene
 * location or another location layer graphic. For a scene location target, textures and images
 * come from a SceneLocationRenderer, which must be supplied through setSceneLocationRenderer
 * before rendering. For a graphic target, emptiness, animation, duration and textures are
 * forwarded to the target. With useRemoteCamera set, a parallax transform re-projects the target
 * from its own viewpoint into this graphic's viewpoint. A reference to itself counts as having no
 * target graphic.
 */
using UnityEngine;
using System.Xml;
using System;
using System.Collections.Generic;

public class LinkedGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "LinkedGraphic";

    public static Icon ICON = null;

    private const string ATTR_GRAPHIC = "graphic";

    /// <summary>
    /// Every getter resolves this reference afresh and casts the result. A target of the wrong type
    /// therefore gives null from that getter.
    /// </summary>
    private Reference<ProjectComponent> m_graphic;

    private const string ATTR_USE_REMOTE_CAMERA = "useRemoteCamera";

    private const string ATTR_PRESCALE_GRAPHIC = "prescaleGraphic";

    private bool m_useRemoteCamera = false;

    private bool m_prescaleGraphic = false;

    /// <summary>
    /// Stays null until setSceneLocationRenderer is called. Until then, a location target renders
    /// nothing.
    /// </summary>
    private SceneLocationRenderer m_sceneLocationRenderer;

    /// <summary>
    /// Draws a whole scene location for the linked graphic, supplying both the textures to load and
    /// the positioned images.
    /// </summary>
    public interface SceneLocationRenderer
    {
        List<VirtualTexture> GetTextures(SceneLocation location);

        List<ActiveGraphicImage> GetGraphics(SceneLocation location, Matrix4x4 mat);
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        var status = base._ImportAttributes(attributes);
        status &= _Component.GetAttribute<ProjectComponent>(attributes, ATTR_GRAPHIC, this, out m_graphic);
        status &= _Component.GetAttribute(attributes, ATTR_USE_REMOTE_CAMERA, out m_useRemoteCamera);
        status &= _Component.GetAttribute(attributes, ATTR_PRESCALE_GRAPHIC, out m_prescaleGraphic);
        return status;
    }

    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    public ProjectComponent getTarget()
    {
        return m_graphic.resolve();
    }

    public LocationLayerGraphic getTargetGraphic()
    {
        var target = m_graphic.resolve();
        // A link to itself would make isEmpty, isAnimated and the duration query call themselves
        // without end, so it is treated as having no target.
        if (Equals(target))
        {
            return null;
        }
        return target as LocationLayerGraphic;
    }

    public SceneLocation getTargetLocation()
    {
        return m_graphic.resolve() as SceneLocation;
    }

    public bool getUseRemoteCamera()
    {
        return m_useRemoteCamera;
    }

    public bool isPrescaleGraphic()
    {
        return m_prescaleGraphic;
    }

    public void setSceneLocationRenderer(SceneLocationRenderer sceneLocationRenderer)
    {
        m_sceneLocationRenderer = sceneLocationRenderer;
    }

    public override CachePolicy getCachePolicy()
    {
        var layeredImageGraphic = getTargetGraphic() as LayeredImageGraphic;
        // With effects applied to a linked layered image, caching switches to uncropped instead of
        // the base policy.
        if (layeredImageGraphic != null && hasEffects())
        {
            // safety first...
            return CachePolicy.CACHE_UNCROPPED;
        }
        return base.getCachePolicy();
    }

    public override bool isAnimated()
    {
        // A location target always reports not animated, and not empty, before any graphic lookup
        // takes place.
        if (getTargetLocation() != null)
        {
            return false;
        }
        var targetGraphic = getTargetGraphic();
        if (targetGraphic == null)
        {
            // A missing or non-graphic target is still, and isEmpty treats it as empty.
            return false;
        }
        return targetGraphic.isAnimated();
    }

    public override bool isEmpty()
    {
        if (getTargetLocation() != null)
        {
            return false;
        }
        var targetGraphic = getTargetGraphic();
        if (targetGraphic == null)
        {
            return true;
        }
        return targetGraphic.isEmpty();
    }

    public override int _getDurationInMillis()
    {
        var targetGraphic = getTargetGraphic();
        if (targetGraphic == null)
        {
            return 0;
        }
        return targetGraphic.getDurationInMillis();
    }

    public override bool canSetMarginsRegion()
    {
        // A location target's margins are fixed to the unit rectangle, so they cannot be edited.
        if (getTargetLocation() != null)
        {
            return false;
        }
        return true;
    }

    public override Rectangle4d getMarginsRegion()
    {
        var location = getTargetLocation();
        if (location != null)
        {
            return Rectangle4d.UNIT_RECTANGLE;
        }
        var locationLayerGraphic = getTargetGraphic();
        if (locationLayerGraphic != null)
        {
            var sceneLocationLayer = locationLayerGraphic.getAncestorByType<SceneLocationLayer>();
            // Only a target on a background layer lends its margins. Any other target falls back
            // to this graphic's own margins.
            if (sceneLocationLayer != null && sceneLocationLayer.isBackground())
            {
                return locationLayerGraphic.getMarginsRegion();
            }
        }
        return base.getMarginsRegion();
    }

    private bool canPublish()
    {
        // True only for a graphic target viewed through the remote camera that is neither
        // prescaled nor animated.
        return getTargetGraphic() != null && m_useRemoteCamera && !m_prescaleGraphic && !isAnimated();
    }

    public override List<VirtualTexture> GetTextures()
    {
        var location = getTargetLocation();
        // A location with no renderer set falls through to the base textures, not to an empty
        // list.
        if (location != null)
        {
            if (m_sceneLocationRenderer != null)
            {
                return m_sceneLocationRenderer.GetTextures(location);
            }
        }
        else
        {
            var targetGraphic = getTargetGraphic();
            if (targetGraphic != null)
            {
                return targetGraphic.GetTextures();
            }
        }
        return base.GetTextures();
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, UnityEngine.Matrix4x4 mat)
    {
        var location = getTargetLocation();
        if (location != null)
        {
            // Without a renderer, a location target yields an empty image list.
            if (m_sceneLocationRenderer != null)
            {
                return m_sceneLocationRenderer.GetGraphics(location, mat);
            }
        }
        else
        {
            var targetGraphic = getTargetGraphic();
            if (targetGraphic != null)
            {
                var targetLocationLayer = targetGraphic.getAncestorByType<SceneLocationLayer>();
                // Parallax is applied only when it is requested and the target neither tracks the
                // camera nor sits on a background layer. The target must lie under a
                // SceneLocationLayer, because isBackground is called on that layer without a null
                // check.
                if (m_useRemoteCamera && !targetGraphic.tracksCamera() && !targetLocationLayer.isBackground())
                {
                    var viewpoint1 = targetGraphic.getViewpoint();
                    var viewpoint2 = getViewpoint();
                    var camera1 = viewpoint1.getCamera();
                    var viewport1 = viewpoint1.getViewport();
                    var camera2 = viewpoint2.getCamera();
                    var viewport2 = viewpoint2.getViewport();
                    var parallaxPoint = targetLocationLayer.getRefPoint();
                    // Maps the target's camera and viewport onto this graphic's camera and
                    // viewport around the layer's reference point, in card coordinates.
                    var parallaxTransform = new ParallaxTransform(camera1, viewport1, camera2, viewport2, PatchworkProject.CARD_DIMENSION, parallaxPoint);
                    mat *= parallaxTransform.mat();
                }
                // The target is rendered with a final argument of true, whatever doScale this call
                // received.
                return targetGraphic.GetGraphics(elapsedFraction, gridCoords, mat, true);
            }
        }
        return ActiveGraphicImage.GetList();
    }
}
