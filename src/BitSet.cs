/// <summary>
/// Simple bit set implementation.
/// </summary>
public class BitSet
{
    private ulong m_bits;

    /// <summary>
    /// Maximum number of bits supported by this bit set.
    /// </summary>
    private const int kMaxSize = sizeof(ulong) * 8;

    /// <summary>
    /// The size is ignored; only indices 0 to 63 fit in the single ulong.
    /// </summary>
    public BitSet(int size)
    {
        m_bits = 0;
    }

    public void set(int index)
    {
        // The shift count of a ulong is taken mod 64, so index 64 wraps to bit 0 and negative
        // indices wrap as well.
        ulong mask = (ulong)1 << index;
        m_bits |= mask;
    }

    public void clear(int index)
    {
        ulong mask = (ulong)1 << index;
        m_bits &= ~mask;
    }

    /// <summary>
    /// Two sets are equal when their bits match, whatever size each was created with.
    /// </summary>
    public override bool Equals(object obj)
    {
        BitSet that = obj as BitSet;
        return that != null && that.m_bits == m_bits;
    }

    public override int GetHashCode()
    {
        return m_bits.GetHashCode();
    }
}
