/*
 * Base viewpoint whose factory reads the current XML element, builds one of three subclasses by
 * element name, and keeps it only when that subclass's Import succeeds. The base itself gives
 * placeholder answers: a 0.1 clip distance and an invalid camera and viewport, which subclasses
 * override.
 */
using System;
using System.Xml;
using UnityEngine;

public class AbstractViewpoint : ProjectComponent, Viewpoint
{
    public static Icon ICON = null;

    public AbstractViewpoint()
        : base()
    {
    }


    /// <summary>
    /// Picks the viewpoint subclass by element name; returns null for a node that is not an
    /// element, unknown names or failed imports.
    /// </summary>
    public static AbstractViewpoint ViewpointFactory(XmlTextReader reader)
    {
        // The reader must sit on an element; any other node kind is logged and rejected before the
        // name is looked at.
        if (reader.NodeType != XmlNodeType.Element)
        {
            Debug.Log("Using ViewpointFactory to parse " + reader.NodeType.ToString() + " : " + reader.Name);
            return null;
        }

        // Stays null unless the matching subclass imports, so a known name with bad content also
        // yields null.
        AbstractViewpoint vp = null;

        switch (reader.Name)
        {
            case "InterpViewpoint":
                InterpolatedViewpoint iv = new InterpolatedViewpoint();
                if (iv.Import(reader))
                {
                    vp = iv;
                }
                break;

            case "OffsetViewpoint":
                OffsetViewpoint ov = new OffsetViewpoint();
                if (ov.Import(reader))
                {
                    vp = ov;
                }
                break;

            case "StandardViewpoint":
                StandardViewpoint sv = new StandardViewpoint();
                if (sv.Import(reader))
                {
                    vp = sv;
                }
                break;

            default:
                Debug.Log("Unknown viewpoint type " + reader.Name);
                break;
        }

        return (vp);
    }

    public virtual double getClipDistance()
    {
        return (0.1);
    }


    #region Viewpoint interface

    /// <summary>
    /// Goes through the virtual getCamera, so the base returns the position of the invalid camera
    /// unless a subclass overrides it.
    /// </summary>
    public Vector3 getCameraPosition()
    {
        return getCamera().getGlobalPosition();
    }

    public virtual _Camera getCamera()
    {
        return (_Camera.INVALID);
    }

    public virtual Rectangle4d getViewport()
    {
        return Rectangle4d.INVALID;
    }
    #endregion
}
