/// <summary>
/// Appends values into an array sized by the constructor, with no duplicate check. Reset only
/// rewinds the count, and Get returns default(T) at or past Count.
/// </summary>
public class FixedCapacityList<T>
{
    private T[] m_list;
    private int m_index;

    public FixedCapacityList( int capacity )
    {
        m_list = new T[capacity];
    }

    public void Add( T t )
    {
        m_list[m_index++] = t;
    }

    public void Reset()
    {
        m_index = 0;
    }

    public int Count
    {
        get { return m_index; }
    }

    public T Get( int index )
    {
        return (index < m_index) ? m_list[index] : default(T);
    }
}
