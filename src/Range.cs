using System;

public struct Range<T> where T : IComparable
{
    /// <summary>
    /// To be used when a range hasn't been provided, empty range [0, 0]
    /// </summary>

    public static Range<T> DEFAULT
    {
        get { return _DEFAULT; }
    }
    /// <summary>
    /// A range built from defaults; for numeric T this is [0, 0].
    /// </summary>
    private static Range<T> _DEFAULT = new Range<T>(default(T), default(T));

    /// <summary>
    /// The input is split on a comma, so "3,7" gives [3, 7]. Any count of parts other than two, or
    /// a null string, yields the default range. A part that is not an integer makes int.Parse
    /// throw.
    /// </summary>
    public static Range<int> decodeIntegerRange(String str)
    {
        if (str != null)
        {
            string[] parts = str.Split(new String[] { "," }, StringSplitOptions.None);
            if (parts.Length == 2)
            {
                return new Range<int>(int.Parse(parts[0]), int.Parse(parts[1]));
            }
        }
        return Range<int>.DEFAULT;
    }

    private T _min;
    private T _max;

    public Range(T min, T max)
    {
        this._min = min;
        this._max = max;
    }

    /// <summary>
    /// Returns the min value
    /// </summary>
    /// <returns></returns>
    public T getMin()
    {
        return _min;
    }

    /// <summary>
    /// Returns the max value
    /// </summary>
    /// <returns></returns>
    public T getMax()
    {
        return _max;
    }

    /// <summary>
    /// Whether the value falls within the range
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool contains(T value)
    {
        // Both ends are inclusive.
        return (getMax().CompareTo(value) >= 0 && getMin().CompareTo(value) <= 0);
    }

    /// <summary>
    /// Whether another range overlaps this one
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool overlaps(Range<T> other)
    {
        // This covers three cases: either end of the other range lies inside this one, or this
        // range's max lies inside the other, which handles this range sitting wholly inside it.
        return this.contains(other.getMin()) || this.contains(other.getMax()) || other.contains(this.getMax());
    }

    /// <summary>
    /// Returns the min and max values of this range, as well as its type
    /// </summary>
    /// <returns></returns>
    public override String ToString()
    {
        return "" + this.GetType() + "[" + _min + "," + _max + "]";
    }
}
