using System;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;

/// A HoleGraphic is a LocationLayerGraphic representing a gap 
/// in a SceneLocationLayers's graphic layer, once for revealing 
/// layers behind the graphics.
public class HoleGraphic : LocationLayerGraphic
{
    //------------------------------------------------------------
    // Class static methods

    // Return the icon associated with this type of object.
    public static Icon ICON = null;

    //- READ FROM XML

    // name of the xml element associated with this type of object
    public const string ELEMENT_NAME = "HoleGraphic";

    // keys into XMLNode.attr hashtable
    private const string ATTR_MASK_GRAPHIC = "maskGraphic";
    /// <summary>
    /// Cards whose viewers may appear through the hole, but only when they are also among the
    /// captured viewers.
    /// </summary>
    private const string ATTR_SHOW_CARDS = "showCards";
    private const string ATTR_IS_DYNAMIC = "isDynamic";
    private const string ATTR_BLANK_FILL_STATES = "blankFillStates";

    // Names of child XML elements
    private const string FIELD_OPEN_PREDICATE = "openPredicate";

    private ReferenceList<SceneLayerState> m_blankFillStates;
    private Reference<LocationLayerGraphic> m_maskGraphic;
    private ReferenceList<Card> m_showCards;
    private bool m_isDynamic;
    private CompoundPredicate m_openPredicate;
    private CardViewer m_cardViewer;
    private awt_BufferedImage m_blankImage;
    private bool m_openPredicateIsSatisfied;
    /// <summary>
    /// One blank sprite shared by every hole and filled with the grid background colour.
    /// </summary>
    private static Sprite s_blankSprite;

    // Holes constructed off the main thread defer their sprite creation until RunDeferred.
    private static List<HoleGraphic> s_deferredHole = new List<HoleGraphic>();
    /// <summary>
    /// Guards s_deferredHole, which constructors on other threads add to while RunDeferred drains
    /// it.
    /// </summary>
    private static readonly UnityEngine.Object s_lock = new UnityEngine.Object();
    /// Default constructor.
    public HoleGraphic()
    {
        // If this is the main thread, then continue to construct this object.
        if ( Util.IsMainThread() )
        {
            CreateBlankSprite();
        }
        // Otherwise, defer creation of this object's graphics to a later time.
        else
        {
            lock( s_lock )
            {
                s_deferredHole.Add( this );
            }
        }
    }
    public override 
    bool _ImportAttributes(
        Dictionary<string, string>
        attributes )
    {
        bool result = base._ImportAttributes( attributes );

        _Component.GetAttribute<LocationLayerGraphic>( attributes, ATTR_MASK_GRAPHIC, this, out m_maskGraphic );
        
        result &= _Component.GetAttribute<Card>( attributes, ATTR_SHOW_CARDS, this, out m_showCards );
        result &= _Component.GetAttribute( attributes, ATTR_IS_DYNAMIC, out m_isDynamic );
        result &= _Component.GetAttribute<SceneLayerState>( attributes, ATTR_BLANK_FILL_STATES, this, out m_blankFillStates );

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
                        case FIELD_OPEN_PREDICATE:
                        {
                            List< CompoundPredicate > openPredicates =
                                ComponentList<CompoundPredicate>.Import( reader, null );
                            if ( openPredicates.Count > 0 )
                            {
                                setOpenPredicate( openPredicates[0] );
                                
                            }

                            result = true;
                            break;
                        }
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

    /// <summary>
    /// Must be called on the main thread; creates the sprites for every queued hole and empties the
    /// queue.
    /// </summary>
    public
    static
    void
    RunDeferred()
    {
        lock( s_lock )
        {
            foreach( HoleGraphic holeGraphic in s_deferredHole )
            {
                holeGraphic.CreateBlankSprite();
            }

            s_deferredHole.Clear();
        }
    }

    // Create the blank image.
    private
    void
    CreateBlankSprite()
    {
	    // Built once; later calls reuse the existing sprite.
	    if ( HoleGraphic.s_blankSprite == null )
	    {
	        Texture2D blankTexture = new Texture2D( 4, 4, TextureFormat.RGBA32, false );
	        blankTexture.name = "BlankImage";
	        for ( int x = 0; x < 4; ++x )
	        {
	            for ( int y = 0; y < 4; ++y )
	            {
                    blankTexture.SetPixel(x, y, PatchworkProject.GRID_BG_COLOR);
		        }
	        }
            blankTexture.Apply();
            HoleGraphic.s_blankSprite = Sprite.Create( blankTexture, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f), 100f );
        }
    }

    // Return the blank states list.
    public
    List<SceneLayerState>
    getBlankFillStates()
    {
        return m_blankFillStates.resolve();
    }

    // Set the associated card viewer for this object.
    // Should only set this if this object has the same SceneLayerState 
    // as the owning card
    public
    void
    setCardViewer( CardViewer cardViewer )
    {
        m_cardViewer = cardViewer;
    }


