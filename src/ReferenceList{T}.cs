using System.Collections.Generic;

public class ReferenceList<T> : ReferenceList where T : ProjectComponent
{
	public ReferenceList()	{}

	public ReferenceList( ProjectComponent owner ) : base( owner )	{}

	public ReferenceList( ProjectComponent owner, string encodedForm ) : base( owner, encodedForm )	{}



	/// <summary>
	/// Builds the list and caches it once every stored identifier has resolved; an ownerless list,
	/// or one whose targets are not all loaded yet, is searched again on the next call.
	/// </summary>
	public List<T> resolve()
	{
		if ( m_referentList != null )
		{
			return m_referentList;
		}

		List<T> referentList = new List<T>();

		if ( m_guids == null )
		{
			m_referentList = referentList;
			return m_referentList;
		}

		// If we didn't populate our m_guid by initialized with a reference to our owner
		// then the this initial setup should fail.
		//

		if ( m_owner == null )
		{
			return referentList;
		}


		// Check each of our stored guids
		//
		foreach ( string guid in m_guids )
		{
			// See if this guid resolves
			//
			T referent = ProjectComponent.Find( guid ) as T;

			// Identifiers that do not match an object of type T are left out of the list.
			if ( referent != null )
			{
				referentList.Add( referent );
			}
	 	}

		if ( referentList.Count == m_guids.Count )
		{
			m_referentList = referentList;
		}
		return referentList;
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

			// The identifiers are rebuilt from the resolved list, which is only kept once every
			// identifier has resolved; otherwise the stored identifiers are written unchanged.
			m_guids.Clear();

			foreach ( T referent in m_referentList )
			{
				m_guids.Add( referent.getGUID() );
			}
		}

		return StringUtils.toDelimitedList( m_guids, DELIMITER );
	}

	private List<T>			m_referentList;
}
