/*
 * A single check of whether the given Predicate is satisfied.
 */
using System;
using UnityEngine;

public interface PredicateEvaluator {

	  bool isSatisfied(Predicate predicate);
}