    // Fetch the mask graphic.
    public
    LocationLayerGraphic
    getMaskGraphic()
    {
        LocationLayerGraphic result = m_maskGraphic.resolve();
        
        // If the mask's parent is this object itself, then don't return anything.
        // This can happen through inheritance.
        if (this.Equals( result) )
        {
            return null;
        }

        return result;
    }

    /// Return the list of cards to show.
    public
    List<Card>
    getShowCards()
    {
        return this.m_showCards.resolve();
    }

    /// Return true if this hole is dynamic.
    public
    bool
    isDynamic()
    {
        return m_isDynamic;
    }

    /// Return true if this hole's graphic has changed.
    public
    bool
    isGraphicChanged()
    {
        // getUnderCardViewer dereferences m_cardViewer, so setCardViewer must have been called
        // before this.
        if ( this.getUnderCardViewer() == null ) return false;
        return this.getUnderCardViewer().isDisplayChanging();
    }

    /// Fetch the predicate associated with this object's "sealed" state.
    public 
    CompoundPredicate getOpenPredicate()
    {
        return m_openPredicate;
    }

    // Return true if this object is "sealed".
    // Meaning, it should draw an opaque image of its graphic.
    public 
    bool
    isSealed()
    {
        // The checks run in order: no viewer, closed predicate, blank-fill state, then, only with
        // no captured cards, a transition or the card standing at another location.
        if ( m_cardViewer == null )
        {
            return true;
        }

        if ( !m_openPredicateIsSatisfied )
        {
            return true;
        }
            
        SceneLocationLayer parentLayer = 
            this.getAncestorByType< SceneLocationLayer >();
        // Assumes the hole sits under a SceneLocationLayer; otherwise parentLayer is null and this
        // throws.
        SceneLayerState state = m_cardViewer.getCurrentState( parentLayer.getSceneLayer() );
        if ( this.getBlankFillStates().Contains( state ) )
        {
            return true;
        }

        if ( this.getCapturedCardViewers().Count == 0 )
        {
            if ( m_cardViewer.isInTransition() )
            {
                return true; 
            }
            
            // The location check applies only when no open predicate is set; an explicit predicate
            // replaces it.
            if ( this.getOpenPredicate() == null )
            {
                SceneLocation location = this.getAncestorByType<SceneLocation>();
                if ( !object.Equals(
                        location, 
                        m_cardViewer.getCurrentLocation() ) )
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Update this object.
    public 
    bool update( PredicateEvaluator evaluator )
    {
        Predicate openPredicate = this.getOpenPredicate();
        // With no open predicate the hole counts as open.
        bool newValue = true;
        if ( openPredicate != null )
        {
            newValue = evaluator.isSatisfied( openPredicate );
        }

        if ( newValue != m_openPredicateIsSatisfied )
        {
            m_openPredicateIsSatisfied = newValue;
            return true;
        }

        return false;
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
    awt_AlphaComposite getAlphaComposite()
    {
        // An open hole with nothing beneath it erases the destination, cutting through to lower
        // layers.
        if ( !this.isSealed() && this.getUnderCardViewer() == null ) return awt_AlphaComposite.DstOut;
        return base.getAlphaComposite();
    }
    
    public override 
    int _getDurationInMillis()
    {
        return 0;
    }
    
    public override
    bool canSetMarginsRegion()
    {
        return false;
    }

    public override
    Rectangle4d getMarginsRegion()
    {
        LocationLayerGraphic maskGraphic = getMaskGraphic();
        if ( maskGraphic != null )
        {
            return maskGraphic.getMarginsRegion();
        }

        return Rectangle4d.UNIT_RECTANGLE;
    }

	private
    CardViewer
    getUnderCardViewer()
    {
        // Requires m_cardViewer to be set; a null viewer throws here.
        GridViewerPanel gridViewer = m_cardViewer.getGridViewerPanel();

        Card card = this.getAncestorByType<Card>();
        
        List<CardViewer> chosenCardViewers = this.getCapturedCardViewers();
        
        List<Card> showCards = this.getShowCards();


        // First, if there are showCards defined, show the one (if any) that matches
        // one that is already referenced in chosenCardViewers.
        if ( showCards.Count > 0 )
        {
    	    foreach( Card showCard in showCards )
    	    {
    	    	CardViewer chosenViewer = gridViewer.getCardViewer( showCard );
    	    	
    	    	// If the chosenCardViewers contains this card's viewer, then show it.
    	    	if ( chosenCardViewers.Contains( chosenViewer ) )
    	    	{
    	    		return chosenViewer;
    	    	}
    	    }
    	    
    	    return null;
        }

        // Otherwise, show the thing captured.
        if ( chosenCardViewers.Count > 0 )
        {
            return chosenCardViewers[0];
        }

        // Otherwise, show the card UNDER this one.
        // We can use the card-based methods because we need to know the relative
        // sort order for the card to choose which one will be underneath.
        Card underCard = gridViewer.getUnderCard( card );
        if ( underCard != null )
        {
            return gridViewer.getCardViewer( underCard );
        }

        return null;
    }

    private
    List< CardViewer > getCapturedCardViewers()
    {
        List< CardViewer > chosenCardViewers = new List< CardViewer >();
        
        SceneLocation location = 
            this.getAncestorByType< SceneLocation >();
        GridViewerPanel gridViewer = m_cardViewer.getGridViewerPanel();

        // First try the explicit captures, since those take the highest 
        // priority.
        chosenCardViewers.AddRange( m_cardViewer.getUnderCapturedCards() );

        // Next try the implicit captures.
        foreach( CardLink link in location.getCardLinks() )
        {
            if ( link.isOriginating() )
            {
                Card capturedCard = link.getOtherCard();
                if ( capturedCard != null )
                {
                    CardViewer capturedViewer = gridViewer.getCardViewer( capturedCard );
                    // Only linked cards out of play and not already captured elsewhere count as
                    // implicit captures.
                    if ( !capturedViewer.isInPlay()
                        && !gridViewer.isCaptured( capturedCard ) )
                    {
                        if ( LOGGER.isDebugEnabled() )
                        {
                            LOGGER.debug( getIDPath( 1 ) + " adding implicit capture card: " + capturedCard.getID() );
                        }

                        chosenCardViewers.Add( capturedViewer );
                    }
                }
            }
        }

        return chosenCardViewers;
    }
    
    private awt_BufferedImage getBlankImage()
    {
        if ( m_blankImage == null )
        {
            // Create the blank image.
            m_blankImage = new awt_BufferedImage();
        }
        return m_blankImage;
    }

    // Set the open predicate.
    private void setOpenPredicate( CompoundPredicate predicate )
    {
        m_openPredicate = predicate;
        if ( m_openPredicate != null ) 
        {
            registerChild( predicate );
        }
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
        LocationLayerGraphic maskGraphic = getMaskGraphic();

        // If we aren't masked by anything, then give the image for this object.
        if ( maskGraphic == null )
        {
            return GetUnmaskedGraphics( elapsedFraction, gridCoords, mat );
        }

        List<
            ActiveGraphicImage
        >
        result = maskGraphic.GetGraphics( elapsedFraction, gridCoords, mat, true );

        if ( result.Count > 0 )
        {
            // Only the first mask image is marked as the hole and carries the revealed graphics;
            // other mask images draw as returned.
            result[0].m_hole = true;
            
            // The children must be stored in the holder since the holed underlayers
            // are actually displayed in the mask by the renderer.
            result[0].m_children = 
                this.GetUnmaskedGraphics( 
                    elapsedFraction, 
                    gridCoords, 
                    mat * result[0].m_matrix.inverse );

            return result;
        }

        // An empty mask leaves the hole drawn unmasked.
        return GetUnmaskedGraphics( elapsedFraction, gridCoords, mat );
    }
    
    private 
    List< ActiveGraphicImage >
    GetBlankGraphic( Matrix4x4 mat )
    {
        ActiveGraphicImage image = ActiveGraphicImage.Get();
        image.m_alpha = 1;
        // Blank fill covers a full card, so aspect is the card's width over its height.
        image.m_apparentSize = PatchworkProject.CARD_DIMENSION;
        image.m_aspect = PatchworkProject.CARD_DIMENSION.x / PatchworkProject.CARD_DIMENSION.y;
        image.m_matrix = mat;
        image.m_sprite = s_blankSprite;

        return new List<ActiveGraphicImage>(
            new ActiveGraphicImage[]{image}
            );
    }
    
    private 
    List< ActiveGraphicImage >
    GetUnmaskedGraphics(
        float elapsedFraction,
        GridCoords gridCoords,
        Matrix4x4 mat )
    {

        if ( m_cardViewer == null )
        {
            if ( LOGGER.isDebugEnabled() )
            {
                LOGGER.debug( this.getAncestorByType<Card>() + ": " + getIDPath( 1 ) + " has no viewer." );
            }
            return ActiveGraphicImage.GetList();
        }
        
        if ( isSealed() )
        {
            if ( LOGGER.isDebugEnabled() )
            {
                LOGGER.debug( this.getAncestorByType<Card>() + ": " + getIDPath( 1 ) + " is sealed." );
            }
            return GetBlankGraphic( mat );
        }
        
        CardViewer underCardViewer = this.getUnderCardViewer();

        if ( underCardViewer != null )
        {
            // An under-card with nothing to draw yields an empty list, not the blank fill.
            List< ActiveGraphicImage > displayList = underCardViewer.GetGraphics( mat );
            if ( displayList.Count > 0 )
            {
                return displayList;
            }
        }

        return ActiveGraphicImage.GetList();
    }

    private static Logger LOGGER = Logger.getLogger(typeof(HoleGraphic));
}
