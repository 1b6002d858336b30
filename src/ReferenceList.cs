using System.Collections.Generic;

public class ReferenceList<T> : ReferenceList where T : ProjectComponent
{
	public ReferenceList()	{}

	public ReferenceList( ProjectComponent owner ) : base( owner )	{}

	public ReferenceList( ProjectComponent owner, string encodedForm ) : base( owner, encodedForm )	{}



	/// <summary>
	/// Builds the list once and caches it, even when empty or ownerless, so later calls never
	/// search again.
	/// </summary>
	public List<T> resolve()
	{
		if ( m_referentList != null )
		{
			return m_referentList;
		}

		m_referentList = new List<T>();

		if ( m_guids == null )
		{
			return m_referentList;
		}

		// If we didn't populate our m_guid by initialized with a reference to our owner
		// then the this initial setup should fail.
		//

		if ( m_owner == null )
		{
			return m_referentList;
		}


		// Check each of our stored guids
		//
		foreach ( string guid in m_guids )
		{
			// See if this guid resolves
			//
			T referent = ProjectComponent.Find( guid ) as T;

			// Identifiers that no longer match an object of type T are dropped.
			if ( referent != null )
			{
				m_referentList.Add( referent );
			}
	 	}

		return m_referentList;
	}


	public string encode()
	{
		resolve();

		if ( m_referentList != null )
		{
			if ( m_guids == null )
			{
				m_guids = new List<string>();
			}

			// The identifiers are rebuilt from the resolved list, so entries that failed to
			// resolve are lost on save.
			m_guids.Clear();

			foreach ( T referent in m_referentList )
			{
				m_guids.Add( referent.getGUID() );
			}
		}

		return StringUtils.toDelimitedList( m_guids, "," );
	}

	private List<T>			m_referentList;
}
