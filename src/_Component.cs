using System;
using System.Collections.Generic;
using System.Xml;

using UnityEngine;

public class _Component
{
    public _Component() {

    }
    public virtual string getGUID()
	{
		return "<unknown>";
	}

    /// <summary>
    /// Collects all attributes, then moves the reader back onto the element so the caller continues
    /// from the same node.
    /// </summary>
    private static Dictionary<string, string> GetAttributes(XmlTextReader reader)
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        if (reader.HasAttributes)
        {
            while (reader.MoveToNextAttribute())
                dictionary[reader.Name] = reader.Value;
        }
        reader.MoveToElement();
        return dictionary;
    }
    public bool CheckNode(XmlTextReader reader)
    {
        // A type of "generic" accepts any element name; every other component requires the element
        // name to equal its type.
        if (Type() != "generic" && reader.Name != Type())
        {
            Debug.Log("Type mismatch for component element " + reader.Name + " != " + Type());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every GetAttribute removes the key it consumes, so anything left afterwards is reported as
    /// unused by ImportAttributes.
    /// </summary>
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out InterpFunction value)
    {
        if (attributes.ContainsKey(name))
        {
            string str = attributes[name];
            attributes.Remove(name);
            value = InterpFunction.fromString(str);
            return true;
        }
        value = InterpFunction.NONE;
        return false;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out string value)
    {
        if (attributes.ContainsKey(name))
        {
            value = attributes[name];
            attributes.Remove(name);
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Runtime check because the constraint cannot restrict T to enums; a value that is not a
    /// member name throws from Enum.Parse.
    /// </summary>
    public static bool GetAttribute<T>(Dictionary<string, string> attributes, string name, out T value) where T : struct, IComparable, IConvertible, IFormattable
    {
        if (!typeof(T).IsEnum)
        {
            throw new System.ArgumentException("T must be an enumerated type");
        }

        if (attributes.ContainsKey(name))
        {
            String valueStr = attributes[name];
            attributes.Remove(name);
            value = (T)Enum.Parse(typeof(T), valueStr);

            return true;
        }
        // When absent, the first declared enum value is used, e.g. GRAPHICS for
        // PublishedResourceCategory.
        value = ((T[])System.Enum.GetValues(typeof(T)))[0];

        return false;
    }

    public static bool GetAttribute<T>(Dictionary<string, string> attributes, string name, ProjectComponent owner, out Reference<T> value) where T : ProjectComponent
    {
        if (attributes.ContainsKey(name))
        {
            String reference = attributes[name];
            attributes.Remove(name);
            value = new Reference<T>(owner, reference);
            return true;
        }
        // A missing attribute still yields a non-null empty reference, so getters can call resolve
        // without a null check.
        value = new Reference<T>();
        return false;
    }

    public static bool IgnoreAttribute(Dictionary<string, string> attributes, string name)
    {
        if (attributes.ContainsKey(name))
        {
            attributes.Remove(name);
            return true;
        }
        return false;
    }

    public static bool GetAttribute<T>(Dictionary<string, string> attributes, string name, ProjectComponent owner, out ReferenceList<T> value) where T : ProjectComponent
    {
        if (attributes.ContainsKey(name))
        {
            String reference = attributes[name];
            attributes.Remove(name);

            value = new ReferenceList<T>(owner, reference);
            return true;
        }
        // Unlike single references, a missing list attribute yields null.
        value = null;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out String[] value, string separator)
    {
        if (attributes.ContainsKey(name))
        {
            value = attributes[name].Split(new string[] { separator }, StringSplitOptions.None);
            attributes.Remove(name);
            return true;
        }
        value = null;
        return false;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out int value)
    {
        if (attributes.ContainsKey(name))
        {
            // Integer conversions throw on non-numeric or overflowing text instead of returning
            // false.
            value = System.Convert.ToInt32(attributes[name], 10);
            attributes.Remove(name);
            return true;
        }
        value = 0;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out UInt64 value)
    {
        if (attributes.ContainsKey(name))
        {
            value = System.Convert.ToUInt64(attributes[name], 10);
            attributes.Remove(name);
            return true;
        }
        value = 0;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out long value)
    {
        if (attributes.ContainsKey(name))
        {
            value = System.Convert.ToInt64(attributes[name], 10);
            attributes.Remove(name);
            return true;
        }
        value = 0;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out float value)
    {
        if (attributes.ContainsKey(name))
        {
            // float and double use the current thread culture, which is why LoadAudio pins en-US
            // while parsing.
            value = float.Parse(attributes[name]);
            attributes.Remove(name);
            return true;
        }
        value = 0;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out double value)
    {
        if (attributes.ContainsKey(name))
        {
            value = Double.Parse(attributes[name]);
            attributes.Remove(name);
            return true;
        }
        value = 0;
        return false;
    }
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out bool value)
    {
        if (attributes.ContainsKey(name))
        {
            String boolStr = attributes[name];
            attributes.Remove(name);

            // Only the exact lower-case strings "true" and "false" are accepted; anything else
            // yields false and reports failure.
            value = boolStr == "true";
            if (!value && boolStr != "false")
            {
                Debug.Log("Unexpected bool value - " + boolStr);
                return false;
            }
            return true;
        }
        value = false;
        return false;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Vector2[] value, string separator)
    {
        if (attributes.ContainsKey(name))
        {
            value = StringArrayTo<Vector2>.Convert(attributes[name].Split(new string[] { separator }, StringSplitOptions.None), XMLVector2.FromString);
            attributes.Remove(name);
            return true;
        }
        value = null;
        return false;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Rect[] value, string separator)
    {
        if (attributes.ContainsKey(name))
        {
            value = StringArrayTo<Rect>.Convert(attributes[name].Split(new string[] { separator }, StringSplitOptions.None), XMLRect.FromString);
            attributes.Remove(name);
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Vectors are written "x,y" and "x,y,z", colours "r,g,b" or "r,g,b,a" (0..1), rectangles
    /// "x,y,width,height", grid coords "row,col" as GridCoords.encode writes them, and transforms
    /// as 16 comma-separated floats in row-major order. A missing rectangle, coords or transform
    /// reads as INVALID; a missing vector or colour as zero.
    /// </summary>
    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Vector2 value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        value = found ? XMLVector2.FromString(str) : Vector2.zero;
        return found;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Vector3 value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        value = found ? XMLVector3.FromString(str) : Vector3.zero;
        return found;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Color value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        float[] rgba = found ? StringArrayTo<float>.Convert(str.Split(','), float.Parse) : new float[] { 0, 0, 0, 0 };
        value = new Color(rgba[0], rgba[1], rgba[2], rgba.Length > 3 ? rgba[3] : 1f);
        return found;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Rectangle4d value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        double[] xywh = found ? StringArrayTo<double>.Convert(str.Split(','), double.Parse) : null;
        value = found ? new Rectangle4d(xywh[0], xywh[1], xywh[2], xywh[3]) : Rectangle4d.INVALID;
        return found;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out GridCoords value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        value = found ? new GridCoords(str) : GridCoords.INVALID;
        return found;
    }

    public static bool GetAttribute(Dictionary<string, string> attributes, string name, out Transform3D value)
    {
        string str;
        bool found = GetAttribute(attributes, name, out str);
        value = found ? new Transform3D(StringArrayTo<float>.Convert(str.Split(','), float.Parse)) : Transform3D.INVALID;
        return found;
    }


	public bool ImportAttributes (XmlTextReader reader)
    {
        bool success = true;
        if (reader.HasAttributes)
        {
            Dictionary<string, string> attributes = GetAttributes(reader);
			success = this._ImportAttributes (attributes);

			if (!success)
			{
				Debug.Log ("@" + reader.LineNumber + ": Failed to read attributes for " + reader.NodeType + " : " + reader.Name + " for " + Type());
			}

        // Only the first leftover key is named in the log, together with the total count.
        if (attributes.Count > 0)
            {
                string key = "?";
                foreach (string attributeName in attributes.Keys)
                {
                    key = attributeName;
                    break;
                }
                Debug.Log(base.GetType().ToString() + "|" + this.getGUID() + " has unused attributes: " + attributes.Count + " [" + key + "]");
            }
        }
		return success;
	}


	/// <summary>
	/// This function will handle the import of ALL components.
	/// 
	/// We assume here that we are already on the node that
	/// caused this component to be created.  
	/// 
	/// We do our attribute imports, then check to see if our
	/// node is empty by using the .IsEmptyElement check.
	/// 
	/// Otherwise, we iterate through the tree, making a call to 
	/// parser (this._Import) on the appropriate nodes in the tree.
	/// 
	/// The ideal is to only ever have one opening and one closing XML
	/// tag per component (obviously not required, it could just get
	/// messy if we don't).
	/// </summary>
	public bool Import(XmlTextReader reader)
	{
		if (!CheckNode(reader))
		{
			return false;
		}
		
		// Attribute failures are fatal for every type except "generic", which continues with what
		// it read.
		if (!ImportAttributes(reader) && Type() != "generic")
		{
			return false;
		}

		// A self-closing element has no end tag, so returning here avoids reading past it into the
		// parent's content.
		if (reader.IsEmptyElement)
		{
			return true;
		}
		
		bool returnValue = true;

		// Get our element name for de-bugging this particular component's
		// steps.
		string elementName = reader.Name;

		// Depth of the reader, so that we can make sure we
		// do not go diving out of the reader.
		int elementDepth = reader.Depth;
		

		// Drive our parser - keeps track of element contents.
		while(reader.Read())
		{
			switch (reader.NodeType)
			{

				// Case for when we start an XML Element with an open tag '<' '>'
				case XmlNodeType.Element:
					switch (reader.Name)
					{
						case "fieldModificationLog":
						// Modification logs are skipped wholesale, children included, without
						// reaching _Import; the reader stops on the log's end tag (or the log
						// itself when self-closing), so the loop's Read reaches the next node.
						reader.ReadSubtree().Close();
						break;

						default:
							if (!_Import(reader))
							{
								Debug.Log("@" + reader.LineNumber + ": Failed to read element " + reader.NodeType + " : " + reader.Name + " for " + Type());
								returnValue = false;
							}
							break;
					}
					break;

				// Node type that is triggered by a closing tag.
				case XmlNodeType.EndElement:

					// Sanity check to make sure we're on the same element level
					// that we started with.
					if (reader.Depth != elementDepth)
					{
						Debug.Log("End element found at incorrect depth for " 
							+ Type() + " : " + reader.Depth + " != " + elementDepth);
						
						returnValue = false;
					}

					// Sanity check to make sure that we're closing the same type of
					// XML it that we opened.
					else if (reader.Name != elementName)
					{
						Debug.Log("Failed to end element " + Type() + " : " 
							+ reader.Name + " != " + elementName);
						
						returnValue = false;
					}

					// An earlier child element failed to import.
					else if (returnValue == false)
					{
						Debug.Log("Failed to read element " + Type());

					}

					// The first end tag at any depth ends this component, returning whatever state
					// has accumulated.
					return returnValue;

				// Node type that is triggered by including an inline Comment like: <!-- I AM A COMMENT -->
				// within the component tree <xml>...</xml>
				case XmlNodeType.Comment:
					break;

				// All other types of tags.  This uses a call-back to the component
				// to parse the contents within it (this._Import)
				default:
					if (!_Import(reader))
					{
						returnValue = false;
					}
					break;
			}
		}
		// Reached only when the stream ends before this element's closing tag.
		Debug.Log ("Unexpectedly ran out of data importing " + elementName);
		return false;
	}

	public virtual string Type () {
		return "unknown";
	}

	/// <summary>
	/// Default accepts only comments, so every other unhandled node counts as a failure.
	/// </summary>
	public virtual bool _Import(XmlTextReader reader)
	{
		// Return default value if this is a comment we ignore that value
		return reader.NodeType == XmlNodeType.Comment;
	}

	public virtual bool _ImportAttributes(Dictionary<string, string> attributes)
	{
		return true;
	}
}
