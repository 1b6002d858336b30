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

	private static T[] s_pool = new T[1000];

	private static int s_poolIndex = 0;
}
