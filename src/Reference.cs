/*
 * Holds the owning component and the GUID of another component, turning an empty GUID into null so
 * callers test one case; getGUIDs gathers the distinct non-null GUIDs of several references,
 * skipping null references.
 */
using System;
using System.Collections.Generic;

public class Reference
{
	protected ProjectComponent m_owner;
	protected string m_guid;

	protected bool m_failedToResolve;
    public Reference() {
        m_owner = null;
        m_guid = null;
    }

    public Reference(ProjectComponent owner, string guid)
    {
        m_owner = owner;
        if (string.IsNullOrEmpty(guid))
        {
            m_guid = null;
        }
        else
        {
            m_guid = guid;
        }
    }
    public static HashSet<String> getGUIDs(params Reference[] refs)
    {
        HashSet<String> result = new HashSet<String>();
        foreach (Reference r in refs)
        {
            if (r == null)
                continue;
            String guid = r.getGUID();
            if (guid != null)
                result.Add(guid);
        }
        return result;
    }


    public string getGUID()
    {
        return m_guid;
    }
}
