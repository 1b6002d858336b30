/*
 * A state container exposed under the element name "SceneLayerField"; its import methods defer
 * wholly to the base class, so it adds no attributes or child elements of its own.
 */
using System;
using System.Xml;
using System.Collections.Generic;

public class SceneField : StateContainer {
    public static Icon ICON = null;
    public const string ELEMENT_NAME = "SceneLayerField";
    
    //
    //  Imports
    //

    public override bool _ImportAttributes(Dictionary<string, string> attributes) {
        return base._ImportAttributes(attributes);
    }

    public override bool _Import(XmlTextReader reader) {
        return base._Import(reader);
    }

    //
    // These methods override ProjectComponent.
    // 
    public override string Type() {
        return ELEMENT_NAME;
    }
}
