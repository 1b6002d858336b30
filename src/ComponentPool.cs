using UnityEngine;

public class ComponentPool<T> where T : Behaviour
{
	public ComponentPool()
	{
		this.m_pool = new T[ComponentPool<T>.kCapacity];
	}

	public T Get()
	{
		T result;
		if (this.m_poolIndex < this.m_poolTop)
		{
			// Hands out entries below m_poolTop in order; after Add, m_poolIndex equals m_poolTop,
			// so this branch is skipped until the index is lowered.
			result = this.m_pool[this.m_poolIndex++];
		}
		else
		{
			result = ComponentPool<T>.GetGlobal();
			if (result != null)
			{
				// A component taken from the shared static pool is also recorded locally, up to
				// 1000 entries.
				this.Add(result);
			}
		}
		return result;
	}

	public bool Add(T t)
	{
		bool result;
		if (this.m_poolTop < this.m_pool.Length)
		{
			this.m_pool[this.m_poolTop++] = t;
			this.m_poolIndex = this.m_poolTop;
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Ends a frame: entries not handed out since the last reset are hidden, and the next Get starts
	/// again from the first entry.
	/// </summary>
	public void Reset()
	{
		for (int i = this.m_poolIndex; i < this.m_poolTop; i++)
		{
			if (this.m_pool[i] != null)
			{
				this.m_pool[i].gameObject.SetActive(false);
			}
		}
		this.m_poolIndex = 0;
	}

	public void Cleanup(Transform owner)
	{
		this.Cleanup(owner, owner);
	}

	/// <summary>
	/// Before the owners are destroyed, every entry goes hidden to the shared pool; entries parented
	/// under either owner are first taken out from under it so that they survive. Entries the shared
	/// pool has no room for are destroyed.
	/// </summary>
	public void Cleanup(Transform owner, Transform otherOwner)
	{
		for (int i = 0; i < this.m_poolTop; i++)
		{
			T t = this.m_pool[i];
			this.m_pool[i] = default(T);
			if (t == null)
			{
				continue;
			}
			for (Transform parent = t.transform.parent; parent != null; parent = parent.parent)
			{
				if (parent == owner || parent == otherOwner)
				{
					t.transform.SetParent(null, false);
					break;
				}
			}
			t.gameObject.SetActive(false);
			if (ComponentPool<T>.s_poolIndex < ComponentPool<T>.s_pool.Length)
			{
				ComponentPool<T>.s_pool[ComponentPool<T>.s_poolIndex++] = t;
			}
			else
			{
				Object.Destroy(t.gameObject);
			}
		}
		this.m_poolIndex = 0;
		this.m_poolTop = 0;
	}

	private static T GetGlobal()
	{
		T result;
		if (ComponentPool<T>.s_poolIndex > 0)
		{
			result = ComponentPool<T>.s_pool[--ComponentPool<T>.s_poolIndex];
			// Clears the vacated slot so the shared array keeps no reference to the handed-out
			// component.
			ComponentPool<T>.s_pool[ComponentPool<T>.s_poolIndex] = default(T);
		}
		else
		{
			result = default(T);
		}
		return result;
	}

	private const int kCapacity = 1000;

	private T[] m_pool;

	private int m_poolIndex;

	private int m_poolTop;

	private static T[] s_pool = new T[ComponentPool<T>.kCapacity];

	private static int s_poolIndex = 0;
}
