/*
 * A generic test: accept returns whether a value of type V passes.
 */
using UnityEngine;

public interface Filter<V> {
    bool accept(V value);
}
