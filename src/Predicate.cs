using System;
using System.Xml;
using UnityEngine;

public class Predicate : ProjectComponent
{
    /// <summary>
    /// Builds an atomic or compound predicate from the current element; returns null for a node that
    /// is not an element, when the type is unknown or import fails.
    /// </summary>
    public static Predicate PredicateFactory(XmlTextReader reader)
    {
        if (reader.NodeType != XmlNodeType.Element)
        {
            Debug.Log("Using ViewpointFactory to parse " + reader.NodeType + " : "
                      + reader.Name);
            return null;
        }
        Predicate ret = null;
        switch (reader.Name)
        {
            case AtomicPredicate.ELEMENT_NAME:
                AtomicPredicate ap = new AtomicPredicate();
                if (ap.Import(reader))
                {
                    ret = ap;
                }
                break;
            case CompoundPredicate.ELEMENT_NAME:
                CompoundPredicate cp = new CompoundPredicate();
                if (cp.Import(reader))
                {
                    ret = cp;
                }
                break;
            default:
                Debug.Log("Unknown predicate type " + reader.Name);
                break;
        }
        return ret;
    }

    /// <summary>
    /// Display names omit the ID prefix when a predicate keeps this default ID.
    /// </summary>
    public static string DEFAULT_ID = "predicate";
}
