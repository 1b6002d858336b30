/*
 * Holds a display predicate and up to four margin image filenames (left, right, top, bottom) for a
 * project, and turns each filename into a sprite-backed image when asked. Import runs in two
 * parts: _ImportAttributes reads the filenames from XML attributes, and _Import handles a nested
 * predicate element once the base class has declined the node. All four image getters go through
 * getMarginImage, which reduces a stored filename to a resource name under the packed margins
 * folder. They return null when the filename is blank or no texture loads.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using System.IO;
using UnityEngine;

public class MarginGraphics : ProjectComponent
{
    private const string ELEMENT_NAME = "MarginGraphics";

    private const string FIELD_PREDICATE = "predicate";

    private const string ATTR_LEFT_IMAGE_FILENAME = "leftImageFilename";
    private const string ATTR_RIGHT_IMAGE_FILENAME = "rightImageFilename";
    private const string ATTR_TOP_IMAGE_FILENAME = "topImageFilename";
    private const string ATTR_BOTTOM_IMAGE_FILENAME = "bottomImageFilename";

    public const string LEFT_MARGIN_SUFFIX = "_left";
    public const string RIGHT_MARGIN_SUFFIX = "_right";
    public const string TOP_MARGIN_SUFFIX = "_top";
    public const string BOTTOM_MARGIN_SUFFIX = "_bottom";

    private CompoundPredicate m_predicate;
    private string m_leftImageFilename;
    private string m_rightImageFilename;
    private string m_topImageFilename;
    private string m_bottomImageFilename;

    public MarginGraphics() : base()
    {

    }

    /// <summary>
    /// Only the left and right filename lookups feed the returned success flag. Top and bottom are
    /// still read, but a failed lookup for either does not fail the import.
    /// </summary>
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool result = base._ImportAttributes(attributes);

        result &= GetAttribute(attributes, ATTR_LEFT_IMAGE_FILENAME, out m_leftImageFilename);
        result &= GetAttribute(attributes, ATTR_RIGHT_IMAGE_FILENAME, out m_rightImageFilename);
        GetAttribute(attributes, ATTR_TOP_IMAGE_FILENAME, out m_topImageFilename);
        GetAttribute(attributes, ATTR_BOTTOM_IMAGE_FILENAME, out m_bottomImageFilename);

        return result;
    }

    public override bool _Import(XmlTextReader reader)
    {
        bool result = base._Import(reader);
        // Element handling here runs only for nodes the base component did not consume, so base
        // fields always take precedence over names handled below.
        if (!result)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.Name)
                    {
                        case FIELD_PREDICATE:
                            // Only the first imported predicate is kept and any others are
                            // dropped. An empty list leaves the current predicate unchanged, but
                            // the element still counts as handled.
                            List<CompoundPredicate> predicates = ComponentList<CompoundPredicate>.Import(reader, null);
                            if (predicates.Count > 0)
                            {
                                setPredicate(predicates[0]);
                            }

                            result = true;
                            break;
                        default: break;
                    }
                    break;
                // Non-element nodes are logged and reported as unhandled. An element with an
                // unknown name falls through to false without any log.
                default:
                    UnityEngine.Debug.Log("Unexpected element - " + reader.NodeType + " : " + reader.Name); result = false; break;
            }
        }

        return result;
    }

    public CompoundPredicate getPredicate()
    {
        return m_predicate;
    }

    public string getRightImageFilename()
    {
        return m_rightImageFilename;
    }

    public void setRightImageFilename(string rightImageFilename)
    {
        m_rightImageFilename = rightImageFilename;
    }

    public string getLeftImageFilename()
    {
        return m_leftImageFilename;
    }

    public void setLeftImageFilename(string leftImageFilename)
    {
        m_leftImageFilename = leftImageFilename;
    }

    public string getTopImageFilename()
    {
        return m_topImageFilename;
    }

    public void setTopImageFilename(string topImageFilename)
    {
        m_topImageFilename = topImageFilename;
    }

    public string getBottomImageFilename()
    {
        return m_bottomImageFilename;
    }

    public void setBottomImageFilename(string bottomImageFilename)
    {
        m_bottomImageFilename = bottomImageFilename;
    }
    
    private awt_BufferedImage getMarginImage(string imageFilename)
    {
        if (string.IsNullOrEmpty(imageFilename))
        {
            return null;
        }

        // The directory and extension are discarded and only the base name is used. For example,
        // "art/frame_left.png" becomes "Packed/margins/frame_left".
        string fileName = Path.GetFileNameWithoutExtension(imageFilename);
        fileName = "Packed/margins/" + fileName;

        Texture2D tex = VirtualTexture.LoadTexture(fileName);
        if (tex == null)
        {
            return null;
        }

        // A new Sprite covering the whole texture is built on every call, with its pivot at the
        // bottom-left corner, so repeated getter calls create separate sprites.
        Sprite spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
        return new awt_BufferedImage(spr);
    }

    public awt_BufferedImage getLeftImage()
    {
        return getMarginImage(m_leftImageFilename);
    }

    public awt_BufferedImage getRightImage()
    {
        return getMarginImage(m_rightImageFilename);
    }

    public awt_BufferedImage getTopImage()
    {
        return getMarginImage(m_topImageFilename);
    }

    public awt_BufferedImage getBottomImage()
    {
        return getMarginImage(m_bottomImageFilename);
    }

    public bool publish()
    {
        bool result = false;
        awt_BufferedImage image;

        image = getLeftImage();
        if (image != null)
        {
        }

        image = getRightImage();
        if (image != null)
        {
        }

        image = getTopImage();
        if (image != null)
        {
        }

        image = getBottomImage();
        if (image != null)
        {
        }

        return result;
    }

    public PatchworkProject getParentComponent()
    {
        return this.getParentComponent<PatchworkProject>();
    }

    /// <summary>
    /// Only a non-null predicate is registered as a child. Passing null clears the field without
    /// unregistering anything.
    /// </summary>
    private void setPredicate(CompoundPredicate predicate)
    {
        m_predicate = predicate;
        if (m_predicate != null)
        {
            registerChild(m_predicate);
        }
    }

    public override string Type() { return ELEMENT_NAME; }
}
