/*
 * Resolves a stored identifier to one object of type T by lookup, caching a hit and remembering a
 * miss so later calls return null without searching again.
 */
using System;

public class Reference<T> : Reference where T : ProjectComponent
{
	public Reference()
	{
	}

	public Reference( ProjectComponent owner, string guid ) : base( owner, guid )
	{
	}

	public Reference( ProjectComponent owner, T referent ) : base( owner, ( referent == null ) ? null : referent.getGUID() )
	{
		m_referent = referent;
	}


	public T resolve()
	{
		if ( m_referent != null )
		{
			return m_referent;
		}

		if ( m_failedToResolve )
		{
			return null;
		}

		if ( m_guid == null || m_guid.Trim().Length == 0 )
		{
			return null;
		}

		m_referent = ProjectComponent.Find( m_guid ) as T;

		if ( m_referent == null )
		{
			m_failedToResolve = true;
		}

		return m_referent;
	}


	public string encode()
	{
		resolve();

		// A resolved referent supplies its current identifier; otherwise the stored one is written
		// unchanged.
		if ( m_referent != null )
		{
			return m_referent.getGUID();
		}

		return this.m_guid;
	}

	private T	m_referent;
}
