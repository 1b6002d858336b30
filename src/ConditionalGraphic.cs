/*
 * Composites child graphics, each paired by position with a CompoundPredicate, and decides which
 * of them to draw. update runs every pair's predicate through a PredicateEvaluator, rebuilds
 * m_enabledGraphics and reports whether the pattern of matches changed. Drawing and alpha
 * composite then pick from that enabled list, either through the script's chooseConditionalGraphic
 * or by the evaluation mode, so nothing is drawn until update has enabled something. Children and
 * mode come from XML attributes and predicates from a child "predicates" element; a resolvable
 * instanceOfGraphic makes getGraphics borrow that graphic's pairs instead.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// A ConditionalGraphic is a type of LocationLayerGraphic that composites together
/// LocationLayerGraphics based on conditionals.
public class ConditionalGraphic : LocationLayerGraphic
{
    /// An action to take when multiple conditionals succeed.
    public enum EvaluationMode
    {
        // Match the first conditional.
        MATCH_FIRST,
        // Display all matched conditionals.
        MATCH_ALL
    }

    // name of the xml element associated with this type of object
    public const string ELEMENT_NAME = "ConditionalGraphic";

    // keys into XMLNode.attr hashtable
    private const string ATTR_GRAPHICS = "graphics";
    private const string ATTR_EVALUATION_MODE = "evaluationMode";
    private const string ATTR_SCRIPT = "script";
    private const string ATTR_INSTANCE_OF_GRAPHIC = "instanceOfGraphic";

    // Names of child XML elements
    private const string FIELD_PREDICATES = "predicates";
    
    /// <summary>
    /// Optional; when it resolves to a script with a ScriptObject, that object picks the graphic to
    /// show and the evaluation mode is ignored.
    /// </summary>
    private Reference<Script> m_script;

    /// <summary>
    /// Only getGraphics, and so update and getMarginsRegion, follow this reference; getPredicate,
    /// getGraphicCount and getComponentGraphics still read this object's own lists.
    /// </summary>
    private Reference<ConditionalGraphic> m_instanceOfGraphic;

    // Graphic children.
    private 
    ReferenceList<LocationLayerGraphic>
    m_graphics;

    // Predicates children.
    private 
    List<CompoundPredicate>
    m_predicates;

    /// <summary>
    /// MATCH_FIRST draws only the first enabled child; MATCH_ALL draws every enabled child.
    /// </summary>
    private 
    ConditionalGraphic.EvaluationMode
    m_evaluationMode;

    // Evaluation State
    private 
    List<LocationLayerGraphic>
    m_enabledGraphics;

    /// <summary>
    /// Bit i is set when the i-th evaluated predicate was satisfied at the last update that
    /// reported a change; it is kept only for comparison with the next result.
    /// </summary>
    private 
    BitSet
    m_predicateResults;

    /// Default constructor.
    public ConditionalGraphic()
    {
        // Both lists start empty so getGraphicCount and chooseGraphics work before any import or
        // update; m_graphics and m_script are filled only by _ImportAttributes.
        m_predicates = new List<CompoundPredicate>();
        m_enabledGraphics = new List<LocationLayerGraphic>();
    }
    public override 
    bool _ImportAttributes(
        Dictionary<string, string>
        attributes )
    {
        bool result = base._ImportAttributes( attributes );
        
        // Graphics and evaluation mode feed the returned status, so a failure on either fails the
        // import.
        result &= _Component.GetAttribute<LocationLayerGraphic>( attributes, ATTR_GRAPHICS, this, out m_graphics );
        result &= _Component.GetAttribute<ConditionalGraphic.EvaluationMode>( attributes, ATTR_EVALUATION_MODE, out m_evaluationMode );

        // Script and instance reference are optional: their status is not combined into the
        // result.
        _Component.GetAttribute<Script>( attributes, ATTR_SCRIPT, this, out m_script );
        _Component.GetAttribute<ConditionalGraphic>( attributes, ATTR_INSTANCE_OF_GRAPHIC, this, out m_instanceOfGraphic );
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

        // Only nodes the base class did not consume are handled here; an element with any other
        // name leaves result false.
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
                            // Replaces the whole predicate list, which getGraphics pairs by index
                            // with the resolved graphics.
                            m_predicates = 
                                ComponentList<CompoundPredicate>.Import( reader, null );

                            RegisterChildren( m_predicates );
                            result = true;
                            break;
                    }
                    break;
                }

                // Any non-element node the base rejected is logged and reported as a failure.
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

    /// Fetch the graphic/predicate pairs.
    public 
    List<KeyValuePair<LocationLayerGraphic, Predicate>>
    getGraphics()
    {
        // If the instance graphic is not null, fetch the graphic/predicate pairs
        // from that object instead.
        ConditionalGraphic instance = this.getInstanceOfGraphic();
        if ( instance != null )
        {
            return instance.getGraphics();
        }

        List<KeyValuePair<LocationLayerGraphic, Predicate>> result = 
            new List<KeyValuePair<LocationLayerGraphic, Predicate>>();

        // Otherwise, fetch the graphic/predicate pairs from this object's structures.
        List<LocationLayerGraphic> graphics = m_graphics.resolve();
        // The i-th resolved graphic is paired with the i-th predicate, so m_predicates must hold
        // at least as many entries as the graphics list and keep the same order.
        int i = 0;
        foreach( LocationLayerGraphic graphic in graphics )
        {
            result.Add( 
                new KeyValuePair<LocationLayerGraphic, Predicate>(
                    graphic, 
                    m_predicates[i]) );
            ++i;
        }

        return result;
    }

    /// Return the total count of child graphics.
    public 
    int getGraphicCount()
    {
        // Counted from the predicates, not from the resolved graphics.
        return m_predicates.Count;
    }

    /// Update this object using the given evaluator.
    public 
    bool update( PredicateEvaluator evaluator )
    {
        // Cleared first so the enabled list reflects only this evaluation.
        m_enabledGraphics.Clear();

        // A fresh bit set per call, so a previous result is never modified in place.
        BitSet curResults = new BitSet( m_predicates.Count );

        int i = 0;
        foreach( KeyValuePair<LocationLayerGraphic, Predicate> entry in getGraphics() )
        {
            LocationLayerGraphic graphic = entry.Key;
            // An unresolved child is skipped without evaluating its predicate and is never
            // enabled.
            if ( graphic == null ) continue;           
            bool satisfied = evaluator.isSatisfied( entry.Value );

            if ( satisfied )
            {
                // For example, with three pairs where only the second predicate holds, bit 1 is
                // set and m_enabledGraphics holds just the second graphic.
                curResults.set(i);
                m_enabledGraphics.Add( graphic );
            }

            ++i;
        }

        // Returns true only when the set of satisfied positions differs from the stored one; an
        // unchanged pattern returns false and keeps the old bits.
        if ( !curResults.Equals( m_predicateResults ) )
        {
            m_predicateResults = curResults;
            return true;
        }

        return false;
    }

    /// Return the CompoundPredicate associated with the given ConditionalGraphic.
    public 
    CompoundPredicate
    getPredicate( LocationLayerGraphic graphic )
    {
        List<LocationLayerGraphic> graphics = m_graphics.resolve();
        // Index into this object's own graphics; a graphic that is not a child returns null.
        int index = graphics.IndexOf( graphic );
        if ( index >= 0 )
        {
            return m_predicates[index];
        }

        return null;
    }

    /// Return the evaluation mode for this object.
    public 
    EvaluationMode getEvaluationMode()
    {
        return this.m_evaluationMode;
    }

    /// Return the script used by this graphic, else null.
    public 
    Script
    getScript()
    {
        return this.m_script.resolve();
    }

    /// Return the ScriptObject used by this graphic, else null.
    public 
    ScriptObject
    getScriptObject()
    {
        Script script = getScript();
        // A missing script and a script without a ScriptObject both give null.
        if ( script == null ) return null;

        return script.getScriptObject();
    }

    /// Return the root graphic for this one, else null.
    public 
    ConditionalGraphic getInstanceOfGraphic()
    {
        return m_instanceOfGraphic.resolve();
    }

    //------------------------------------------------------------
    // LocationLayerGraphic interface
    public override 
    bool isAnimated()
    {
        return false;
    }

    public override 
    bool isEmpty()
    {
        return false;
    }
            
    public override 
    int _getDurationInMillis()
    {
        return 0;
    }

    public override
    awt_AlphaComposite getAlphaComposite()
    {
        List<LocationLayerGraphic> chosen = chooseGraphics();
        // Only a single chosen graphic lends its composite; zero or several chosen graphics fall
        // back to the base composite.
        if ( chosen.Count == 1 )
        {
            return chosen[0].getAlphaComposite();
        }

        return base.getAlphaComposite();
    }

    public override 
    FixedCapacityList< LocationLayerGraphic >
    getComponentGraphics(
        FixedCapacityList< LocationLayerGraphic >
        result )
    {
        // Adds itself before its children, then recurses into each resolved child in order,
        // skipping nulls.
        result.Add( this );

        foreach( LocationLayerGraphic graphic in 
            m_graphics.resolve() )
        {
            if ( graphic != null )
                graphic.getComponentGraphics( result );
        }

        return result;
    }

    public override
    bool canSetMarginsRegion()
    {
        return false;
    }

    public override
    Rectangle4d getMarginsRegion()
    {
        // Uses the first pair's graphic only; with no pairs the unit rectangle is returned.
        foreach( KeyValuePair<LocationLayerGraphic,Predicate> entry in getGraphics() )
        {
            return entry.Key.getMarginsRegion();
        }

        return Rectangle4d.UNIT_RECTANGLE;
    }

    // Choose the graphics to show based on the script.
    private
    List<LocationLayerGraphic>
    chooseGraphics()
    {
        ScriptObject script = this.getScriptObject();
        // A script decides alone: the result holds at most its one chosen graphic, and an empty
        // list when it chooses none.
        if ( script != null )
        {
            LocationLayerGraphic chosen = 
                script.chooseConditionalGraphic( this, m_enabledGraphics );

            List<LocationLayerGraphic> result = new List<LocationLayerGraphic>();
            if ( chosen != null )
            {
                result.Add( chosen );
            }

            return result;
        }

        LocationLayerGraphic graphic = 
            ( m_enabledGraphics.Count > 0 )
            ? m_enabledGraphics[0]
            : null;

        // Without a script, MATCH_FIRST yields at most the first enabled child in child order.
        if ( this.getEvaluationMode() == ConditionalGraphic.EvaluationMode.MATCH_FIRST )
        {
            List<LocationLayerGraphic> result = new List<LocationLayerGraphic>();
            if ( graphic != null )
            {
                result.Add( graphic );
            }

            return result;
        }

        // MATCH_ALL returns the enabled field list itself, so callers see it change on the next
        // update.
        return m_enabledGraphics;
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
        List<
            ActiveGraphicImage
        >
        result = new List< ActiveGraphicImage >();

        // Nothing enabled means nothing drawn, and the script is not consulted.
        if ( m_enabledGraphics.Count == 0 )
        {
            return result;
        }

        // Each chosen child's images are appended in the order chooseGraphics returns them.
        List<LocationLayerGraphic> chosen = chooseGraphics();

        foreach( LocationLayerGraphic graphic in chosen )
        {
            result.AddRange(
                graphic.GetGraphics( elapsedFraction, gridCoords, mat, true ) );
        }

        return result;
    }
}
