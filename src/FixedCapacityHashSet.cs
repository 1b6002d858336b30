/// <summary>
/// Holds up to the constructor's capacity of distinct references in insertion order. Add scans the
/// stored items and skips a reference already present. Adding past capacity throws from the array.
/// Clear only resets the count, and Get returns null at or past Count.
/// </summary>
public class FixedCapacityHashSet<T> where T: class
{
    private T[] m_set;
    private int m_index;

    public FixedCapacityHashSet( int capacity )
    {
        m_set = new T[capacity];
    }

    public void Add( T t )
    {
        for ( int i = 0; i < m_index; ++i )
        {
            if ( (object)m_set[i] == (object)t )
            {
                return;
            }
        }
        m_set[m_index++] = t;
    }

    public void Clear()
    {
        m_index = 0;
    }

    public int Count
    {
        get { return m_index; }
    }
    public T Get( int index )
    {
        return (index < m_index) ? m_set[index] : default(T);
    }
}
