using System;
using System.Collections.Generic;

/**
* A reference to a set of project components, including the functions to encode and resolve
* the reference; allows project components to reference sets of other project components. The
* sets may be ordered or unordered, duplicates may or may not be allowed (subclass responsibility).
* Examples of use include for visibility sets and for imagery transitions.
*/
public class ReferenceList
{

    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    public const string DELIMITER = ","; // separates two attributes in an encoded key

    //-----------------------------------------------------------------------------------------
    // Member variables
    //-----------------------------------------------------------------------------------------

    // The project component to which this reference list belongs
    protected ProjectComponent m_owner;

    // The referent project components.
    protected List<string> m_guids;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
    * Dummy constructor -- for invalid empty lists
    */
    public ReferenceList()
    {
        // m_guids stays null here, so getGUIDs returns null and isEmpty throws; only the other
        // constructors give a usable list.
        m_owner = null;
    }

    /**
    * Constructor for use when building a new list
    */
    public ReferenceList(ProjectComponent owner)
    {
        m_owner = owner;
        m_guids = new List<string>();
    }

    public ReferenceList(ProjectComponent owner, string encodedForm)
    {
        m_owner = owner;
        // A null, empty or all-whitespace encoding gives an empty list rather than one holding a
        // single blank GUID.
        if (encodedForm == null || encodedForm.Trim().Length == 0)
        {
            m_guids = new List<string>();
        }
        else
        {
            // StringSplitOptions.None keeps empty entries, so "a,,b" yields three GUIDs with an
            // empty middle one, and spaces around each GUID are kept.
            m_guids = new List<string>(encodedForm.Split(new string[] { DELIMITER }, StringSplitOptions.None));
        }
    }


    //-----------------------------------------------------------------------------------------
    // Static Methods
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the set of GUIDs referenced by the specified ReferenceLists
    */
    public static HashSet<string> getGUIDs(params ReferenceList[] refLists)
    {
        // Lists may overlap; the set drops duplicates and loses any order, e.g. lists {a,b} and
        // {b,c} give {a,b,c}.
        HashSet<string> answer = new HashSet<string>();
        foreach (ReferenceList refList in refLists)
        {
            // Null lists in the params array are skipped, so callers may pass optional references
            // directly.
            if (refList != null) answer.UnionWith(refList.getGUIDs());
        }
        return answer;
    }

    //-----------------------------------------------------------------------------------------
    // Public Instance Methods
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the GUIDs of the referred-to project components
    */
    public List<string> getGUIDs()
    {
        // The live backing list is returned, so changes made by the caller alter this reference
        // list.
        return m_guids;
    }

    /**
    * Returns true if this list has no GUIDs
    */
    public bool isEmpty()
    {
        return m_guids.Count == 0;
    }

}
