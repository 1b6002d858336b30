/*
 * Draws one target graphic shifted by offsets that depend on predicates. Offsets from the
 * "offsetValues" attribute are paired by position with predicates from the "predicates" element.
 * update adds up the offsets whose predicates hold, marks the target visible when any holds and
 * returns true when either changed. GetGraphicsImpl scales that sum by the card width and height,
 * adds it to the matrix translation and draws the target, drawing nothing while not visible;
 * animation, emptiness and duration are taken from the target.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// A ConditionalOffsetGraphic is a type of LocationLayerGraphic that offsets
/// a target LocationLayerGraphic based on conditionals.
public class ConditionalOffsetGraphic : LocationLayerGraphic
{
    // name of the xml element associated with this type of object
    public const string ELEMENT_NAME = "ConditionalOffsetGraphic";

    // keys into XMLNode.attr hashtable
    private const string ATTR_TARGET_GRAPHIC = "targetGraphic";
    /// <summary>
    /// The attribute holds a list of Vector2 values separated by ";".
    /// </summary>
    private const string ATTR_OFFSET_VALUES = "offsetValues";

    // Names of child XML elements
    private const string FIELD_PREDICATES = "predicates";
    
    /// <summary>
    /// Optional: its import status is not combined into the result.
    /// </summary>
    private Reference<LocationLayerGraphic> m_targetGraphic;

    // Evaluation State
    private List<Vector2> m_offsetValues;
    /// <summary>
    /// Stays null until a "predicates" element is read; getEntries then yields no entries.
    /// </summary>
    private List<Predicate> m_predicates;
    /// <summary>
    /// Result of the last update; starts false, so the target is hidden until a predicate holds.
    /// </summary>
    private bool m_visible;
    /// <summary>
    /// Sum of satisfied offsets from the last update, in card-size units.
    /// </summary>
    private Vector2 currentOffset = Vector2.zero;

    public ConditionalOffsetGraphic()
    {
    }
    public override 
    bool _ImportAttributes(
        Dictionary<string, string>
        attributes )
    {
        bool result = base._ImportAttributes( attributes );
        
        _Component.GetAttribute<LocationLayerGraphic>( attributes, ATTR_TARGET_GRAPHIC, this, out m_targetGraphic );
        Vector2[] offsetValues;
        // A missing attribute leaves offsetValues null and fails the import with no offsets.
        result &= _Component.GetAttribute( attributes, ATTR_OFFSET_VALUES, out offsetValues, ";" );
        // Copied into a list, which is empty when the attribute gave no values.
        this.m_offsetValues = ( offsetValues != null ) ? new List<Vector2>( offsetValues ) : new List<Vector2>();

        return result;
    }
    /// _import reads from a stream (file/memory) and initializes itself,
    /// returning 'true' on success and 'false' on failure.
    public override 
    bool _Import( 
        XmlTextReader
        reader )
    {
        bool result = base._Import( reader );

        if ( !result )
        {
            switch ( reader.NodeType )
            {
                case XmlNodeType.Element :
                {
                    string name = reader.Name;

                    switch( name )
                    {
                        case FIELD_PREDICATES:
                            m_predicates = 
                                ComponentList<Predicate>.Import( 
                                    reader,
                                    Predicate.PredicateFactory);
                                    
                            RegisterChildren( m_predicates );
                            result = true;
                            break;
                    }
                    break;
                }

                default:
                    Debug.Log( "Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name );
                    result = false;
                    break;
            }
        }

        return result;
    }

    /// Return the type string.
    public override 
    string Type() 
    {
        return ELEMENT_NAME;
    }

    public LocationLayerGraphic getTargetGraphic()
    {
        return m_targetGraphic.resolve();
    }

    /// Fetch the graphic/predicate pairs.
    public 
    List<KeyValuePair<Vector2, Predicate>>
    getEntries()
    {
        List<KeyValuePair<Vector2, Predicate>> result = 
            new List<KeyValuePair<Vector2, Predicate>>();

        if ( m_predicates != null )
        {
            int i = 0;
            // Pairs run to the shorter list: three offsets with two predicates give two entries,
            // and the third offset is never used.
            foreach( Vector2 offsetValue in m_offsetValues )
            {
                if ( i >= m_predicates.Count ) break;
                result.Add( 
                    new KeyValuePair<Vector2, Predicate>(
                        offsetValue, 
                        m_predicates[i]) );
                ++i;
            }
        }

        return result;
    }
    /// Update this object using the given evaluator.
    public 
    bool update( PredicateEvaluator evaluator )
    {
        Vector2 newOffset = Vector2.zero;
        bool newVisible = false;
        foreach( KeyValuePair<Vector2, Predicate> entry in getEntries() )
        {
            Vector2 offsetValue = entry.Key;

            if ( evaluator.isSatisfied( entry.Value ) )
            {
                // Satisfied offsets add: (0.5, 0) and (0, -0.25) both satisfied give (0.5, -0.25).
                newOffset = new Vector2( newOffset.x + offsetValue.x, newOffset.y + offsetValue.y );
                newVisible = true;
            }
        }

        // A change in either the summed offset or visibility reports a change.
        if ( newOffset != this.currentOffset || newVisible != this.m_visible )
        {
            this.currentOffset = newOffset;
            this.m_visible = newVisible;
            return true;
        }

        return false;
    }

    //------------------------------------------------------------
    // LocationLayerGraphic interface
    public override 
    bool isAnimated()
    {
        LocationLayerGraphic graphic = getTargetGraphic();
        if ( graphic != null ) 
        {
            return graphic.isAnimated();
        }

        return false;
    }

    public override 
    bool isEmpty()
    {
        LocationLayerGraphic graphic = getTargetGraphic();
        if ( graphic != null ) 
        {
            return graphic.isEmpty();
        }

        // Without a target this graphic is reported as not empty.
        return false;
    }
            
    public override 
    int _getDurationInMillis()
    {
        LocationLayerGraphic graphic = getTargetGraphic();
        if ( graphic != null )
        {
            return graphic.getDurationInMillis();
        }

        return 0;
    }

    protected override
    List<
        ActiveGraphicImage
    >
    GetGraphicsImpl(
        float elapsedFraction,
        bool doScale,
        GridCoords gridCoords,
        Matrix4x4 mat )
    {
        LocationLayerGraphic graphic = m_targetGraphic.resolve();
        if ( graphic != null && m_visible )
        {
            // Offsets are fractions of the card size: x = 0.5 adds half the card width to the
            // translation. Matrix4x4 is a struct, so only this local copy moves.
            mat.m03 += currentOffset.x * (float)PatchworkProject.CARD_RECT.getWidth();
            mat.m13 += currentOffset.y * (float)PatchworkProject.CARD_RECT.getHeight();
            return graphic.GetGraphics( elapsedFraction, gridCoords, mat, false );
        }

        // With no target, or while not visible, an empty list is returned.
        return ActiveGraphicImage.GetList();
    }
}
