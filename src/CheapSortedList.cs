using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keyframe values sorted by keyframe, held as two parallel arrays.
/// </summary>
public class CheapSortedList
{
  public static CheapSortedList empty = new CheapSortedList(new Dictionary<double, Vector3>());

  private double[] m_keys;
  private Vector3[] m_values;

  public CheapSortedList(Dictionary<double, Vector3> valuesByKey)
  {
    m_keys = new double[valuesByKey.Count];
    m_values = new Vector3[valuesByKey.Count];
    valuesByKey.Keys.CopyTo(m_keys, 0);
    valuesByKey.Values.CopyTo(m_values, 0);
    Array.Sort(m_keys, m_values);
  }

  public int Count
  {
    get { return m_keys.Length; }
  }

  public double[] Keys
  {
    get { return m_keys; }
  }

  public Vector3[] Values
  {
    get { return m_values; }
  }

  public bool ContainsKey(double key)
  {
    return Array.BinarySearch(m_keys, key) >= 0;
  }

  public bool TryGetValue(double key, out Vector3 value)
  {
    int index = Array.BinarySearch(m_keys, key);
    value = index >= 0 ? m_values[index] : Vector3.zero;
    return index >= 0;
  }

  /// <summary>
  /// Indices of the keys either side of key: both the same on an exact match, floor -1 before the
  /// first key, ceiling Count after the last. Keys 0, 10 and key 4 give 0 and 1.
  /// </summary>
  public void GetFloorAndCeiling(double key, out int floorIndex, out int ceilingIndex)
  {
    int index = Array.BinarySearch(m_keys, key);
    if (index >= 0)
    {
      floorIndex = index;
      ceilingIndex = index;
      return;
    }
    ceilingIndex = ~index;
    floorIndex = ceilingIndex - 1;
  }
}
