/*
 * Binds a scripted layer to a runtime ScriptObject chosen by class name, plus named variable
 * bindings stored as unresolved references. When a link script resolves, getScriptObject and
 * getVariableTable delegate to it entirely, so a chain of links ends at the first script without
 * one. Otherwise the ScriptObject is created by reflection on first request and cached. It is then
 * initialized with the resolved variable table and reset.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
///  A link to a particular game script class, and possibly some bindings of that script
///  class's variables. When a scene layer is a scripted layer, it has a script so that it knows
///  what drawable graphics it has for the current frame/turn/card/whatever.
/// </summary>
public class Script : ProjectComponent
{
    // XML constants
    public const string ELEMENT_NAME = "Script";
    private const string FIELD_VAR_TABLE = "varTable";
    private const string ATTR_LINK_SCRIPT = "linkScript";
    private const string ATTR_CLASS_NAME = "className";

    // data members
    private string m_className;
    private Dictionary<string, Reference<ProjectComponent>> m_variableValues = new Dictionary<string, Reference<ProjectComponent>> ();
    private Reference<Script> m_linkScript;
    private ScriptObject m_scriptObject;

    // methods
    public Script ()
    {
        // do nothing
    }

    public override bool _ImportAttributes (Dictionary<string, string> attributes)
    {
        bool ok = base._ImportAttributes (attributes);

        _Component.GetAttribute<Script> (attributes, ATTR_LINK_SCRIPT, this, out m_linkScript);

        string className;
        ok &= _Component.GetAttribute (attributes, ATTR_CLASS_NAME, out className);
        if (!String.IsNullOrEmpty(className))
        {
            // Only the last dotted segment is kept, so "A.B.Widget" is stored as "Widget". That
            // bare name is what getScriptObject later hands to Type.GetType.
            string[] pieces = className.Split('.');
            m_className = pieces[pieces.Length - 1];
        }

        return ok;
    }

    public override bool _Import (XmlTextReader reader)
    {
        bool result = base._Import (reader);

        if (!result)
        {
            switch (reader.NodeType)
            {
            case XmlNodeType.Element:
                switch (reader.Name)
                {
                case FIELD_VAR_TABLE:
                    List<StringMap> stringMaps = ComponentList<StringMap>.Import (reader);

                    // Each varTable element replaces all earlier bindings. Across its StringMaps,
                    // a key seen again overwrites the previous reference.
                    m_variableValues = new Dictionary<string, Reference<ProjectComponent>> ();
                    foreach (StringMap stringMap in stringMaps)
                    {
                        Dictionary<string, string> dict = stringMap.getDictionary ();
                        foreach (String key in dict.Keys)
                        {
                            // The string value is kept as an unresolved reference built with this
                            // script, and it is resolved only when the table or a single value is
                            // read.
                            m_variableValues[key] = new Reference<ProjectComponent> (this, dict[key]);
                        }
                    }

                    result = true;
                    break;
                }
                break;
            default:
                UnityEngine.Debug.Log ("Unexpected element - " + reader.NodeType.ToString () + " : " + reader.Name);
                result = false;
                break;
            }
        }

        return result;
    }

    public override string Type ()
    {
        return ELEMENT_NAME;
    }

    // api
    public string getClassName()
    {
        return m_className;
    }

    public ScriptObject getScriptObject ()
    {
        Script linkScript = getLinkScript ();
        if (linkScript != null)
        {
            return linkScript.getScriptObject ();
        }

        // Creation is attempted only while no object is cached. A failure in the type lookup or
        // the constructor is swallowed and leaves null, so the next call tries again.
        if (m_scriptObject == null)
        {
            System.Type type = null;
            try
            {
                if (m_className != null)
                {
                    type = System.Type.GetType(m_className);
                }
            }
            catch { }
            if (type != null)
            {
                object obj = null;
                try
                {
                    obj = Activator.CreateInstance(type);
                }
                catch { }
                // An instance that does not implement ScriptObject is dropped rather than cached.
                ScriptObject scriptObject = obj as ScriptObject;
                if (scriptObject != null)
                {
                    m_scriptObject = scriptObject;
                    reinitialize();
                }
            }
        }
        return m_scriptObject;
    }

    public Dictionary<string, ProjectComponent> getVariableTable ()
    {
        Script linkScript = getLinkScript ();
        if (linkScript != null)
        {
            return linkScript.getVariableTable ();
        }

        // A fresh dictionary is built on every call, so callers get the values resolved at that
        // moment, and changing it does not touch the stored bindings.
        Dictionary<string, ProjectComponent> varTable = new Dictionary<string, ProjectComponent> ();

        foreach (string key in m_variableValues.Keys)
        {
            varTable [key] = m_variableValues [key].resolve ();
        }
        return varTable;
    }

    public ProjectComponent getVariableValue (string name)
    {
        // Unlike getVariableTable, this reads only this script's own bindings and does not follow
        // the link script; an unbound name gives null.
        if (!m_variableValues.ContainsKey (name))
        {
            return null;
        }

        return m_variableValues[name].resolve ();
    }

    public Script getLinkScript ()
    {
        return m_linkScript.resolve ();
    }

    // private helper methods
    void reinitialize ()
    {
        if (m_scriptObject != null)
        {
            // initialize runs before reset so the object holds its script and its variable copy
            // before it is reset with no card.
            m_scriptObject.initialize (this, getVariableTable ());
            m_scriptObject.reset (null);
        }
    }

    void clean()
    {
        if (m_scriptObject != null)
        {
            Dictionary<string, System.Type> varTypes = m_scriptObject.getVariableTypes();
            HashSet<string> varNames = new HashSet<string>(varTypes.Keys);

            // The keys are copied first because removing entries while enumerating the
            // dictionary's own key collection would throw.
            foreach (string varName in new HashSet<string>(m_variableValues.Keys))
            {
                if (!varNames.Contains(varName))
                {
                    m_variableValues.Remove(varName);
                }
            }
        }
    }
}
