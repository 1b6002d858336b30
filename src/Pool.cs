using System.Collections.Generic;

/// <summary>
/// A pool of up to maxSize reusable instances that a subclass makes with newInstance; preFill
/// makes them all up front.
/// </summary>
public abstract class Pool<T>
{
    private Stack<T> m_free;

    protected Pool(int maxSize, bool preFill)
    {
        m_free = new Stack<T>(maxSize);
        if (preFill)
        {
            for (int i = 0; i < maxSize; ++i)
            {
                m_free.Push(newInstance());
            }
        }
    }

    protected abstract T newInstance();
}
