/*
 * Base for every node of the project tree: an id, a GUID, a parent link and an ordered child list.
 * _ImportAttributes reads or generates the id and GUID and records the component in a static GUID
 * map shared by all projects, so Find and resolveGUID reach any loaded component until
 * ResetGuidMap clears it. Subclasses link children with registerChild while importing; the tree
 * queries and PostLoad then recurse through that list. Equality and hashing use the GUID, ordering
 * uses the id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

public abstract class ProjectComponent : _Component
{   
	private static Dictionary<string, ProjectComponent> s_guidMap = new Dictionary<string, ProjectComponent>();
    protected static IComparer<ProjectComponent> DEFAULT_CHILD_COMPARATOR = new DefaultChildComparer();

    private static string ATTR_ID = "id";
    private static string ATTR_GUID = "guid";
    private static string ATTR_LAST_MODIFIED = "lastModified";
    private static string ATTR_LAST_MODIFIED_BY_USER = "lastModifiedByUser";

    /// <summary>
    /// These counters feed generated ids and GUIDs and are never reset, not even by ResetGuidMap,
    /// so numbers keep rising across loads; s_totalComponents counts every RegisterGuid call,
    /// repeats included.
    /// </summary>
    private static int s_idIndex = 0;
    private static int s_guidIndex = 0;
    private static int s_totalComponents = 0;

	private string m_id;
	private string m_guid;
	private ProjectComponent m_parentComponent;
    private Dictionary<string, ProjectComponent> m_cachedDescendantsByGUID;
    protected IComparer<ProjectComponent> m_childComparator = DEFAULT_CHILD_COMPARATOR;
    private List<ProjectComponent> m_childComponents = new List<ProjectComponent>();

    /// <summary>
    /// Orders a null first argument before any non-null one and two nulls as equal; otherwise
    /// delegates to CompareTo, which compares ids.
    /// </summary>
    private class DefaultChildComparer : IComparer<ProjectComponent>
    {
        public DefaultChildComparer()
        {
        }

        public int Compare(ProjectComponent c1, ProjectComponent c2)
        {
            if (c1 == null)
            {
                return c2 == null ? 0 : -1;
            }
            return c1.CompareTo(c2);
        }
    }

    public ProjectComponent()
    {
        m_id = null;
    }

    public override string Type()
	{
		return "unknown";
	}

	public override bool _Import(XmlTextReader reader)
	{
		return base._Import(reader);
	}   

	public static void ResetGuidMap()
	{
		ProjectComponent.s_guidMap.Clear();
	}

	public static int TotalComponents()
	{
		return s_totalComponents;
	}

	/// <summary>
	/// Returns null when the GUID is not registered; a null key makes the dictionary throw, which
	/// resolveGUID avoids by checking first.
	/// </summary>
	public static ProjectComponent Find(string guid)
	{
		ProjectComponent result;
		ProjectComponent.s_guidMap.TryGetValue(guid, out result);
		return result;
	}

	public void RegisterGuid()
	{
		ProjectComponent.s_guidMap[this.m_guid] = this;
		s_totalComponents += 1;
	}

	public override string getGUID()
	{
		return this.m_guid;
	}

	public ProjectComponent getParentComponent()
	{
		return this.m_parentComponent;
	}

    public T getParentComponent<T>() where T : ProjectComponent
    {
        return this.m_parentComponent as T;
    }

    /// <summary>
    /// Follows the first child whose id matches the current segment and recurses from there,
    /// without trying siblings that share the id. Example: path {"a","b"} finds child "a" of this
    /// component, then returns a's child "b", or null if either step fails.
    /// </summary>
    private ProjectComponent getDescendantByIDPath(String[] path, int index)
    {
        if (index < path.Length)
        {
            foreach (ProjectComponent child in getChildComponents())
            {
                if (child.getID().Equals(path[index]))
                {
                    index++;
                    if (path.Length == index)
                        return child;
                    else
                        return child.getDescendantByIDPath(path, index);
                }
            }
        }
        return null;
    }
    /// <summary>
    /// The separator is matched literally and empty segments are kept. Example: for a→b→c,
    /// a.getDescendantByIDPath(c.getIDPath(1), ".") walks "b" then "c" and returns c.
    /// </summary>
    public ProjectComponent getDescendantByIDPath(String idPath, string separator)
    {
        String[] path = idPath.Split(new string[] { separator }, StringSplitOptions.None);
        return getDescendantByIDPath(path, 0);
    }

    public T getAncestorByType<T>() where T : ProjectComponent
    {
        for (ProjectComponent ancestor = this; ancestor != null; ancestor = ancestor.getParentComponent())
        {
            T matched = ancestor as T;
            if (matched != null)
            {
                return matched;
            }
        }
        return null;
    }
	
	/// <summary>
	/// Pre-order walk that includes this component, appends to the caller's list and returns that
	/// same list.
	/// </summary>
	public List<T> getDescendantsByType<T>(List<T> result) where T : ProjectComponent
	{
		T matched = this as T;
		if (matched != null)
		{
			result.Add(matched);
		}
		
		foreach (ProjectComponent child in getChildComponents())
		{
			child.getDescendantsByType<T>(result);
		}
		return result;
	}
	
	public List<T> getDescendantsByType<T>() where T : ProjectComponent
	{
		List<T> result = new List<T> ();
		return this.getDescendantsByType<T> (result);
	}

    /// <summary>
    /// Groups by exact runtime type, so a subclass instance is listed only under its own type, not
    /// under its base types.
    /// </summary>
    public void getDescendantsByType(Dictionary<Type, List<ProjectComponent>> result)
    {
        Type typeKey = GetType();
        if (!result.ContainsKey(typeKey))
        {
            result[typeKey] = new List<ProjectComponent>();
        }
        result[typeKey].Add(this);

        foreach (ProjectComponent component in getChildComponents())
        {
            component.getDescendantsByType(result);
        }
    }


    public void cacheDescendantsByGUID()
    {
        m_cachedDescendantsByGUID = new Dictionary<string, ProjectComponent>();
        getDescendantsByGUID(m_cachedDescendantsByGUID, null);
    }


    /// <summary>
    /// A null type set takes every node; otherwise a node is kept when any listed type is
    /// assignable from its runtime type, so base types and interfaces match. Descendants are
    /// searched even when this node is not kept.
    /// </summary>
    public void getDescendantsByGUID(Dictionary<string, ProjectComponent> result, HashSet<Type> limitToTypes)
    {
        if (limitToTypes == null)
        {
            result[getGUID()] = this;
        }
        else
        {
            foreach (Type limitToType in limitToTypes)
            {
                if (limitToType.IsAssignableFrom(GetType()))
                {
                    result[getGUID()] = this;
                }
            }
        }
        
        foreach (ProjectComponent component in getChildComponents())
        {
            component.getDescendantsByGUID(result, limitToTypes);
        }
    }

	public void setParentComponent(ProjectComponent parentComponent)
	{
        m_parentComponent = parentComponent;
	}

	public List<ProjectComponent> getChildComponents()
	{
		return this.m_childComponents;
	}

	public int getChildIndex(ProjectComponent child)
	{
		return m_childComponents.IndexOf (child);
	}

	
	public virtual void removeChildComponent(ProjectComponent child)
	{
	}


    public ProjectComponent resolveGUID(String guid)
    {
        if (String.IsNullOrEmpty(guid)) {
            return null;
        }
        return Find(guid);
    }


    /// <summary>
    /// Orders by id with culture-sensitive string comparison; a null other sorts after this.
    /// </summary>
    public int CompareTo(ProjectComponent other)
    {
        if (other == null)
        {
            return -1;
        }

        return getID().CompareTo(other.getID());
    }

    public bool Equals(ProjectComponent other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return String.Equals(m_guid, other.m_guid);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Unlike the typed overload, this one also requires both objects to have the same runtime
        // type.
        if (this.GetType() != obj.GetType())
        {
            return false;
        }

        ProjectComponent other = obj as ProjectComponent;
        return other != null && String.Equals(m_guid, other.m_guid);
    }

    /// <summary>
    /// Uses only the GUID, matching both Equals overloads; a null GUID hashes to 31.
    /// </summary>
    public override int GetHashCode()
    {
        int prime = 31;
        int result = 1;
        result = prime * result + ((m_guid == null) ? 0 : m_guid.GetHashCode());
        return result;
    }

	public override string ToString()
	{
		return getID ();
	}






	// Protected Functions Section ================================================================
	protected void registerChild(ProjectComponent child)
	{
        // No duplicate check: adding the same child twice lists it twice. Registration order is
        // the order PostLoad and the tree queries visit.
        child.setParentComponent(this);
		m_childComponents.Add(child);
	}

    protected void RegisterChildren<T>(List<T> children) where T : ProjectComponent
    {
        foreach (T child in children)
        {
            this.registerChild(child);
        }
    }
    // Protected Functions Section ================================================================





    protected void setChildComparator(IComparer<ProjectComponent> comparator)
    {
        m_childComparator = comparator == null ? DEFAULT_CHILD_COMPARATOR : comparator;
    }



	/// <summary>
	/// Runs this component's PostLoadImpl first and visits children only if it succeeds; &amp;=
	/// still evaluates every child after one fails, so all are post-loaded.
	/// </summary>
	public bool PostLoad()
	{
		bool isPostLoadSuccess = this.PostLoadImpl ();
		if (isPostLoadSuccess)
		{
			foreach (ProjectComponent childComp in m_childComponents)
            {
                isPostLoadSuccess &= childComp.PostLoad();
            }
		}
		return isPostLoadSuccess;
	}

	public virtual bool PostLoadImpl()
	{
		return true;
	}



	/**
	 * _Component parent methods for importing XML.
	 */
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        // A missing or empty id becomes "auto_N" and a missing GUID becomes id plus "_guid_N",
        // each N from its own counter; with both counters at 0 that gives "auto_0" and
        // "auto_0_guid_0". Success needs only the guid and lastModified attributes; the component
        // is registered either way.
        bool success = base._ImportAttributes(attributes);

        _Component.GetAttribute(attributes, ATTR_ID, out m_id);

        if (String.IsNullOrEmpty(m_id))
        {
            m_id = "auto_" + s_idIndex;
            s_idIndex++;
        }

        success &= _Component.GetAttribute(attributes, ATTR_GUID, out m_guid);

        if (String.IsNullOrEmpty(m_guid))
        {
			m_guid = m_id + "_guid_" + s_guidIndex;
			s_guidIndex++;
		}

        RegisterGuid();

        success &= _Component.IgnoreAttribute(attributes, ATTR_LAST_MODIFIED);
        _Component.IgnoreAttribute(attributes, ATTR_LAST_MODIFIED_BY_USER);

        return success;
    }

    public static bool isValidId(string id)
    {
        if (id == null)
            return false;

        if (id.IndexOf(",") >= 0)
            return false;

        return true;
    }

    /// <summary>
    /// Each call makes a fresh GUID and registers it, leaving any earlier GUID of this component in
    /// the map.
    /// </summary>
    protected void SetId(String id)
    {
        m_id = id;
        m_guid = id + "-" + Guid.NewGuid();
        RegisterGuid();
    }

    public String getID()
    {
        return m_id;
    }

    public String getIDPath(int ancestorLevels)
    {
        return getIDPath(ancestorLevels, ".");
    }

    /// <summary>
    /// Prepends up to ancestorLevels parent ids, stopping early at the root. Example: for a→b→c,
    /// c.getIDPath(1) is "b.c" and c.getIDPath(5) is "a.b.c".
    /// </summary>
    public String getIDPath(int ancestorLevels, String separator)
    {
        string result = getID();
        ProjectComponent parent = this;
        for (int i = 0; i < ancestorLevels; i++)
        {
            ProjectComponent p = parent.getParentComponent();
            if (p == null)
                break;
            result = p.getID() + separator + result;
            parent = p;
        }
        return result;
    }

    public virtual String getDisplayName(bool htmlOK)
    {
        return getID();
    }
}
