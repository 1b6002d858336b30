/*
 * Forwards every graphic query to the script object of a referenced script, passing itself so the
 * script can tell which graphic is asking. Each query resolves the script and its script object
 * again. When either is missing, the query falls back to a fixed answer: not dynamic, unchanged,
 * not animated, the preferred cache policy, empty, zero duration and an empty image list.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/** A graphic that yields graphics based upon the result of a script.
 */
public class ScriptedGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "ScriptedGraphic";

    private const string ATTR_SCRIPT = "script";
    private Reference<Script> m_script;

    public ScriptedGraphic()
    {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool success = base._ImportAttributes(attributes);

        // Unlike the graphic reference in PlayListEntry, the script reference feeds success, so
        // its result can fail the import.
        success &= _Component.GetAttribute(attributes, ATTR_SCRIPT, this, out m_script);

        return success;
    }


    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }

    public override string Type() { return ELEMENT_NAME; }

    public Script getScript() { return m_script.resolve(); }

    public ScriptObject getScriptObject()
    {
        Script script = getScript();
        if (script == null)
        {
            return null;
        }
        return script.getScriptObject();
    }

    public bool isDynamic()
    {
        ScriptObject obj = getScriptObject();
        if (obj == null)
        {
            return false;
        }
        return obj.isDynamic(this);
    }

    public bool isGraphicChanged()
    {
        ScriptObject obj = getScriptObject();
        if (obj == null)
        {
            return false;
        }
        return obj.isGraphicChanged(this);
    }

    public override bool isAnimated()
    {
        ScriptObject obj = getScriptObject();
        if (obj != null)
        {
            return obj.isAnimated(this);
        }

        return false;
    }

    public override CachePolicy getCachePolicy()
    {
        ScriptObject obj = getScriptObject();
        if (obj != null)
        {
            return obj.getCachePolicy(this);
        }

        // Without a script object, the graphic falls back to its preferred cache policy.
        return getPreferredCachePolicy();
    }

    public override bool isEmpty()
    {
        ScriptObject obj = getScriptObject();
        if (obj != null)
        {
            return obj.isEmpty(this);
        }

        // With no script object the graphic reports empty, which matches the empty list
        // GetGraphicsImpl returns in that case.
        return true;
    }

    public override int _getDurationInMillis()
    {
        ScriptObject obj = getScriptObject();
        if (obj != null)
        {
            return obj.getDurationInMillis(this);
        }
        return 0;
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        List<ActiveGraphicImage> result;

        ScriptObject scriptObject = getScriptObject();
        if (scriptObject != null)
        {
            // The script object builds the images itself from the same arguments, including
            // doScale.
            result = scriptObject.GetGraphicsImpl(elapsedFraction, doScale, gridCoords, mat);
        }
        else
        {
            result = ActiveGraphicImage.GetList();
        }
        return result;
    }

    public static Icon ICON = null;
}
