using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Collection operations
/// </summary>
public class CollectionUtils
{

    /// <summary>
    /// Returns first element in a iterable collection.
    /// </summary>
    /// <returns>
    /// null if null collection or empty collection passed.
    /// </returns>
    public static T first<T>(IEnumerable<T> iterable)
    {
        // A null collection is treated as empty and yields the default of T.
        if (iterable == null)
        {
            return default(T);
        }
        IEnumerator<T> it = iterable.GetEnumerator();
        // Only the first element is read, so the enumerator moves at most one step.
        return it.MoveNext() ? it.Current : default(T);
    }

    /// <summary>
    /// Adds given element only if the element is not null.
    /// </summary>
    public static void addIfNotNull<T>(ICollection<T> collection, T element)
    {
        // When T is a value type, element is never null and is always added.
        if (element != null)
        {
            collection.Add(element);
        }
    }

    /// <summary>
    /// Filters each element in 'source' in order presented, uses the {@link Filter#accept(Object)} method of each
    /// {@code filters} in order, to determine inclusion
    /// </summary>
    /// <returns> a list of the elements in 'source' that have met the criteria of the given filter </returns>
    public static List<T> filterList<T>(IEnumerable<T> source, Filter<T> filter)
    {
        List<T> filtered = new List<T>();
        // The source order is kept and each element is tested once.
        foreach (T element in source)
        {
            if (filter.accept(element))
            {
                filtered.Add(element);
            }
        }
        return filtered;
    }
}
