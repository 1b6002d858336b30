/*
 * Presents one layered image as a location layer graphic. Attribute import reads whether the
 * source is pre-cropped. Element import keeps the first LayeredImage found under the layeredImage
 * element, and PostLoadImpl finishes loading that image after the base class. To render, the code
 * fits the image into the graphic's output bounds and passes the combined matrix to the image. The
 * graphic reports itself as not animated, with zero duration, and asks to be cached cropped.
 */
using UnityEngine;
using System.Xml;
using System;
using System.Collections.Generic;

public class LayeredImageGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "LayeredImageGraphic" ;
    public static Icon ICON = null;

    public static Icon EMPTY_ICON = null;

    public static string PIVOT_NODE_PREFIX = "PIVOT";

    private const string ATTR_IS_SOURCE_PRECROPPED = "isSourcePreCropped";

    private const string FIELD_IMAGE                = "layeredImage";

    private LayeredImage m_layeredImage;

    private bool m_isSourcePreCropped = true;

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        var status = base._ImportAttributes(attributes);
        // The &= means one failed attribute read makes the whole import fail, even when the base
        // import succeeded.
        status &= _Component.GetAttribute(attributes, ATTR_IS_SOURCE_PRECROPPED, out m_isSourcePreCropped);
        return status;
    }

    public override bool _Import(XmlTextReader reader)
    {
        var status = base._Import(reader);
        // Only a node that the base class did not consume is handled here.
        if (!status)
        {
            var nodeType = reader.NodeType;
            switch(nodeType)
            {
            case XmlNodeType.Element:
                switch(reader.Name)
                {
                case FIELD_IMAGE:
                    // Only the first image is kept if several are listed. An empty list leaves
                    // m_layeredImage unchanged, but the element still counts as consumed.
                    var layeredImages = ComponentList<LayeredImage>.Import(reader, null);
                    if (layeredImages.Count > 0)
                    {
                        m_layeredImage = layeredImages[0];
                    }
                    status = true;
                    break;
                }
                break;
            // Non-element nodes are logged and reported as unhandled. An element with an
            // unrecognised name leaves status false without logging.
            default:
                Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
                status = false;
                break;
            }
        }
        return status;
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    public LayeredImage getLayeredImage()
    {
        return m_layeredImage;
    }

    public bool isSourcePreCropped()
    {
        return m_isSourcePreCropped;
    }

    public override bool isEmpty()
    {
        // Any haze makes the graphic non-empty, even when it has no image.
        if (getHazeAmount() > 0f)
        { 
            return false;
        }
        // With no layeredImage element imported the graphic is empty, as GetTextures treats it.
        return m_layeredImage == null || m_layeredImage.IsReallyEmpty();
    }

    public override bool isAnimated()
    {
        return false;
    }

    public override int _getDurationInMillis()
    {
        return 0;
    }

    public override CachePolicy getCachePolicy()
    {
        return CachePolicy.CACHE_CROPPED;
    }

    public override List<VirtualTexture> GetTextures()
    {
        if (m_layeredImage == null)
        {
            return new List<VirtualTexture>();
        }
        return m_layeredImage.GetTextures();
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        if (m_layeredImage == null)
        {
            return ActiveGraphicImage.GetList();
        }
        var viewport = getOutputBounds();
        Vector2 precropOffset = Vector2.zero;
        // The scale maps card coordinates onto the viewport. For example, a 512-wide viewport on a
        // card 1024 wide gives an x scale of 0.5.
        var scale = new Vector3((float)(viewport.getWidth()) / PatchworkProject.CARD_DIMENSION.x,
                                (float)(viewport.getHeight()) / PatchworkProject.CARD_DIMENSION.y,
                                1f);

        var position = new Vector3((float)viewport.getX() + precropOffset.x,
                                   (float)viewport.getY() + precropOffset.y);
        var trs = Matrix4x4.identity;
        trs.SetTRS(position, Quaternion.identity, scale);
        // The translate-and-scale is multiplied on the right, so it acts on the image's points
        // before the incoming matrix does.
        mat *= trs;

        return m_layeredImage.GetGraphics(mat);
    }

    public override bool PostLoadImpl()
    {
        bool status = base.PostLoadImpl();
        if (m_layeredImage != null)
        {
            // The image's own result is combined with the base result, so a failure in either one
            // is reported.
            status &= m_layeredImage.PostLoadImpl();
        }
        return status;
    }
}
