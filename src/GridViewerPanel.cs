using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Facebook.Unity;

/// <summary>
/// Main panel of the GridViewer. This contains the GridPainter.
/// </summary>
public class GridViewerPanel : TargetablePanel<ProjectComponent>
{
    private static GridViewerPanel s_theGridViewerPanel;

    /// <summary>
    /// Cursor used when dragging
    /// </summary>
    public static Startup.CURSOR WAIT_CURSOR = Startup.CURSOR.WAIT;
    public static Startup.CURSOR MOVE_CURSOR_CUSTOM = Startup.CURSOR.MOVE;
    public static Startup.CURSOR HOTSPOT_CURSOR_CUSTOM = Startup.CURSOR.HOTSPOT;

    /// <summary>
    /// Enumerates the things that may be painted onto a layer. The layers are layed out top to bottom in
    /// order of ordinal values.
    /// </summary>
    public enum SoundLayer
    {
        SCORE, AMBIENT, SFX
    }

    /// <summary>
    /// Defines the different card animations
    /// </summary>
    public enum CardAnimationType
    {
        DROP, BOUNCE, SHUFFLE, PROLOGUE_TRANSITION, EPILOGUE_TRANSITION, NEW_GAME
    }

    /// <summary>
    /// The phases of the story told by the project
    /// </summary>
    public enum StoryPhase
    {
        PROLOGUE, CHAPTERS, EPILOGUE, ENDING
    }

    /// <summary>
    /// Logger for this class
    /// </summary>
    private static Logger LOGGER = Logger.getLogger(typeof(GridViewerPanel));

    /// <summary>
    /// Duration of the prologue transition in milliseconds
    /// </summary>
    public const long PROLOGUE_ANIM_DURATION = 2000;

    /// <summary>
    /// Duration of the margin fade in/out in milliseconds
    /// </summary>
    public const long MARGIN_ANIM_DURATION = 2000;

    /// <summary>
    /// Duration of the epilogue transition in milliseconds
    /// </summary>
    public const long EPILOGUE_ANIM_DURATION = 3000;

    /// <summary>
    /// Duration of the card bounce animation in milliseconds
    /// </summary>
    public const long BOUNCE_ANIM_DURATION = 200;

    /// <summary>
    /// The minimum duration of the drop animation in milliseconds
    /// </summary>
    public const int DROP_ANIM_MIN_DURATION = 100;

    /// <summary>
    /// The maximum duration of the drop animation in milliseconds
    /// </summary>
    public const int DROP_ANIM_MAX_DURATION = 350;

    /// <summary>
    /// The duration of the win screen transition in milliseconds
    /// </summary>
    public const long WIN_SCREEN_TRANSITION_DURATION = 1600;

    /// <summary>
    /// When the grid is in the prologue phase, cards are lifted from the top edge of the grid
    /// until this fraction is complete, after which the grid is rearranged.
    /// </summary>
    public const float PROLOGUE_LIFT_END = 0.2f;

    /// <summary>
    /// When the grid is in the prologue phase, cards are dropped from the bottome of the gridue
    /// starting at this fraction, after the grid is rearranged.
    /// </summary>
    public const float PROLOGUE_DROP_START = 0.6f;

    /// <summary>
    /// When the grid is in the epilogue phase, cards are lifted from their cells
    /// until this fraction is complete, after which the grid is rearranged.
    /// </summary>
    public const float EPILOGUE_LIFT_END = 0.4f;

    /// <summary>
    /// When the grid is in the epilogue phase, cards are dropped from the bottome of the gridue
    /// starting at this fraction, after the grid is rearranged.
    /// </summary>
    public const float EPILOGUE_DROP_START = 0.6f;

    /// <summary>
    /// The number of milliseconds per simulation tick
    /// </summary>
    public const int MILLIS_PER_TICK = 20;

    public const int MAX_RECORD_FRAMES = 2000;
    public const int RECORD_FRAME_STEP = 2;

    private static int s_maxBackups = 10;

    /// <summary>
    /// Dimensions of the card
    /// </summary>
    private Vector2 m_cardSize;

    /// <summary>
    /// The grid of cards being displayed
    /// </summary>
    private PlayingGrid m_playingGrid;

    /// <summary>
    /// Calculates apparent coordinates of cards during their transitions from one coordinates
    /// to another
    /// </summary>
    private PlayingGridLayout m_layout;

    /// <summary>
    /// Renders the contents of the grid
    /// </summary>
    private PlayingGridPainter m_gridPainter;

    /// <summary>
    /// Renders the card stacking direction icons (up/down/left/right) during a card drag
    /// </summary>
    private PointerInputPainter m_pointerInputPainter;

    /// <summary>
    /// Renders the project title image during loading
    /// </summary>
    private LoadingProgressPainter m_loadingProgressPainter;

    /// <summary>
    /// Handles drag and drop operations of the cards
    /// </summary>
    private CardDragHandler m_dragDropHandler;

    /// <summary>
    /// Manages the state of each card in the project in response to the user input history
    /// </summary>
    private CardStateManager m_cardStateManager;

    /// <summary>
    /// Checks the states of milestones every simulation tick and plays soundtrack entries
    /// when milestones are reached
    /// </summary>
    private MilestoneManager m_milestoneManager;

    /// <summary>
    /// Controls the playback of audio, animations, etc.
    /// </summary>
    private SimulationClock m_simulationClock;

    /// <summary>
    /// Entity responsible for playing audio from the project's soundtrack
    /// </summary>
    private LayeredAudioPlayer m_audioPlayer;

    /// <summary>
    /// Manages the project's soundtrack
    /// </summary>
    private SoundtrackManager m_soundtrackManager;

    /// <summary>
    /// Animation that cycles to show the user how to interact with the cards
    /// </summary>
    private InstructionAnimation m_instructionAnimation;

    /// <summary>
    /// Is the simulation paused?
    /// </summary>
    private bool m_isPaused;

    /// <summary>
    /// Is the viewer recording frames to disk?
    /// </summary>
    private bool m_isRecordingToDisk;

    /// <summary>
    /// The tick at which recording was started
    /// </summary>
    private int m_recordStartTicks;

    /// <summary>
    /// The device that tracks click/drag input
    /// </summary>
    private PatchworkInputDevice m_pointerInputDevice;

    /// <summary>
    /// The project being displayed by this viewer
    /// </summary>
    private PatchworkProject m_project;

    /// <summary>
    /// The set of CardViewer.Options that are enabled by default in newly-created CardViewers
    /// </summary>
    private HashSet<CardViewer.Option> m_enabledCardViewerOptions;

    /// <summary>
    /// The default method of hotspot visualization
    /// </summary>
    private CardViewerPanel.HotspotDisplayMode m_hotspotDisplayMode;

    /// <summary>
    /// For each card in the project, a CardViewer for the card
    /// </summary>
    private Dictionary<Card, CardViewer> m_cardViewers;

    /// <summary>
    /// Listens to the state of this panel for updates
    /// </summary>
    private List<GridViewerListener> m_listeners;

    /// <summary>
    /// CardViewers are removed into animations until they are complete,
    /// after which the card viewer is placed back onto the grid
    /// </summary>
    private List<CardFlightAnimation> m_cardFlightAnimations;

    /// <summary>
    /// The CardViewer currently being displayed in the editor panel, or
    /// null if there isn't one.
    /// </summary>
    private CardViewer m_selectedCardViewer;

    /// <summary>
    /// The grid coordinates defining the next position a card will be placed when
    /// it is selected from its thumbnail on the left edge of the GridViewer
    /// </summary>
    private GridCoords m_selectedGridCoords;

    /// <summary>
    /// The animation state of the grid at the start of the project/end of the project
    /// </summary>
    private GridInitAnimation m_gridInitAnimation;

    /// <summary>
    /// The state of the transition from showing the margin graphics to showing the default margin
    /// graphics
    /// </summary>
    private MarginFadeAnimation marginFadeAnimation;

    /// <summary>
    /// The state of the win screen transition
    /// </summary>
    private WinScreenTransitionAnimation m_winScreenTransitionAnimation;

    /// <summary>
    /// Renders the win screen
    /// </summary>
    private WinScreenPainter m_winScreenPainter = new WinScreenPainter();

    /// <summary>
    /// The location of the left-click or drag currently associated with a drag on the grid, or
    /// Point.INVALID if there is no click/drag on the grid.
    /// </summary>
    private Vector2 m_mouseCurrentLocation;

    /// <summary>
    /// The card being dragged by the mouse, or null if none is being dragged.
    /// </summary>
    private CardViewer m_draggingCard;

    /// <summary>
    /// If a card is being bounced, this is the card. Otherwise, null
    /// </summary>
    private CardViewer m_bouncingCard;

    /// <summary>
    /// The coordinates of the card that was last bounced
    /// </summary>
    private GridCoords m_lastBounceCoords;

	private List<CardViewer> m_zoomed = new List<CardViewer>();
	private GridCoords m_zoomCoords = GridCoords.INVALID;

    private Vector2 m_currentCircleCenter;

    /// <summary>
    /// The card currently under the mouse pointer, or null if there is none.
    /// </summary>
    private CardViewer m_mouseOverCard;

    /// <summary>
    /// The grid coordinates of the card currently under the mouse pointer, or GridCoords.INVALID if
    /// there is none.
    /// </summary>
    private GridCoords m_mouseOverCoords;

    /// <summary>
    /// The current phase in the story being told by the storm project
    /// </summary>
    private StoryPhase m_storyPhase;

    /// <summary>
    /// The graphics currently displayed in the margins of the grid as the result of a predicate
    /// having been fired
    /// </summary>
    private MarginGraphics activeMarginGraphics;

    private PointerInputListener m_pointerInputListener;

    /// <summary>
    /// Listens to each CardViewer
    /// </summary>
    private CardViewerListener m_cardListener;

    private int m_needSave;
    private int m_lastTapFrame;
    private bool m_delayChapterPhase;

    private int m_restartFrame;

    // Constructor, etc.

    /// <summary>
    /// Constructor.
    /// </summary>
    public GridViewerPanel()
    {
        // NaN marks that no circle gesture is active.
        m_currentCircleCenter = new Vector2(float.NaN, float.NaN);
        s_theGridViewerPanel = this;
    }
    
    public void SetGridViewerPanel(Vector2 cardSize)
    {
        // Disable the transparent layer that is automatically added to the opaque component
        var grid_image = gameObject.GetComponent<UnityEngine.UI.Image>();
        if( grid_image )
        {
            grid_image.enabled = false;
        }

        // Set our rectangle to fill our parent.  We are now decoupled from card size and design size.
        RectTransform grid_rect = GetRectTransform();
        grid_rect.anchorMin = Vector2.zero;
        grid_rect.anchorMax = new Vector2(1,1);
        grid_rect.anchoredPosition3D = Vector3.zero;
        grid_rect.sizeDelta = Vector2.zero;

        m_cardSize = cardSize;
        m_storyPhase = StoryPhase.CHAPTERS;

        // Create loading progress painter and add it to the GridViewer
        m_loadingProgressPainter = new LoadingProgressPainter(gameObject);

        // Create the playing grid
        m_playingGrid = new PlayingGrid(2, 2);

        m_layout = new PlayingGridLayout(2, 2, cardSize);

        GameObject gridGo = new GameObject( typeof(PlayingGridPainter).ToString() );
        m_gridPainter = gridGo.AddComponent<PlayingGridPainter>();
        gridGo.transform.SetParent(gameObject.transform,false);
        // The painter must be first among the siblings so it draws beneath the card panels.
        gridGo.transform.SetAsFirstSibling();  // The first sibling is where our sibling index is drawn.
        RectTransform rt = gridGo.GetComponent<RectTransform>();
        if (rt != null) {
            rt.localScale = new Vector3(1, 1, 1);
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(0,0);
            rt.offsetMax = new Vector2(0,0);
        }

        m_gridPainter.Init(m_layout, this);
        // The ramp starts at PROLOGUE_LIFT_END, so the lift phase is excluded from the
        // interpolation.
        m_gridPainter.setInterpFunc( new RampInterpFunction(PROLOGUE_LIFT_END, 1));

        // Create the CardViewers
        m_cardViewers = new Dictionary<Card, CardViewer>();

        // Initially set the enabled options
        CardViewer.Option[] options = new CardViewer.Option[]
        {
            CardViewer.Option.SHOW_STACK_INDICATORS,
            CardViewer.Option.SHOW_JOIN_INDICATORS,
            CardViewer.Option.SHOW_SLIDE_INDICATORS
        };
        m_enabledCardViewerOptions = new HashSet<CardViewer.Option>(options);

        m_hotspotDisplayMode = CardViewerPanel.HotspotDisplayMode.BORDER;

        m_listeners = new List<GridViewerListener>();
        m_cardFlightAnimations = new List<CardFlightAnimation>();

        // Create the card state manager and pass it to the card action generator and CardViewerPanel
        m_cardStateManager = new CardStateManager(this);
        // States stay off until a project is set. setProject turns them on.
        m_cardStateManager.setEnabled(false);

        m_milestoneManager = new MilestoneManager(this);

        // Create the simulation clock
        m_simulationClock = new SimulationClock(MILLIS_PER_TICK);

        // Create the audio player
        m_audioPlayer = new LayeredAudioPlayer(m_simulationClock, "MAIN");
        if (PatchworkComposerProperties.AUDIO_ENABLED)
        {
            m_audioPlayer.start();
        }

        m_soundtrackManager = new SoundtrackManager(this);

        // Create the instruction animation
        m_instructionAnimation = new GridViewerPanel._InstructionAnimation(this);
        // The hint is bounded by cell (1,1), which exists only in the 2×2 layout.
        m_instructionAnimation.setBoundaryRect(m_layout.getGridCellBounds(this, new GridCoords(1, 1)));
        m_gridPainter.m_instructionAnimation = m_instructionAnimation;

        // Create the drag handler
        m_dragDropHandler = new CardDragHandler(this, CardViewer.MAX_SHADOW_HEIGHT);

        // Set the selected grid coords
        m_selectedGridCoords = new GridCoords(0, 0);

        m_simulationClock.addListener(new GridViewerPanel._SimulationClockListener(this));

        // Listen to pointer input events from the pointer input panel
        m_pointerInputListener = new GridViewerPanel._PointerInputListener(this);

        // Listen to card viewers
        m_cardListener = new GridViewerPanel._CardViewerListener(this);
    }

    public bool isPaused()
    {
        return m_isPaused;
    }

    /// <summary>
    /// Does nothing before a project is set. A drag in progress is dropped right away, so pausing,
    /// including the app going to the background, never leaves a card held with drag disabled.
    /// </summary>
    public void setPaused(bool isPaused)
    {
        if (m_project == null)
        {
			return;
		}

        if (m_isPaused != isPaused)
        {
            m_simulationClock.setPaused(isPaused);
            m_audioPlayer.setPaused(isPaused);
            m_isPaused = isPaused;

            // This method is also called when the app pauses/unpauses. If that happens right
            // when the user is dragging a card, there will be an imbalance between setDragEnabled(false)
            // and onMouseReleased()

            if (m_dragDropHandler.isDragInProgress())
            {
                Achievements.AddAction();
                dropCard(m_draggingCard, m_dragDropHandler.getDragCardBounds(), m_dragDropHandler.getDragStartGridCoords());
                Rumble.Light();
            }
            m_dragDropHandler.endDrag();
            m_draggingCard = null;
        }
    }

    /// <summary>
    /// Sets the device that reports on pointer input events, drags, and clicks. Passing null
    /// disconnects the current pointer input device.
    /// </summary>
    /// <param name="pointerInputDevice">New pointer input device, or null</param>
    public void setPointerInputDevice(PatchworkInputDevice pointerInputDevice)
    {
        if (m_pointerInputDevice != null)
        {
            m_pointerInputDevice.setTarget(null);
            m_pointerInputDevice.removeListener(m_pointerInputListener);
            PointerInputInstructionPainter instructionPainter = m_pointerInputDevice.getInstructionPainter();
            if (instructionPainter != null)
            {
                instructionPainter.setGridViewer(null);
            }
        }

        m_pointerInputDevice = pointerInputDevice;
        if (m_pointerInputDevice != null)
        {
            m_pointerInputDevice.setTarget(this);
            m_pointerInputDevice.addListener(m_pointerInputListener);

            // Set the hotspot display mode appropriate for the input device
            m_hotspotDisplayMode = (pointerInputDevice.getButtonActivationGesture() == _PointerInputDevice.Gesture.CLICK)
                ? CardViewerPanel.HotspotDisplayMode.COLOR : CardViewerPanel.HotspotDisplayMode.BORDER;
            foreach (CardViewer cardViewer in m_cardViewers.Values)
            {
                cardViewer.setHotspotDisplayMode(m_hotspotDisplayMode);
            }

            PointerInputInstructionPainter instructionPainter= m_pointerInputDevice.getInstructionPainter();
            if (instructionPainter != null)
            {
                instructionPainter.setGridViewer(this);
            }

            updateHotspotCenters();
        }
    }

    public Vector2 getCardSize()
    {
        return m_cardSize;
    }

    public PointerInputDevice getClickOrDragSensor()
    {
        return m_pointerInputDevice;
    }

    public SimulationClock getSimulationClock()
    {
        return m_simulationClock;
    }

    public CardViewer getSelectedCardViewer()
    {
        return m_selectedCardViewer;
    }

    public LayeredAudioPlayer getAudioPlayer()
    {
        return m_audioPlayer;
    }

    public PlayingGridLayout getPlayingGridLayout()
    {
        return m_layout;
    }

    public CardStateManager getCardStateManager()
    {
        return m_cardStateManager;
    }

    public MilestoneManager getMilestoneManager()
    {
        return m_milestoneManager;
    }

    public SoundtrackManager getSoundtrackManager()
    {
        return m_soundtrackManager;
    }

    /// <summary>
    /// Becomes the default for future viewers and is applied to existing ones. toggleOption, by
    /// contrast, flips each viewer and leaves the default unchanged.
    /// </summary>
    public void setOptionEnabled(CardViewer.Option option, bool enabled)
    {
        // Set as the default
        if (enabled)
        {
            m_enabledCardViewerOptions.Add(option);
        }
        else
        {
            m_enabledCardViewerOptions.Remove(option);
        }

        // Set for all CardViewers
        foreach (CardViewer cardViewer in m_cardViewers.Values)
        {
            cardViewer.setOptionEnabled(option, enabled);
        }

        // Releasing a card may bounce if
        //  1. The mouse position hasn't changed and
        //  2. Bouncing has become re-enabled
        updateCardBounce();
    }

    /// <summary>
    /// Flips each viewer's own setting, so viewers that differed stay different.
    /// </summary>
    public void toggleOption(CardViewer.Option option)
    {
        foreach (CardViewer cardViewer in m_cardViewers.Values)
        {
            bool enabled = cardViewer.isOptionEnabled(option);
            cardViewer.setOptionEnabled(option, !enabled);
        }
    }


    /// <summary>
    /// Viewers for the old project are deleted before the new ones are created. Card states stay
    /// disabled throughout, so state callbacks do not run against half-built viewers. The project
    /// must not be null: its win-screen images and milestone sequence are read without a null
    /// check.
    /// </summary>
    public void setProject(PatchworkProject project)
    {
        m_cardStateManager.setEnabled(false);
        m_audioPlayer.stopAllLayers();

        // Remove CardViewers
        if (m_project != null)
        {
            // deleteCard removes entries from m_cardViewers, so the loop iterates over the
            // project's card list and not over the dictionary.
            foreach (Card card in m_project.getCards())
            {
                deleteCard(card);
            }
            m_audioPlayer.stopAllLayers();
        }

        // Set project
        m_project = project;
        m_winScreenPainter.setOverlayImage(project.getFinalTransitionOverlayImage());
        m_winScreenPainter.setBackgroundTextureImage(project.getWinScreenTextureImage());
        m_winScreenPainter.setForegroundImage(project.getWinScreenForegroundImage());

        // Create CardViewers
        if (m_project != null)
        {
            UnityEngine.Debug.Log("Creating card viewers @" + Time.realtimeSinceStartup + "[" + m_project.getCards().Count + "]");
            foreach (Card card in m_project.getCards())
            {
                createCardViewer(card);
            }
            UnityEngine.Debug.Log("Preparing card viewers @" + Time.realtimeSinceStartup);
            // Viewers are prepared only after all of them exist, so preparation can refer to other
            // cards' viewers.
            foreach (CardViewer cardViewer in m_cardViewers.Values)
            {
                cardViewer.prepareForDisplay();
            }
        }

        UnityEngine.Debug.Log("Milestones @" + Time.realtimeSinceStartup);

        // Set the project in the card action generator. This will generate actions for any triggers
        // in the project.
        m_milestoneManager.setProject(project);

		MilestoneSequence sequence = m_project.getMilestoneSequence( "chapters" );
		Startup.SetMilestones(sequence);

        m_cardStateManager.setEnabled(true);
    }

    public PatchworkProject getProject()
    {
        return m_project;
    }

    public void setLoadingPercent(int percentComplete)
    {
        m_loadingProgressPainter.setPercentComplete(percentComplete);
    }

    public void setShowLoadingPercent(bool showLoadingPercent)
    {
        m_loadingProgressPainter.setVisible(showLoadingPercent);
    }

    public void setTitleImage(awt_BufferedImage titleImage)
    {
        m_loadingProgressPainter.setTitleImage(titleImage);
    }

    public StoryPhase getStoryPhase()
    {
        return m_storyPhase;
    }

    /// <summary>
    /// Applies the visual setup for a phase change; a change to the same phase does nothing. With
    /// animate false the final state is set at once, as on load. Drag is enabled only in CHAPTERS.
    /// This method dereferences the pointer device, which must therefore be set first.
    /// </summary>
    public void setStoryPhase(StoryPhase storyPhase, bool animate)
    {
        if (storyPhase != m_storyPhase)
        {
            m_storyPhase = storyPhase;

            m_instructionAnimation.stop();

            switch (storyPhase)
            {
                case StoryPhase.PROLOGUE:
                    Unzoom();
                    m_layout.setRows(1);
                    m_layout.setColumns(1);
                    m_gridPainter.setPrologueFractionComplete(0);
                    m_gridPainter.setGridScale(1);
                    m_gridPainter.setGridAlpha(1);
                    m_winScreenPainter.setTransitionFractionComplete(0);
                    break;

                case StoryPhase.CHAPTERS:
                    if (animate)
                    {
                        // A zoomed card has to shrink first. The phase is recorded early, so
                        // DoUpdate can detect the delay flag, reset the phase to PROLOGUE and
                        // re-enter CHAPTERS once the zoom tween ends.
                        if (m_zoomed.Count > 0) {
                            Unzoom();
                            m_delayChapterPhase = true;
                            return;
                        }

                        if (null == m_cardViewers)
                        {
                            Debug.Log("m_cardViewers == null");
                        }
                        else
                        {
                            Card topCard = m_playingGrid.getTopCard(GridCoords.ORIGIN);
                            if (topCard == null)
                            {
                                Debug.Log("topCard == null");
                                m_layout.setRows(2);
                                m_layout.setColumns(2);
                                m_gridPainter.setPrologueFractionComplete(1);
                            }
                            else
                            {
                                // The single prologue card is taken off the grid and flown from
                                // the one large cell into cell (0,0) of the new 2×2 layout. Its
                                // drop bounds are captured before the layout changes.
                                CardViewer topCardViewer = m_cardViewers[topCard];
                                var dropBounds = m_layout.getGridCellBounds(this, GridCoords.ORIGIN);
                                
                                if (topCardViewer != null)
                                {
                                    removeCardFromGrid(topCardViewer, false, false);
                                }
                                m_layout.setRows(2);
                                m_layout.setColumns(2);
                                m_gridInitAnimation = new GridInitAnimation(this);
                                m_gridInitAnimation.setDurationInMillis(PROLOGUE_ANIM_DURATION);
                                m_gridInitAnimation.start();

                                if (topCardViewer != null)
                                {
                                    CardFlightAnimation anim = new CardFlightAnimation(CardAnimationType.PROLOGUE_TRANSITION,
                                        topCardViewer, dropBounds, m_layout.getCellBounds(this, GridCoords.ORIGIN),
                                        GridCoords.ORIGIN, GridCoords.ORIGIN);
                                    m_cardFlightAnimations.Add(anim);
                                    anim.start();
                                }

                                updateInstructionAnimationBounds();
                                m_instructionAnimation.setLoop(true);
                                // The instruction hint loops every 8000 ms over cell (1,1) once
                                // the chapters begin.
                                m_instructionAnimation.setDurationInMillis(8000);
                                m_instructionAnimation.start();
                            }
                        }
                    }
                    else
                    {
                        m_layout.setRows(2);
                        m_layout.setColumns(2);
                        m_gridPainter.setPrologueFractionComplete(1);
                    }
                    m_gridPainter.setGridScale(1);
                    m_gridPainter.setGridAlpha(1);
                    m_winScreenPainter.setTransitionFractionComplete(0);
                    break;

                case StoryPhase.EPILOGUE:
                    Unzoom();
                    if (animate)
                    {
                        // The epilogue flies the remaining card to the centre of the 2×2 grid. A
                        // point halfway between cells (0,0) and (1,1) is used, and the grid
                        // shrinks and fades over 3000 ms. If the grid is empty, the origin cell
                        // supplies the start bounds.
                        GridCoords cellToAnimate = m_playingGrid.getNonEmptyCell();
                        if (cellToAnimate.Invalid())
                        {
                            cellToAnimate = GridCoords.ORIGIN;
                        }
                        Card topCard = m_playingGrid.getTopCard(cellToAnimate);
                        CardViewer topCardViewer = topCard == null ? null : m_cardViewers[topCard];
                        Rect dropBounds = m_layout.getGridCellBounds(this, cellToAnimate);

                        if (topCardViewer != null) {
                            removeCardFromGrid(topCardViewer, false, false);
                        }

                        GridFinalAnimation gridFinalAnim = new GridFinalAnimation(this);
                        gridFinalAnim.addListener(new GridViewerPanel._AnimationListener(this));
                        gridFinalAnim.setDurationInMillis(EPILOGUE_ANIM_DURATION);
                        gridFinalAnim.start();

                        if (topCardViewer != null)
                        {
                            Rect fromRect = m_layout.getCellBounds(this, new GridCoords(0,0));
                            Rect toRect = m_layout.getCellBounds(this, new GridCoords(1,1));

                            Rect centerCellBounds = new Rect(
                                (int) MathUtils.interpolate(0.5, fromRect.x, toRect.x),
                                (int) MathUtils.interpolate(0.5, fromRect.y, toRect.y),
                                fromRect.width, fromRect.height);
                            
                            CardFlightAnimation anim = new CardFlightAnimation(CardAnimationType.EPILOGUE_TRANSITION,
                                topCardViewer, dropBounds, centerCellBounds, GridCoords.ORIGIN, GridCoords.ORIGIN);
                            m_cardFlightAnimations.Add(anim);
                            anim.start();
                        }
                    }
                    else
                    {
                        // Without animation, the end state of GridFinalAnimation is set directly:
                        // scale 0.5 and alpha 0.
                        m_layout.setRows(1);
                        m_layout.setColumns(1);
                        m_gridPainter.setGridScale(0.5f);
                        m_gridPainter.setGridAlpha(0);
                    }
                    m_winScreenPainter.setTransitionFractionComplete(0);
                    m_gridPainter.setPrologueFractionComplete(1);
                    break;

                case StoryPhase.ENDING:
                    Unzoom();
                    if (animate)
                    {
                        m_winScreenTransitionAnimation = new WinScreenTransitionAnimation(this);
                        m_winScreenTransitionAnimation.setDurationInMillis(WIN_SCREEN_TRANSITION_DURATION);
                        m_winScreenTransitionAnimation.start();
                    }
                    else
                    {
                        m_winScreenPainter.setTransitionFractionComplete(1);
                    }
                    break;

                default:
                    break;
            }

            // No dragging during prologue or ending
            m_pointerInputDevice.setDragEnabled(storyPhase == StoryPhase.CHAPTERS);
        }
    }

    public CardViewer getCardViewer(Card card)
    {
        return m_cardViewers[card];
    }

    public List<CardViewer> getCardViewers()
    {
        return new List<CardViewer>(m_cardViewers.Values);
    }

    public bool isOnGrid(Card card)
    {
        return getGridCoords(card).Valid();
    }

    public GridCoords getCoords(Card card)
    {
        return m_playingGrid.getCoords(card);
    }

    public GridCoords getGridCoords(Card card)
    {
        return getCoords(card);
    }

    public Card getCard(GridCoords coords)
    {
        return m_playingGrid.getTopCard(coords.getGridCoords());
    }

    /// <summary>
    /// The indexer throws for an unknown card instead of returning false.
    /// </summary>
    public bool isInPlay(Card card)
    {
        CardViewer cardViewer = m_cardViewers[card];
        return (cardViewer != null) && cardViewer.isInPlay();
    }

    public bool isMouseOver(Card card)
    {
        return Equals(m_cardViewers[card], m_mouseOverCard);
    }

    public bool isCaptured(Card card)
    {
        return getCaptorCardViewer(card) != null;
    }

    /// <summary>
    /// Linear scan over all viewers. Returns the first viewer holding the card above or below it,
    /// or null.
    /// </summary>
    public CardViewer getCaptorCardViewer(Card card)
    {
        CardViewer cardViewer = m_cardViewers[card];
        foreach (CardViewer testCardViewer in m_cardViewers.Values)
        {
            if (testCardViewer.isUnderCapturedCard(cardViewer)
                || testCardViewer.isOverCapturedCard(cardViewer))
            {
                return testCardViewer;
            }
        }
        return null;
    }

    public Card getUnderCard(Card card)
    {
        GridCoords coords = m_playingGrid.getCoords(card);
        return m_playingGrid.getUnderCard(coords);
    }

    /// <summary>
    /// Throws if underCard is null.
    /// </summary>
    public bool isOver(Card overCard, Card underCard)
    {
        return underCard.Equals(getUnderCard(overCard));
    }

    /// <summary>
    /// A card can have only one captor. It is detached from any previous captor on either side
    /// before being attached here.
    /// </summary>
    public void addUnderCapturedCard(CardViewer captor, CardViewer captive)
    {
        CardViewer oldCaptorCardViewer = getCaptorCardViewer(captive.getCard());
        if (oldCaptorCardViewer != null)
        {
            oldCaptorCardViewer.removeOverCapturedCard(captive);
            oldCaptorCardViewer.removeUnderCapturedCard(captive);
        }

        captor.addUnderCapturedCard(captive);

        onGridContentsChanged();
    }

    public void addOverCapturedCard(CardViewer captor, CardViewer captive)
    {
        CardViewer oldCaptorCardViewer = getCaptorCardViewer(captive.getCard());
        if (oldCaptorCardViewer != null)
        {
            oldCaptorCardViewer.removeOverCapturedCard(captive);
            oldCaptorCardViewer.removeUnderCapturedCard(captive);
        }

        captor.addOverCapturedCard(captive);
    }

    /// <summary>
    /// Determine whether a card is being dragged or animated
    /// </summary>
    /// <returns></returns>
    public bool isCardMoveInProgress()
    {
        if (isDragInProgress())
        {
            return true;
        }

        foreach (CardFlightAnimation anim in m_cardFlightAnimations)
        {
            if (anim.isRunning())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Get whether the user is in the middle of dragging a card.
    /// </summary>
    /// <returns>Whether the user is in the middle of dragging a card.</returns>
    public bool isDragInProgress()
    {
        return m_dragDropHandler.isDragInProgress();
    }

    /// <summary>
    /// Removes all of the cards from the grid
    /// </summary>
    public void clearGrid()
    {
        foreach (CardViewer viewer in getCardViewers())
        {
            remove(viewer.getPanel());
            viewer.setInPlay(false);
            m_playingGrid.removeCard(viewer.getCard());
        }
        // Animations are cleared without returning their cards, so cards in flight end up off the
        // grid.
        m_cardFlightAnimations.Clear();
        setSelectedCard(null);
    }

    public void updateSoundtrack()
    {
		m_soundtrackManager.setSoundtrack(m_project == null ? null : m_project.getSoundtrack() );
    }

    public void restart()
    {
        m_delayChapterPhase = false;
        Startup.GetZoomImage().InstantShrink();
        m_zoomCoords = GridCoords.INVALID;
        setProject(m_project);
        if (m_project != null)
        {
            updateSoundtrack();
            newGame(false);
        }
    }

    public bool Restarting()
    {
        // True for the frame newGame ran and the frame after it.
        return m_restartFrame >= Time.frameCount - 1;
    }

    /// <summary>
    /// Starts a new game. All cards will be placed off-grid
    /// </summary>
    public void newGame(bool continueGame)
    {
        m_delayChapterPhase = false;
        m_cardStateManager.setEnabled(false);

        // Create all the cards, put them off-grid
        clearGrid();
        updateMarginGraphics(false);

        m_audioPlayer.stopAllLayers();

        // Set the grid coords for cards that are dropped and replaced on the grid
        setSelectedGridCoords(GridCoords.ORIGIN);

        // Set the first card as the target and place it at 0,0
        if (m_project != null)
        {
            Card startingCard = m_project.getStartingCard();
            if (startingCard == null)
            {
                // Default to the smallest card
                List<Card> cards = new List<Card>(m_project.getCards());
                cards.Sort();
                startingCard = cards[0];
            }

            bool hasPrologue = m_project.getPrologueEndState() != null;

            setStoryPhase(hasPrologue ? StoryPhase.PROLOGUE : StoryPhase.CHAPTERS, true);

            setTarget(startingCard);
        }
        setSelectedCard(null);
        m_cardStateManager.setEnabled(true);
        updateMarginGraphics(true);
        m_soundtrackManager.resetTrackHistory();

        if (continueGame && SaveExists()) {
            loadGame();
        }

        // Restarting() reports true during this frame and the next.
        m_restartFrame = Time.frameCount;

        DoUpdate();
    }

    private string GetBackupName(string baseName, int index)
    {
        return baseName + "." + index + ".bak";
    }

    /// <summary>
    /// Saving calls this with the full save path, not with a base name.
    /// </summary>
    private void Backup(string baseName)
    {
    }

    private string SaveDir()
    {
        return SteamSave.GetSaveDir();
    }

    /// <summary>
    /// determine whether a save with a given name exists
    /// </summary>
    public bool SaveExists(string stem)
    {
        string dir = SaveDir();
        string path = dir + stem + ".sav.xml";

        return SteamSave.FileExists(path);
    }

    public bool SaveExists()
    {
        return SaveExists("SaveGame");
    }

    /// <summary>
    /// Save the current game state to a file
    /// </summary>
    /// <returns>The directory the game saves are stored.</returns>
    private string doSaveGame(string stem)
    {
        string dir = SaveDir();
        string path = dir + stem + ".sav.xml";
        Backup(path);
        GameSaveData saveData = getGameSaveData();
        saveData.writeToFile(path);
        return dir;
    }

    /// <summary>
    /// screenShot is not used. Nothing is saved in the ending phase.
    /// </summary>
    public void saveGame(string stem, bool screenShot)
    {
        // Don't save completed games
        if (getStoryPhase() != StoryPhase.ENDING)
        {
            doSaveGame(stem);
        }
    }

    public void saveGame()
    {
        saveGame("SaveGame", false);
    }

    /// <summary>
    /// Requests a deferred save rather than saving at once; LateUpdate performs it after 10 frames.
    /// Nothing is queued once the story has reached the ending.
    /// </summary>
    public void NeedSave()
    {
        // Don't save completed games
        if (getStoryPhase() != StoryPhase.ENDING)
        {
            m_needSave = 10;
        }
    }

    public void loadGameFromResource(string file)
    {
        m_delayChapterPhase = false;

        TextAsset textAsset = Resources.Load<TextAsset>(file);
        if ( null != textAsset )
        {
            GameSaveData saveData = GameSaveData.loadFromXMLString( textAsset.text );
            if (saveData != null)
            {
				loadGame( saveData );
            }

			m_soundtrackManager.resetTrackHistory();
        }
    }

    public void loadGame(int index)
    {
        m_delayChapterPhase = false;

        setProject(m_project);

        string source = "Chapters/chapter" + index;
        // A negative index loads the ending chapter resource.
        if (index < 0) 
        {
             source = "Chapters/end";
        }

        GameSaveData saveData = GameSaveData.loadFromResources(source);
        if (saveData != null)
        {
            loadGame(saveData);
        }
        m_soundtrackManager.resetTrackHistory();
    }

    public void loadGame(string stem)
    {
        m_delayChapterPhase = false;
        string dir = SaveDir();
        string path = dir + stem + ".sav.xml";
        GameSaveData saveData = GameSaveData.loadFromFile(path);
        if (saveData != null)
        {
            loadGame(saveData);
        }
        m_soundtrackManager.resetTrackHistory();
    }

    public void loadGame()
    {
        loadGame("SaveGame");
    }

    public GameSaveData getGameSaveData()
    {
        return new GameSaveData(this);
    }

    /// <summary>
    /// Loads a game from save data
    /// </summary>
    /// <param name="saveData"></param>
    public void loadGame(GameSaveData saveData)
    {
        Startup.GetZoomImage().InstantShrink();
        m_zoomCoords = GridCoords.INVALID;

        m_cardStateManager.setEnabled(false);
        m_instructionAnimation.stop();

        // Put all the cards off the grid
        clearGrid();
        m_audioPlayer.stopAllLayers();
        updateMarginGraphics(false);

        // Set active states and update CardViewers to match states
        List<CardSaveData> cardSaveDatas = saveData.getCardSaveData(m_project);
        foreach (CardSaveData cardSaveData in cardSaveDatas)
        {
            Card card = cardSaveData.getCard();
            CardViewer viewer = createCardViewer(card);
            viewer.prepareForDisplay();
            // Clearing the target stops the viewer moving on its own before the saved states are
            // applied.
            viewer.setTarget(null); // To avoid ad-hoc movement
            viewer.resetStates();
            viewer.setStates(cardSaveData.getLayerStates(), false);
        }

        // Finalize locations
        foreach (CardSaveData cardSaveData in cardSaveDatas)
        {
            Card card = cardSaveData.getCard();
            CardViewer viewer = getCardViewer(card);
            SceneLocation sceneLocation = cardSaveData.getSceneLocation();
            if (sceneLocation != null)
            {
                viewer.setTarget(sceneLocation);
            }
            else
            {
                viewer.setTarget(card.getStartingLocation());
            }
        }

        // Link cards together
        foreach (CardSaveData cardSaveData in cardSaveDatas)
        {
            Card card = cardSaveData.getCard();
            CardViewer viewer = getCardViewer(card);
            viewer.clearUnderCapturedCards();
            foreach (Card underCapturedCard in cardSaveData.getUnderCards())
            {
                viewer.addUnderCapturedCard(getCardViewer(underCapturedCard));
            }
            viewer.clearOverCapturedCards();
            foreach (Card overCapturedCard in cardSaveData.getOverCards())
            {
                viewer.addOverCapturedCard(getCardViewer(overCapturedCard));
            }
            bool inPlay = cardSaveData.isInPlay();
            viewer.setInPlay(inPlay);
        }

        // Set story phase
        setStoryPhase(saveData.getStoryPhase(), false);

        // Add cards to the grid
        foreach (CardSaveData cardSaveData in cardSaveDatas)
        {
            CardViewer viewer = m_cardViewers[cardSaveData.getCard()];
            GridCoords coords = cardSaveData.getGridCoords();
            if (coords.Valid())
            {
                addCard(viewer, coords, false);
            }
        }

        // Update states again (mostly to resume pulse animations)
        foreach (CardSaveData cardSaveData in cardSaveDatas)
        {
            Card card = cardSaveData.getCard();
            CardViewer viewer = getCardViewer(card);
            viewer.resetStates();
            viewer.setStates(cardSaveData.getLayerStates(), false);
        }

        // Update selected card
        Card selectedCard = saveData.getSelectedCard(m_project);
        if (selectedCard != null)
        {
            setSelectedCard(m_cardViewers[selectedCard]);
        }

        // Unpause the simulation
        if (!m_simulationClock.isRunning())
        {
            // This will flush pending soundtrack entries
            m_simulationClock.start();
        }

        m_cardStateManager.setEnabled(true);

        m_soundtrackManager.updateOnLoad();
        updateMarginGraphics(true);
    }

    public void addGridListener(GridViewerListener listener)
    {
        m_listeners.Add(listener);
    }

    public void removeGridListener(GridViewerListener listener)
    {
        m_listeners.Remove(listener);
    }

    /// <summary>
    /// Runs when the target changes. The target's card gets a viewer, is prepared if the target is
    /// a scene location, and, unless it is captured, is placed on the selected cell. The simulation
    /// clock is started if needed.
    /// </summary>
    protected override void targetSet()
    {
        ProjectComponent target = getTarget();

        // No target. Nothing to show
        if (target == null)
        {
            return;
        }

        // Not a grid element. Nothing to show
        Card card = target.getAncestorByType<Card>();
        if (card == null)
        {
            return;
        }

        // The indexer throws for a card with no entry. The null branch applies only when an entry
        // exists but holds null.
        CardViewer cardViewer = m_cardViewers[card];
        if (cardViewer == null)
        {
            cardViewer = createCardViewer(card);
        }

        if (cardViewer != null)
        {
            if (target.getAncestorByType<SceneLocation>() != null)
            {
                cardViewer.prepareForDisplay();
                cardViewer.setTarget(target);
            }

            if (!isCaptured(card) && m_selectedGridCoords.Valid())
            {
                setSelectedCard(cardViewer);
                addCardToGrid(cardViewer, m_selectedGridCoords, false);
            }
        }

        if (!m_simulationClock.isRunning())
        {
            m_simulationClock.start();
        }
    }

    public bool isOptimizedDrawingEnabled()
    {
        return false;
    }

    //--------------------------------------------------------------------------------
    // Grid-level listeners
    //--------------------------------------------------------------------------------

    private void onGridContentsChanged()
    {
        updateHotspotCenters();
        fireGridContentsChanged();
    }

    private void fireSelectionChanged(CardViewer cardViewer)
    {
        foreach (GridViewerListener listener in m_listeners)
        {
            listener.selectionChanged(this, cardViewer);
        }
    }

    private void fireMouseOverChanged(CardViewer cardViewer)
    {
        foreach (GridViewerListener listener in m_listeners)
        {
            listener.mouseOverChanged(this, cardViewer);
        }
    }

    private void fireGridContentsChanged()
    {
        foreach (GridViewerListener listener in m_listeners)
        {
            listener.gridContentsChanged(this);
        }
    }

    private void fireCardViewerCreated(CardViewer cardViewer)
    {
        foreach (GridViewerListener listener in m_listeners)
        {
            listener.cardViewerCreated(this, cardViewer);
        }
    }

    private void fireCardViewerDeleted(CardViewer cardViewer)
    {
        foreach (GridViewerListener listener in m_listeners)
        {
            listener.cardViewerDeleted(this, cardViewer);
        }
    }

    //--------------------------------------------------------------------------------
    // Card/grid interactions
    //--------------------------------------------------------------------------------

    private void setSelectedGridCoords(GridCoords coords)
    {
        m_selectedGridCoords = coords;
        m_gridPainter.setSelectedGridCoords(coords);
    }

    private void setSelectedCard(CardViewer cardViewer)
    {
        if (m_selectedCardViewer != null)
        {
            m_selectedCardViewer.setSelected(false);
        }

        m_selectedCardViewer = cardViewer;

        if (m_selectedCardViewer != null)
        {
            m_selectedCardViewer.setSelected(true);
        }
        fireSelectionChanged(cardViewer);
    }

    /// <summary>
    /// Creates a CardViewer for the provided Card (or returns the existing CardViewer if one exists)
    /// </summary>
    /// <param name="card">Card to create CardViewer for</param>
    /// <returns>The created card viewer</returns>
    private CardViewer createCardViewer(Card card)
    {
        // Returns the existing viewer when there is one, so calling it twice for the same card
        // adds no second listener or state entry.
        CardViewer cardViewer = null;
        if (m_cardViewers.ContainsKey(card))
        {
            cardViewer = m_cardViewers[card];
        }

        if (cardViewer == null)
        {
            cardViewer = new CardViewer(card, m_cardSize, this);

            // Apply default options
            foreach (CardViewer.Option option in m_enabledCardViewerOptions)
            {
                cardViewer.setOptionEnabled(option, true);
            }
            cardViewer.setHotspotDisplayMode(m_hotspotDisplayMode);

            m_cardViewers[card] = cardViewer;
            m_cardStateManager.addCard(cardViewer);
            cardViewer.addCardListener(m_cardListener);
            fireCardViewerCreated(cardViewer);
        }
        return cardViewer;
    }

    /// <summary>
    /// Removes the viewer from the grid before unregistering it and cleaning it up. Listeners are
    /// notified before cleanup, while the viewer is still usable.
    /// </summary>
    private void deleteCard(Card card)
    {
        if (m_cardViewers.ContainsKey(card))
        {
            CardViewer cardViewer = m_cardViewers[card];
            if (cardViewer != null)
            {
                removeCardFromGrid(cardViewer, false, false);
                m_cardViewers.Remove(card);
                m_cardStateManager.removeCard(cardViewer);

                cardViewer.removeCardListener(m_cardListener);
                fireCardViewerDeleted(cardViewer);

                cardViewer.CleanUp();
            }
        }
    }

    /// <summary>
    /// Initiates a card move animation so that a card may be moved
    /// </summary>
    /// <param name="coords">The coordinates of the card to be moved</param>
    /// <returns></returns>
    private CardViewer takeCard(GridCoords coords)
    {
        if (m_cardFlightAnimations.Count != 0)
        {
            return null;
        }

        Card topCard = getCard(coords);
        if (topCard == null)
        {
            return null;
        }

        CardViewer topCardViewer = getCardViewer(topCard);
        if (!topCardViewer.isInteractionEnabled())
        {
            return null;
        }

        m_soundtrackManager.playInterfaceSound(SoundtrackEntry.SoundType.int_lift_card);

        CardViewer movingCardViewer = null;

        // A card captured over the top card is not on the grid. It is brought into play here, and
        // from this point the drag handles it rather than the top card.
        Card releasedOverCard = getReleasedOverCard(topCardViewer);
        if (releasedOverCard != null)
        {
            CardViewer releasedOverCardViewer = m_cardViewers[releasedOverCard];
            releasedOverCardViewer.prepareForDisplay();
            releasedOverCardViewer.setInPlay(true);

            topCardViewer.removeOverCapturedCard(releasedOverCardViewer);

            movingCardViewer = releasedOverCardViewer;

            onGridContentsChanged();
        }
        else
        {
            movingCardViewer = topCardViewer;
            if (coords.getGridCoords().Valid())
            {
                removeCardFromGrid(topCardViewer, true, false);
            }
        }

        setSelectedCard(movingCardViewer);
        return movingCardViewer;
    }

    /// <summary>
    /// Works out where a dragged card lands: first the cell under the centre of its bounds,
    /// otherwise the nearest cell. If the occupant cannot be stacked with, the occupant is shuffled
    /// toward the drag's start cell. If no shuffle is possible, the dropped card goes back to
    /// prevCoords instead.
    /// </summary>
    private void dropCard(CardViewer viewer, Rect dropBounds, GridCoords prevCoords)
    {
        m_instructionAnimation.stop();

        // First, see if the drop bounds lie over a cell area in the playing grid
        Vector2 centerPoint = dropBounds.center;
        GridCoords coords = m_layout.getCellCoords(this, centerPoint);
        if (coords.Invalid())
        {
            // Otherwise, get the nearest valid cell
            coords = m_layout.getClosestCellCenterCoords(this, centerPoint);
        }

        // Check if the dragged card may stack on the top card at the clicked coords.
        Card topCard = getCard(coords);
        CardFlightAnimation shuffleAnimation = null;
        if (topCard != null
            && !canStack(viewer.getCard(), topCard))
        {
            CardViewer topCardViewer = m_cardViewers[topCard];
            shuffleAnimation = shuffleCard(topCardViewer, prevCoords);
            if (shuffleAnimation == null)
            {
                coords = prevCoords;
            }
        }

        CardFlightAnimation animation = new CardFlightAnimation(CardAnimationType.DROP, viewer,
            dropBounds, m_layout.getCellBounds(this, coords), coords, prevCoords);
        m_cardFlightAnimations.Add(animation);

        // Reduce the duration of the drop animation if there's a shuffle animation
        if (shuffleAnimation != null)
        {
            animation.setDurationInMillis(shuffleAnimation.getDurationInMillis());
        }

        animation.start();
    }

    private void addCard(CardViewer cardViewer, GridCoords coords, bool byUser)
    {
        GridCoords gridCoords = coords.getGridCoords();
        if (gridCoords.Valid())
        {
            addCardToGrid(cardViewer, gridCoords, byUser);
            if (byUser)
            {
                m_soundtrackManager.playInterfaceSound(SoundtrackEntry.SoundType.int_drop_card);
            }
        }
    }

    private void removeCard(CardViewer cardViewer, bool byUser, bool removeFromPlay)
    {
        if (getCoords(cardViewer.getCard()).Invalid())
        {
            return;
        }

        removeCardFromGrid(cardViewer, byUser, removeFromPlay);
    }

    /// <summary>
    /// Does nothing if the card is already on the grid. If the new card captures the occupant from
    /// above, the occupant is removed from play and is not shown. If the occupant captures the new
    /// card, the new card is stored off grid and the occupant remains visible. Otherwise the new
    /// card is placed on top.
    /// </summary>
    private void addCardToGrid(CardViewer cardViewer, GridCoords coords, bool byUser)
    {
        if (m_playingGrid.getCoords(cardViewer.getCard()).Valid())
        {
            return;
        }

        Card topCard = m_playingGrid.getTopCard(coords);
        bool handled = false;
        if (topCard != null)
        {
            CardViewer topCardViewer = m_cardViewers[topCard];
            if (overCapturesUnder(cardViewer, topCard))
            {
                topCardViewer.setInPlay(false);

                m_playingGrid.removeCard(topCard);
                cardViewer.addUnderCapturedCard(topCardViewer);

                remove(topCardViewer.getPanel());
            }
            else if (underCapturesOver(cardViewer.getCard(), topCardViewer))
            {
                cardViewer.setInPlay(false);

                topCardViewer.addOverCapturedCard(cardViewer);

                handled = true;
            }
        }

        if (!handled)
        {
            CardViewerPanel panel = cardViewer.getPanel();
            m_playingGrid.placeCard(cardViewer.getCard(), coords);
            m_layout.setComponentCoords(this, panel, coords);
            add(panel);
            cardViewer.setDisplayedGridCoords(getDisplayedGridCoords(coords), true);
            cardViewer.setInPlay(true);
            cardViewer.prepareForDisplay();
        }

        // Filling the selected cell moves the selection to an empty cell, so the next card picked
        // from the thumbnails does not land on an occupied cell.
        if (coords.Equals(m_selectedGridCoords))
        {
            selectAnEmptyCell();
        }

        updateMouseOverCard();

        onGridContentsChanged();
    }

    /// <summary>
    /// Returns the cell the card left, or an invalid cell if it was not on the grid; in that case
    /// only the panel removal takes effect. For a user removal, a card linked UNDER is placed back
    /// into the cell and released from capture. Otherwise, whatever is now on top of the cell is
    /// shown.
    /// </summary>
    private GridCoords removeCardFromGrid(CardViewer cardViewer, bool byUser, bool removeFromPlay)
    {
        // The panel is removed before checking grid membership, so the card disappears from view
        // even when it was not on the grid.
        remove(cardViewer.getPanel());
        GridCoords coords = m_playingGrid.removeCard(cardViewer.getCard());
        if (coords.Invalid())
        {
            return coords;
        }

        if (LOGGER.isDebugEnabled())
        {
            LOGGER.debug(cardViewer.getCard());
        }

        Card viewerCard = m_playingGrid.getTopCard(coords);
        bool handled = false;
        if (byUser)
        {
            Card underCard = getReleasedUnderCard(cardViewer);
            if (underCard != null)
            {
                m_playingGrid.placeCard(underCard, coords);
                viewerCard = underCard;
                handled = true;
            }
        }

        if (removeFromPlay)
        {
            cardViewer.setInPlay(false);
        }

        // Bring the next card up
        if (viewerCard != null)
        {
            CardViewer viewerCardViewer = m_cardViewers[viewerCard];
            m_layout.setComponentCoords(this, viewerCardViewer.getPanel(), coords);
            viewerCardViewer.prepareForDisplay();
            viewerCardViewer.setDisplayedGridCoords(getDisplayedGridCoords(coords), true);
            viewerCardViewer.setInPlay(true);
            add(viewerCardViewer.getPanel());

            if (handled)
            {
                cardViewer.removeUnderCapturedCard(viewerCardViewer);
            }
        }

        updateMouseOverCard();
        onGridContentsChanged();
        return coords;
    }

    /// <summary>
    /// Returns null whenever the card must stay put: interaction is disabled, it sits on or is
    /// linked under another card, it is not on the grid, or there is nowhere to go. The caller then
    /// sends the dropped card back.
    /// </summary>
    private CardFlightAnimation shuffleCard(CardViewer toShuffle, GridCoords swapCoords)
    {
        if (!toShuffle.isInteractionEnabled())
        {
            return null;
        }

        // Don't shuffle a card that's captured
        if (getUnderCard(toShuffle.getCard()) != null
            || toShuffle.getActiveLinkDirs().Contains(Grid.Direction.UNDER))
        {
            return null;
        }

        GridCoords toShuffleCoords = getCoords(toShuffle.getCard());
        if (toShuffleCoords.Invalid())
        {
            return null;
        }

        // An invalid swapCoords, for example a drag that began off grid, falls back to any empty
        // cell.
        GridCoords shuffleDestination = swapCoords;
        if (shuffleDestination.Invalid())
        {
            shuffleDestination = m_playingGrid.getEmptyCell();
        }

        // This may be null. If so, the dropped card will be bounced back to its original or some available square.
        if (shuffleDestination.Invalid())
        {
            return null;
        }

        removeCard(toShuffle, false, false);

        CardFlightAnimation shuffleAnimation = new CardFlightAnimation(CardAnimationType.SHUFFLE,
            toShuffle, m_layout.getCellBounds(this, toShuffleCoords), m_layout.getCellBounds(this, shuffleDestination),
            shuffleDestination, toShuffleCoords);
        // Inserted at the front so recheckDroppingCard and updateDragLayer process the shuffle
        // before the drop that caused it.
        m_cardFlightAnimations.Insert(0, shuffleAnimation);
        shuffleAnimation.start();

        return shuffleAnimation;
    }

    private void bounceCard(CardViewer toBounce)
    {
        GridCoords fromCoords = getCoords(toBounce.getCard());
        Rect cellBounds = m_layout.getCellBounds(this, fromCoords);
        removeCard(toBounce, true, false);
        m_bouncingCard = toBounce;
        CardFlightAnimation bounceAnimation = new CardFlightAnimation(
            CardAnimationType.BOUNCE, toBounce, cellBounds, cellBounds, fromCoords, fromCoords);
        m_cardFlightAnimations.Insert(0, bounceAnimation);
        bounceAnimation.start();
    }
    /// <summary>
    /// Get the card on which the given card (not necessarily its top card) rests
    /// </summary>
    /// <param name="cardViewer">The card's viewer</param>
    /// <returns>The viewer for the card on which the viewer's card rests</returns>
    private Card getReleasedUnderCard(CardViewer cardViewer)
    {
        var activeLinks = m_cardStateManager.getActiveCardLinks(cardViewer);
        foreach (CardLink link in activeLinks)
        {
            if (link.getDirection() == Grid.Direction.UNDER)
            {
                return link.getOtherCard();
            }
        }
        return null;
    }

    /// <summary>
    /// Get the card on which the given card (not necessarily its bottom card) rests
    /// </summary>
    /// <param name="cardViewer">The card's viewer</param>
    /// <returns>The viewer for the card on which the viewer's card rests</returns>
    private Card getReleasedOverCard(CardViewer cardViewer)
    {
        var activeLinks = m_cardStateManager.getActiveCardLinks(cardViewer);
        foreach (CardLink link in activeLinks)
        {
            if (link.getDirection() == Grid.Direction.OVER)
            {
                return link.getOtherCard();
            }
        }
        return null;
    }

    /// <summary>
    /// Determine whether over captures the other card in its UNDER link
    /// </summary>
    /// <param name="overCardViewer">The card's viewer</param>
    /// <param name="underCard">The card to check over-containment for</param>
    private bool overCapturesUnder(CardViewer overCardViewer, Card underCard)
    {
        var enabledLinks = m_cardStateManager.getEnabledCardLinks(overCardViewer);
        foreach (CardLink link in enabledLinks)
        {
            if (link.getDirection() == Grid.Direction.UNDER && underCard.Equals(link.getOtherCard()))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Determine whether under captures the other card in its OVER link
    /// </summary>
    /// <param name="overCard">The card to check under-containment for</param>
    /// <param name="underCardViewer">The card's viewer</param>
    private bool underCapturesOver(Card overCard, CardViewer underCardViewer)
    {
        var enabledLinks = m_cardStateManager.getEnabledCardLinks(underCardViewer);
        foreach (CardLink link in enabledLinks)
        {
            if (link.getDirection() == Grid.Direction.OVER && overCard.Equals(link.getOtherCard()))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows the first margin graphics whose predicate holds, or none while card states are
    /// disabled. Entering from none or leaving to none fades over 2000 ms; a switch between two
    /// graphics changes at once at full alpha.
    /// </summary>
    private void updateMarginGraphics(bool fade)
    {
        // No MarginGraphics yet if the project hasn't loaded yet
        if (m_project == null)
        {
            return;
        }

        MarginGraphics newMarginGraphics = null;

        // States aren't loaded at the start of the game, wait until they are
        if (m_cardStateManager.isEnabled())
        {
            foreach (MarginGraphics metadata in m_project.getMarginGraphics())
            {
                Predicate predicate = metadata.getPredicate();
                if (predicate != null && getCardStateManager().isSatisfied(predicate))
                {
                    newMarginGraphics = metadata;
                    break;
                }
            }
        }

        if (!Equals(activeMarginGraphics, newMarginGraphics))
        {
            if (newMarginGraphics != null)
            {
                m_gridPainter.setLeftMarginImage(newMarginGraphics.getLeftImage());
                m_gridPainter.setRightMarginImage(newMarginGraphics.getRightImage());
                m_gridPainter.setTopMarginImage(newMarginGraphics.getTopImage());
                // When the graphics are removed, the old images stay in place, so they can fade
                // out.
                m_gridPainter.setBottomMarginImage(newMarginGraphics.getBottomImage());
            }

            if (activeMarginGraphics == null)
            {
                if (fade)
                {
                    m_gridPainter.setMarginAlpha(0);
                    marginFadeAnimation = new MarginFadeAnimation(this, true);
                    marginFadeAnimation.setDurationInMillis(MARGIN_ANIM_DURATION);
                    marginFadeAnimation.start();
                }
                else
                {
                    m_gridPainter.setMarginAlpha(1);
                }
            }
            else if (newMarginGraphics == null)
            {
                if (fade)
                {
                    m_gridPainter.setMarginAlpha(1);
                    marginFadeAnimation = new MarginFadeAnimation(this, false);
                    marginFadeAnimation.setDurationInMillis(MARGIN_ANIM_DURATION);
                    marginFadeAnimation.start();
                }
                else
                {
                    m_gridPainter.setMarginAlpha(0);
                }
            }
            else
            {
                m_gridPainter.setMarginAlpha(1);
            }

            activeMarginGraphics = newMarginGraphics;
        }
    }

    /// <summary>
    /// Bounces a holed card once when the pointer enters its cell. Moving off the grid or onto a
    /// card without holes resets the memory, so the same cell can bounce again later.
    /// </summary>
    private void updateCardBounce()
    {
        if (!m_enabledCardViewerOptions.Contains(CardViewer.Option.ENABLE_BOUNCE))
        {
            return;
        }

        // Don't bounce if a card is already bouncing
        if (m_bouncingCard != null)
        {
            return;
        }

        // Don't bounce when the mouse isn't over a card
        if (m_mouseOverCoords.Invalid() || m_mouseOverCard == null)
        {
            // Allow bouncing when the mouse moves off the grid
            m_lastBounceCoords = GridCoords.INVALID;
            return;
        }

        // Don't bounce when the mouse isn't entering a new card
        if (m_mouseOverCoords.Equals(m_lastBounceCoords))
        {
            return;
        }

        // Bounce the top card if it has holes
        if (!m_mouseOverCard.hasHoles())
        {
            m_lastBounceCoords = GridCoords.INVALID;
            return;
        }

        // Don't bounce a card twice in a row
        m_lastBounceCoords = m_mouseOverCoords;
        bounceCard(m_mouseOverCard);
    }

    private void updateMouseOverCard()
    {
        m_mouseOverCoords = GridCoords.INVALID;
        CardViewer viewer = null;
        Vector2 mouseOverPos = new Vector2(float.NaN, float.NaN);

        // The flag is true when no card is moving. Mouse-over is resolved only then, so cards in
        // flight are never hovered.
        bool noMoveInProgress = !isCardMoveInProgress();
        // A circle gesture in progress overrides the pointer position. A NaN x means no circle is
        // active.
        var mousePos = !float.IsNaN(m_currentCircleCenter.x) ? m_currentCircleCenter : m_mouseCurrentLocation;
        if (noMoveInProgress)
        {
            m_mouseOverCoords = m_layout.getCellCoords(this, mousePos);
            Card card = null;

            if (m_mouseOverCoords.Valid())
            {
                // Get mouse over position relative to the cell
                Rect rect = m_layout.getCellBounds(this, m_mouseOverCoords);
                Vector2 p = rect.position;
                mouseOverPos = mousePos;
                mouseOverPos -= p;

                // Get the mouse over card
                card = getCard(m_mouseOverCoords);
            }
            viewer = card == null ? null : m_cardViewers[card];
        }

        if (!Equals(viewer, m_mouseOverCard))
        {
            if (m_mouseOverCard != null)
            {
                m_mouseOverCard.setMouseOverPosition(new Vector2(float.NaN, float.NaN));
            }

            m_mouseOverCard = viewer;
            fireMouseOverChanged(viewer);
        }

        if (m_mouseOverCard != null && m_mouseOverCard.isOnGrid())
        {
            m_mouseOverCard.setMouseOverPosition(mouseOverPos);
        }

        // Update the cursor
        Startup.CURSOR cur = Startup.CURSOR.DEFAULT;
        if (m_pointerInputDevice != null)
        {
            if (m_dragDropHandler.isDragInProgress())
            {
                cur = MOVE_CURSOR_CUSTOM;
            }
            else if (m_mouseOverCard != null && !float.IsNaN(mouseOverPos.x))
            {
                if (!m_mouseOverCard.isInteractionEnabled())
                {
                    cur = WAIT_CURSOR;
                }
                else if (m_mouseOverCard.isOnGrid() && m_mouseOverCard.getHotspotForLocation(mouseOverPos, 0) != null)
                {
                    cur = HOTSPOT_CURSOR_CUSTOM;
                }
                else
                {
                    if (m_storyPhase == StoryPhase.CHAPTERS)
                    {
                        cur = MOVE_CURSOR_CUSTOM;
                    }
                }
            }
        }
        Startup.SetCursor( cur );
    }

    private void onPointerInputEvent(PointerInputEvent pointerEvent)
    {
        Vector2 p = pointerEvent.getPointerLocation();
        // Events are ignored while paused or while any card is flying, except drag updates and
        // drag ends, which are always processed.
        bool interactive = !m_isPaused && m_cardFlightAnimations.Count == 0;
        bool updateInstructionPainterState = interactive;

        // Get the click or drag event. The location is in the panel's coordinate system
        m_mouseCurrentLocation = p;

        switch (pointerEvent.getType())
        {
            case PointerInputEvent.Type.MOVED:
            case PointerInputEvent.Type.ENTERED:
                break;

            case PointerInputEvent.Type.EXITED:
                // Leaving resets the location to zero, not to an invalid marker, so mouse-over is
                // computed at the panel origin.
                m_mouseCurrentLocation = Vector2.zero;
                break;

            // Tap handling applies only when the game is unpaused and no card is flying. A busy
            // icon is shown only if more than 10 frames have passed since the last tap or drag, so
            // a gesture does not trigger it twice.
            case PointerInputEvent.Type.CLICKED:
                if (interactive)
                {
                    Achievements.AddAction();
                    if (Time.frameCount - m_lastTapFrame > 10) {
                        ShowBusy(p);
                    }
                    onTap(p, 0);
                }
                break;
            case PointerInputEvent.Type.DOUBLE_CLICKED:
                if (interactive)
                {
                    if (CanDoZoom() && (m_storyPhase == StoryPhase.EPILOGUE || m_storyPhase == StoryPhase.ENDING)) {
                        Achievements.AddAction();
                        if (Time.frameCount - m_lastTapFrame > 10) {
                            ShowBusy(p);
                        }
                        // super large pick radius to make post zoom epilogue simpler
                        onTap(new Vector2(350, 350), 1000);
                    }
                    else if (!m_dragDropHandler.isDragInProgress())
                    {
                        onDoubleClick(p);
                    }
                }
                break;

            case PointerInputEvent.Type.DRAG_STARTED:
            {
                if (interactive)
                {
                    ShowBusy(p);
                    // Starting a drag closes any zoom, because a zoomed card cannot be dragged on
                    // the grid.
                    Unzoom();

                    GridCoords coords = m_layout.getCellCoords(this, p);
                    if (coords.Invalid())
                    {
                        return;
                    }

                    m_draggingCard = takeCard(coords);

                    if (m_draggingCard == null)
                    {
                        // The device is told to cancel, so it stops reporting this drag. Otherwise
                        // later DRAG_UPDATED events would arrive with no card.
                        m_pointerInputDevice.cancelDrag();
                        return;
                    }

                    m_dragDropHandler.startDrag(p, m_draggingCard);
                    if (m_dragDropHandler.isDragInProgress())
                    {
                        m_draggingCard.getShadow().setHeight(0);
                    }
                }
                break;
            }
            case PointerInputEvent.Type.DRAG_UPDATED:
            {
                // Drag updates and drag ends are handled even while paused, so a drag that started
                // earlier is always finished and never left open.
                m_lastTapFrame = Time.frameCount;
                m_dragDropHandler.updateDrag(pointerEvent.getDelta(), m_draggingCard);
                break;
            }
            case PointerInputEvent.Type.DRAG_ENDED:
                m_lastTapFrame = Time.frameCount;
                if (m_dragDropHandler.isDragInProgress())
                {
                    Achievements.AddAction();
                    dropCard(m_draggingCard, m_dragDropHandler.getDragCardBounds(), m_dragDropHandler.getDragStartGridCoords());
                    Rumble.Light();
                }
                m_dragDropHandler.endDrag();
                m_draggingCard = null;
                break;

            case PointerInputEvent.Type.CIRCLE_UPDATED:
            {
                if (interactive && !isDragInProgress())
                {
                    PointerCircleEvent circleEvent = (PointerCircleEvent) pointerEvent;
                    // A circle gesture counts as a tap only when a circle was already in progress
                    // on an earlier event and at least 70% of it has been traced. Because the
                    // centre is stored after this check, the first event of a circle never taps.
                    if (!float.IsNaN(m_currentCircleCenter.x) && circleEvent.getCircleFractionComplete() > 0.7f)
                    {
                        onTap(circleEvent.getCircleCenter(), circleEvent.getCircleRadius());
                    }
                    m_currentCircleCenter = circleEvent.getCircleCenter();
                }
                break;
            }
            case PointerInputEvent.Type.CIRCLE_ENDED:
            {
                m_currentCircleCenter = new Vector2(float.NaN, float.NaN);
                break;
            }
            case PointerInputEvent.Type.CIRCLE_STARTED:
                break;

            default:
                break;
        }

        if (m_dragDropHandler.isDragInProgress())
        {
            updateDraggingCard();
        }

        updateMouseOverCard();
        updateCardBounce();
    }

	/// <summary>
	/// Ignored while a zoom tween runs. If no card has a viewer, any zoom shrinks; if the zoomer
	/// refuses, zoom state is cleared.
	/// </summary>
	private void Zoom( List<Card> cards, GridCoords gridCoords )
	{
		CardZoom zoomer = Startup.GetZoomImage();
		if ( !zoomer.tweening )
		{
            m_zoomed.Clear();

            foreach (var card in cards)
            {
                CardViewer viewer;
                if (m_cardViewers.TryGetValue(card, out viewer))
                {
                    m_zoomed.Add(viewer);
                }
            }

			if ( m_zoomed.Count == 0 )
			{
				m_zoomCoords = GridCoords.INVALID;
				zoomer.Shrink();
			}
			else
			{
                m_zoomCoords = gridCoords;
				if ( !zoomer.Zoom( m_zoomed, GetRectTransform(),m_zoomCoords) )
				{
                    m_zoomed.Clear();
					m_zoomCoords = GridCoords.INVALID;
				}
			}
		}
	}

	private void Unzoom()
	{
		if ( m_zoomed.Count > 0 )
		{
			m_zoomed.Clear();
			m_zoomCoords = GridCoords.INVALID;
			Startup.GetZoomImage().Shrink();
		}
	}

    /// <summary>
    /// Zooming is only available on phones
    /// </summary>
    public static bool CanDoZoom()
    {
        if (Util.IsPhone())
        {
            return true;
        }
        return false;
    }

    private void onDoubleClick(Vector2 location)
    {
        // only zoom in phone mode
        if ( !CanDoZoom() ) {
            return;
        }

        GridCoords gridCoords = m_layout.getGridCellCoords(this, location);
        if (gridCoords.Valid())
        {
			List<Card> cards = m_playingGrid.getCards( gridCoords );
			if ( cards.Count > 0 )
			{	
				// A double tap on the card already zoomed closes the zoom instead of zooming
				// again.
				if ( m_zoomed.Contains( m_cardViewers[cards[0]] ) )
				{
					Unzoom();
                    Rumble.Light();
				}
				else if ( !Startup.GetZoomImage().tweening )
				{
                    Unzoom();
                    Zoom(cards,gridCoords);
                    Rumble.Light();
				}
			}
		}
    }

    /// <summary>
    /// Picks the interactive hotspot under a screen point and returns its centre in screen space.
    /// The cell offset is added back because hotspot centres are relative to the cell.
    /// </summary>
    private LocationTransition _getHotspot(Vector2 screenPos, double pickRadius, out Vector2 outPos)
    {
        Vector2 panelPos;
        ScreenToPanelPosition( screenPos, out panelPos );
        GridCoords gridCoords = m_layout.getGridCellCoords(this, panelPos);
        if (gridCoords.Valid())
        {
            Rect gridCellBounds = m_layout.getGridCellBounds(this, gridCoords);
            Vector2 cellPos = gridCellBounds.position;
            Vector2 pos = panelPos;
            pos -= cellPos;

            Card topCard = m_playingGrid.getTopCard(gridCoords);
            CardViewer viewer = null;
            if (topCard != null)
            {
                viewer = m_cardViewers[topCard];

                if (!viewer.isInTransition())
                {
                    LocationTransition transition = viewer.getHotspotForLocation(pos, pickRadius);

                    if ((transition != null) && viewer.isInteractionEnabled())
                    {
                        PanelToScreenPosition( viewer.getPanel().getHotspotCenter(transition) + cellPos, out outPos);
                        return transition;
                    }
                }
            }
        }

        outPos = Vector2.zero;
        return null;
    }

    /// <summary>
    /// Static access goes through the most recently constructed panel. With none, it returns null
    /// and the zero vector.
    /// </summary>
    public static LocationTransition getHotspot(Vector2 screenPos, double pickRadius, out Vector2 outPos )
    {
        if (null != s_theGridViewerPanel)
        {
            return s_theGridViewerPanel._getHotspot(screenPos, pickRadius, out outPos);
        }
        else
        {
            outPos = Vector2.zero;
            return null;
        }
    }

    public static bool IsDragging()
    {
        if (null != s_theGridViewerPanel)
        {
            return s_theGridViewerPanel.isDragInProgress();
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Shows the busy icon near the top-left of a non-interactive card, offset 35% of the cell's
    /// size from its centre. It is not shown in the epilogue. The tap frame is recorded to suppress
    /// repeats.
    /// </summary>
    private void ShowBusy(Vector2 location)
    {
        GridCoords gridCoords = m_layout.getGridCellCoords(this, location);
        if (gridCoords.Valid())
        {
            Rect gridCellBounds = m_layout.getGridCellBounds(this, gridCoords);
            Vector2 cellPos = gridCellBounds.position;
            Vector2 pos = location;
            pos -= cellPos;

            Card topCard = m_playingGrid.getTopCard(gridCoords);
            if (topCard != null)
            {
                CardViewer viewer = m_cardViewers[topCard];

                if (viewer != null)
                {
                    if (!viewer.isInteractionEnabled() && m_storyPhase != StoryPhase.EPILOGUE)
                    {
                        Vector2 busyLocation;
                        Vector2 busyPanelPosition = gridCellBounds.center;
                        busyPanelPosition.x -= 0.35f*gridCellBounds.width;
                        busyPanelPosition.y -= 0.35f*gridCellBounds.height;
                        PanelToScreenPosition( busyPanelPosition, out busyLocation ); 

                        BusyIcon.Show(busyLocation);

                        m_lastTapFrame = Time.frameCount;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A tap on a card with a hotspot activates that transition and returns. A tap on empty space,
    /// or outside the grid, is passed to every top card, and a single ping sounds, which is
    /// positive if any card has a REGION hotspot.
    /// </summary>
    private void onTap(Vector2 location, double pickRadius)
    {
        GridCoords gridCoords = m_layout.getGridCellCoords(this, location);
        bool tappedWhereNothing = false;
        bool soundToPlay = false;

        // Only effects cell where tap was
        if (gridCoords.Valid())
        {
            Rect gridCellBounds = m_layout.getGridCellBounds(this, gridCoords);
            Vector2 cellPos = gridCellBounds.position;
            Vector2 pos = location;
            pos -= cellPos;

            Card topCard = m_playingGrid.getTopCard(gridCoords);
            CardViewer viewer = null;
            if (topCard != null)
            {
                viewer = m_cardViewers[topCard];

                if (!viewer.isInTransition() && viewer.isInteractionEnabled())
                {
                    LocationTransition transition = null;
                    // The tweak makes every tap select the closest hotspot, whatever its distance.
                    if (TweakerMenu.s_closestHotspot)
                    {
                        pickRadius = float.MaxValue;
                    }
                    
                    transition = viewer.getHotspotForLocation(pos, pickRadius);

                    if (transition != null)
                    {
                        viewer.activateTransition(transition);
                        setSelectedCard(viewer);
                        return;
                    }
                    else
                    {
                        viewer.Tap(pos);
                        if (Settings.GetIsPingEnabled())
                        {
                            if (viewer.isInteractionEnabled())
                            {
                                soundToPlay = null != viewer.getHotspotForStyle(LocationTransition.HotspotStyle.REGION);
                                Startup.Get().PlaySFX(soundToPlay ? Startup.Get().m_sfxPing : Startup.Get().m_sfxPingEmpty);
                                if (soundToPlay)
                                {
                                    Rumble.Light();
                                }
                            }
                            else
                            {
                                Startup.Get().PlaySFX(Startup.Get().m_sfxNonInteractive);
                            }
                        }
                    }
                }
            }
            else
            {
                tappedWhereNothing = true;
            }

        }
        else
        {
            tappedWhereNothing = true;
        }

        if (tappedWhereNothing)
        {
            // loop over all cards
            int rows = m_playingGrid.getRows();
            int cols = m_playingGrid.getCols();

            // tell everything it's been tapped
            for (int row = 0; row < rows; ++row)
            {
                for (int col = 0; col < cols; ++col)
                {
                    Card topCard = m_playingGrid.getTopCard(row, col);
                    if (topCard != null)
                    {
                        CardViewer viewer = m_cardViewers[topCard];

                        if (viewer != null)
                        {
                            Rect gridCellBounds = m_layout.getGridCellBounds(this, new GridCoords(row, col));
                            Vector2 cellPos = gridCellBounds.position;
                            Vector2 pos = location;
                            pos -= cellPos;

                            viewer.Tap(pos);
                            soundToPlay |= null != viewer.getHotspotForStyle(LocationTransition.HotspotStyle.REGION);
                        }
                    }
                }
            }


            // play the tap once
            if (Settings.GetIsPingEnabled())
            {
                Startup.Get().PlaySFX(soundToPlay ? Startup.Get().m_sfxPing : Startup.Get().m_sfxPingEmpty);
                if (soundToPlay)
                {
                    Rumble.Light();
                }
            }
        }

    }

    /// <summary>
    /// Converts a rectangle in grid coordinates to card grid coordinates
    /// </summary>
    /// <param name="coords"></param>
    /// <returns></returns>
    private GridCoords getDisplayedGridCoords(GridCoords coords)
    {
        return getDisplayedGridCoords(m_layout.getCellBounds(this, coords));
    }

    /// <summary>
    /// Converts a rectangle in the grid viewer coordinates into a card grid coordinate
    /// </summary>
    /// <param name="cardBounds"></param>
    /// <returns></returns>
    private GridCoords getDisplayedGridCoords(Rect cardBounds)
    {
        // Scales the grid as though it were drawn at the card's current size, then measures the
        // card's offset in cells. Example: a cell at 2× the card size doubles the grid's width and
        // height around its centre, so a card at that scale maps back to whole cell indices.
        // Fractional results are passed on to GridCoords as they are.
        float scaleX = cardBounds.width / m_cardSize.x;
        float scaleY = cardBounds.height / m_cardSize.y;

        int rows = m_layout.getRows();
        int cols = m_layout.getColumns();

        Rect gridBounds = m_layout.getGridBounds(this);
        Rect scaledGridBounds = GeomUtils.centerScaleRect(gridBounds, scaleX, scaleY);
        // Cell sizes are truncated to whole pixels before dividing. The result can therefore drift
        // slightly on sizes that do not divide evenly.
        int cellWidth = (int) (scaledGridBounds.width / cols);
        int cellHeight = (int) (scaledGridBounds.height / rows);

        int xOff = (int)(cardBounds.x - scaledGridBounds.x);
        int yOff = (int)(cardBounds.y - scaledGridBounds.y);

        return new GridCoords(yOff / (float) cellHeight, xOff / (float) cellWidth);
    }

    /// <summary>
    /// Stacking is allowed when either card has an enabled link naming the other in the matching
    /// direction: UNDER from the top card, or OVER from the bottom card.
    /// </summary>
    private bool canStack(Card over, Card under)
    {
        CardViewer overViewer = m_cardViewers[over];
        var overLinks = m_cardStateManager.getEnabledCardLinks(overViewer);
        foreach (CardLink link in overLinks)
        {
            if (link.getDirection() == Grid.Direction.UNDER && under.Equals(link.getOtherCard()))
            {
                return true;
            }
        }

        CardViewer underViewer = m_cardViewers[under];
        var underLinks = m_cardStateManager.getEnabledCardLinks(underViewer);
        foreach (CardLink link in underLinks)
        {
            if (link.getDirection() == Grid.Direction.OVER && over.Equals(link.getOtherCard()))
            {
                return true;
            }
        }
        return false;
    }

    private void selectAnEmptyCell()
    {
        GridCoords newCoords = m_playingGrid.getEmptyCell();
        if (newCoords.Valid())
        {
            setSelectedGridCoords(newCoords);
        }
    }


    /// <summary>
    /// Moves the card being dragged to the current drag position, either in the zoom view or on the grid.
    /// </summary>
    private void updateDraggingCard()
    {
        // A card dragged from the zoom view is moved by updating the zoomer's target, because its
        // panel is parented to the zoom canvas and not to the grid.
        if (m_draggingCard != null)
        {
            Transform zoomCanvas = Startup.GetZoomCanvas();
            if ( zoomCanvas == m_draggingCard.getPanel().transform.parent )
            {
                CardZoom zoomer = Startup.GetZoomImage();
                zoomer.UpdateTarget(m_dragDropHandler.getDragCardBounds());
            }
            else
            { 
                m_draggingCard.setCardBounds(getDisplayedGridCoords(m_dragDropHandler.getDragCardBounds()),
                    m_dragDropHandler.getDragCardBounds(), false);
                m_draggingCard.getShadow().setHeight(m_dragDropHandler.getDragCardHeight());
            }
        }
    }

    /// <summary>
    /// Re-targets drop animations whose destination cell has been filled, while they were in
    /// flight, by a card they cannot stack on. The replacement flies from the card's current
    /// position, so it continues without jumping. NEW_GAME animations are left alone.
    /// </summary>
    private void recheckDroppingCard()
    {
        List<CardFlightAnimation> replacements = new List<CardFlightAnimation>();

        for (int i = 0; i < m_cardFlightAnimations.Count; i++)
        {
            CardFlightAnimation anim = m_cardFlightAnimations[i];
            if (anim.getMode() != CardAnimationType.NEW_GAME)
            {
                CardViewer viewer = anim.getViewer();
                GridCoords gridCoords = anim.getEndCoords();
                Card targetTopCard = getCard(gridCoords);
                if (targetTopCard != null && !canStack(viewer.getCard(), targetTopCard))
                {
                    // A slot has been taken
                    GridCoords endCoords = anim.getRevertToCoords();
                    // If the fallback cell equals the blocked cell, the card would land on the
                    // same occupied cell again, so any empty cell is chosen instead. getEmptyCell
                    // may also return an invalid cell when the grid is full.
                    if (endCoords.Equals(gridCoords))
                    {
                        // Pick an empty slot
                        endCoords = m_playingGrid.getEmptyCell();
                    }

                    CardFlightAnimation newAnim = new CardFlightAnimation(CardAnimationType.DROP,
                        viewer, anim.getCardBounds(), m_layout.getCellBounds(this, endCoords), endCoords, endCoords);
                    replacements.Add(newAnim);
                    // Removing while iterating forward requires stepping the index back, otherwise
                    // the next animation would be skipped. Replacements are collected separately
                    // and appended after the loop, so they are not re-examined in this pass.
                    m_cardFlightAnimations.RemoveAt(i);
                    --i;
                    newAnim.start();
                }
            }
        }

        m_cardFlightAnimations.AddRange(replacements);
    }

    private void updateFinalTransitionLayer( int elapsedTicks, long elapsedMillis )
    {
        // Run the layer.
        if ( m_winScreenTransitionAnimation != null )
        {
            m_winScreenTransitionAnimation.setElapsedTicks (elapsedTicks, elapsedMillis);
        }
    }


    /// <summary>
    /// Runs once per simulation tick. Drop targets are rechecked first, so animations that finish
    /// this tick land on a valid cell. Finished animations are then collected and placed on the
    /// grid only after the scan, because addCard changes grid contents that the scan reads.
    /// </summary>
    private void updateDragLayer( int elapsedTicks, long elapsedMillis )
    {
        // Update dropping card within results array
        recheckDroppingCard();

        Rectangle4d invalidRect = Rectangle4d.INVALID;

        // Update the state of the running layer.
        if (m_dragDropHandler.isDragInProgress())
        {
            if (m_dragDropHandler.isAnimating() || m_draggingCard.isDisplayChanging() )
            {
                m_dragDropHandler.updateAnimation(elapsedTicks, elapsedMillis);
                updateDraggingCard();
                invalidRect = new Rectangle4d(m_dragDropHandler.getDragCardBounds());
            }
        }

        List<CardFlightAnimation> completeList = new List<CardFlightAnimation>();
        for (int i = 0; i < m_cardFlightAnimations.Count; i++)
        {
            CardFlightAnimation anim = m_cardFlightAnimations[i];
            Rectangle4d animBox = new Rectangle4d(anim.getCardBounds());

            CardViewer viewer = anim.getViewer();
            Rectangle4d shadowBounds = new Rectangle4d(
                viewer.getShadow().getBounds((int) animBox.getX(), (int) animBox.getY()));
            if (!shadowBounds.Invalid())
            {
                animBox.add(shadowBounds);
            }
            
            if (invalidRect.Invalid())
            {
                invalidRect = animBox;
            }
            else
            {
                invalidRect.add(animBox);
            }

            // A stopped animation is taken out of the list here and re-added to the grid below.
            // The later Remove call is therefore a no-op for entries already removed at this
            // point.
            if (!anim.isRunning())
            {
                m_cardFlightAnimations.RemoveAt(i);
                --i;
                completeList.Add(anim);
            }
            else
            {
                CardZoom zoomer = viewer.getPanel().transform.GetComponentInParent<CardZoom>();
                if ( null != zoomer )
                {
                    zoomer.UpdateTarget(anim.getCardBounds());
                }
            }
        }

        foreach (CardFlightAnimation animation in completeList)
        { 
            // Since the card is finished animating, put it back into the grid
            CardViewer viewer = animation.getViewer();

            // A bounced card is returned with byUser true, so its drop sound plays and released
            // under-cards are handled. Other animations count as user actions only when they are
            // drops.
            if (m_bouncingCard == viewer)
            {
                m_bouncingCard = null;
                addCard(viewer, animation.getEndCoords(), true);
            }
            else
            {
                addCard(viewer, animation.getEndCoords(),
                    animation.getMode() == CardAnimationType.DROP);
            }

            // Recording the landing cell prevents updateCardBounce from immediately bouncing the
            // card the user has just dropped.
            if (animation.getMode() == CardAnimationType.DROP)
            {
                m_lastBounceCoords = animation.getEndCoords();
            }

            m_cardFlightAnimations.Remove(animation);
        }

        updateMouseOverCard();
    }

    /// <summary>
    /// Update the pointer animation for pointer devices.
    /// </summary>
    /// <param name="elapsedMillis">Elapsed milliseconds since the last simulation tick.</param>
    /// <returns>Whether or not the animation was updated.</returns>
    private bool updatePointerInputInstructions(long elapsedMillis)
    {
        if (m_pointerInputDevice != null && m_pointerInputDevice.showInstructionsInContext())
        {
            PointerInputInstructionPainter instructionPainter = m_pointerInputDevice.getInstructionPainter();
            if (instructionPainter != null && instructionPainter.isAnimating())
            {
                instructionPainter.update(elapsedMillis);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Update the centers of the card's hotspots
    /// </summary>
    private void updateHotspotCenters()
    {
    }

    /// <summary>
    /// Updates the bounds rectangle for the panel's instruction animation
    /// </summary>
    private void updateInstructionAnimationBounds()
    {
        m_instructionAnimation.setBoundaryRect(m_layout.getGridCellBounds(this, new GridCoords(1, 1)));
    }

    /// <summary>
    /// Determine the union of the provided rectangles.
    /// </summary>
    /// <param name="bounds">Rectangles.</param>
    /// <returns>Union of the rectangles.</returns>
    private Rect union(params Rect[] bounds)
    {
        if ( bounds.Length == 0 )
        {
            return new Rect(0,0,0,0);
        }

        Rect result = bounds[0];
        bool first = true;

        foreach (Rect r in bounds)
        {
            if (first)
            {
                first = false;
            }
            else if (!float.IsNaN(r.xMin)) // NaN values are allowed as a special case.
            {
                result.yMin = Mathf.Min(result.yMin, r.yMin);
                result.yMax = Mathf.Max(result.yMax, r.yMax);
                result.xMin = Mathf.Min(result.xMin, r.xMin);
                result.xMax = Mathf.Max(result.xMax, r.xMax);
            }
        }
        return result;
    }

    /// <summary>
    /// determine whether any cards are on the grid in a manner that suggests a save should be waited upon
    /// </summary>
    /// <returns>true if save should wait</returns>
    public bool InPlayCardsOffGrid()
    {
        // A save written now would capture a card that is in hand or in the air. Such a card is
        // not on the grid and would be lost or misplaced on reload.
        if (m_dragDropHandler.isDragInProgress() || m_draggingCard != null || m_cardFlightAnimations.Count > 0)
        {
            return true;
        }

        foreach (CardViewer cardViewer in m_cardViewers.Values)
        {
            if (cardViewer.isInPlay() && !cardViewer.isOnGrid())
            {
                return true;
            }
        }

        return false;
    }

	public void DoUpdate()
	{
		// if leaving zoom mode
		if ( m_zoomCoords.Valid() && !CanDoZoom() )
		{
			Unzoom();
		}

        // Completes a CHAPTERS transition that was deferred until the zoom had shrunk.
        // setStoryPhase ignores a phase equal to the current one, so the phase is first forced
        // back to PROLOGUE.
        if (m_delayChapterPhase && !Startup.GetZoomImage().tweening) {
            m_delayChapterPhase = false;
            m_storyPhase = StoryPhase.PROLOGUE;
            setStoryPhase(StoryPhase.CHAPTERS,true); 
        }
		
		if (m_simulationClock != null)
        {
            m_simulationClock.update();
        }

        if (m_instructionAnimation.isRunning())
        {
            m_instructionAnimation.Update();
        }

        // Animated cards are repositioned only while no drag is running. While one is, the drag
        // layer drives positioning.
        if (!m_dragDropHandler.isDragInProgress())
        {
            foreach (CardFlightAnimation anim in m_cardFlightAnimations)
            {
                CardViewer viewer = anim.getViewer();
                viewer.getShadow().setHeight(anim.getCurrentHeight());
                viewer.setCardBounds(getDisplayedGridCoords(anim.getCardBounds()), anim.getCardBounds(),false);
            }
        }
        // The image pool is reset every frame, before the card states are updated.
        ActiveGraphicImage.ResetPool();
        m_cardStateManager.doUpdate();
	}

    /// <summary>
    /// Texture logging starts for cards that will load or that are visible. It ends only when a
    /// card reports that it can unload.
    /// </summary>
    private void CheckPreload() {
        foreach (var kvp in m_cardViewers) {
           if (kvp.Value.shouldLoad() || kvp.Value.getPanel().gameObject.activeSelf) {
                VirtualTexture.BeginTextureLog(kvp.Key.getID()); 
            }
            else if (kvp.Value.canUnload()) {
                VirtualTexture.EndTextureLog(kvp.Key.getID());
            }
        }
    }

    void Start()
    {
        StartCoroutine(VirtualTexture.ReleaseTextures());
    }

	void Update()
	{
		if ( !m_isPaused )
		{
			DoUpdate();
            CheckPreload();
        }
	}


    /// <summary>
    /// Debounced autosave: NeedSave sets the counter to 10, so the save runs on the tenth
    /// LateUpdate after the last request; repeated requests restart the countdown. If cards are
    /// still off the grid, the counter is set back to 1 and the save is tried again next frame, so
    /// no save is written mid-drag or mid-flight.
    /// </summary>
    void LateUpdate()
    {
        if ( m_needSave > 0 )
        {
            if ( --m_needSave == 0 )
            {
                if ( InPlayCardsOffGrid() )
                {
                    m_needSave = 1;
                }
                else
                {
                    saveGame();
                    m_needSave = 0;
                }
            }
        }
    }

    //--------------------------------------------------------------------------------
    // Listeners and animations
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Advances the grid's animations on every simulation tick
    /// </summary>
    private class _SimulationClockListener : SimulationClockListener
    {
        private GridViewerPanel m_owner;

        public _SimulationClockListener(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// The drag layer is updated before animations advance, so landings use the positions
        /// reached on the previous tick. Each phase animation is dropped once it is complete.
        /// </summary>
        public void tick(int elapsedTicks, long elapsedMillis)
        {
            m_owner.updateDragLayer(elapsedTicks, elapsedMillis);

            if (m_owner.m_gridInitAnimation != null)
            {
                m_owner.m_gridInitAnimation.setElapsedTicks(elapsedTicks, elapsedMillis);
                if (m_owner.m_gridInitAnimation.getElapsedFraction() >= 1)
                {
                    m_owner.m_gridInitAnimation = null;
                }
            }

            if (m_owner.marginFadeAnimation != null)
            {
                m_owner.marginFadeAnimation.setElapsedTicks(elapsedTicks, elapsedMillis);
                if (m_owner.marginFadeAnimation.getElapsedFraction() >= 1)
                {
                    m_owner.marginFadeAnimation = null;
                }
            }

            if (m_owner.m_winScreenTransitionAnimation != null)
            {
                m_owner.m_winScreenTransitionAnimation.setElapsedTicks(elapsedTicks, elapsedMillis);
                if (m_owner.m_winScreenTransitionAnimation.getElapsedFraction() >= 1)
                {
                    m_owner.m_winScreenTransitionAnimation = null;
                }
            }

            foreach (CardFlightAnimation anim in m_owner.m_cardFlightAnimations)
            {
                anim.setElapsedTicks(elapsedTicks, elapsedMillis);
            }
        }
    }

    private class _InstructionAnimation : InstructionAnimation
    {
        public _InstructionAnimation(GridViewerPanel owner)
        {
        }

        protected override void repaintRequired()
        {
        }
    }

    /// <summary>
    /// Forwards pointer input events to the panel
    /// </summary>
    private class _PointerInputListener : PointerInputListener
    {
        private GridViewerPanel m_owner;

        public _PointerInputListener(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        public void eventOccurred(PointerInputDevice source, PointerInputEvent pointerEvent)
        {
            m_owner.onPointerInputEvent(pointerEvent);
        }

        public void statusChanged(PointerInputDevice source, _PointerInputDevice.Status status, string statusMessage)
        {
        }
    }

    /// <summary>
    /// Keeps the panel up to date with changes to each CardViewer
    /// </summary>
    private class _CardViewerListener : CardViewerListener
    {
        private GridViewerPanel m_owner;

        public _CardViewerListener(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        public void targetChanged(CardViewer source)
        {
            m_owner.updateMouseOverCard();
            m_owner.updateHotspotCenters();
            m_owner.updateCardBounce();
        }

        public void infoChanged(CardViewer source)
        {
        }

        public void locationChanged(CardViewer source)
        {
            m_owner.updateMouseOverCard();
            m_owner.updateCardBounce();
        }

        public void stateChanged(CardViewer source)
        {
            m_owner.updateMouseOverCard();
            m_owner.updateHotspotCenters();
            m_owner.updateCardBounce();
            m_owner.updateMarginGraphics(true);
        }

        public void linksChanged(CardViewer source)
        {
            m_owner.updateCardBounce();
        }

        public void audioFocusCaptured(CardViewer source)
        {
        }

        public void soundtrackAnimationStarted(CardViewer source, LocationLayerGraphic animation)
        {
        }
    }

    /// <summary>
    /// Collapses the grid to a single cell once the epilogue animation stops
    /// </summary>
    private class _AnimationListener : AnimationListener
    {
        private GridViewerPanel m_owner;

        public _AnimationListener(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        public void elapsedFractionChanged(_Animation source, float elapsedFraction)
        {
        }

        /// <summary>
        /// The layout collapses only after the shrink ends, so the epilogue card flight and the
        /// fade use 2×2 cell bounds.
        /// </summary>
        public void animationStopped(_Animation source)
        {
            m_owner.m_layout.setRows(1);
            m_owner.m_layout.setColumns(1);
        }

        public void animationStarted(_Animation source)
        {
        }
    }

    /// <summary>
    /// Animates the grid at the end of the prologue
    /// </summary>
    private class GridInitAnimation : SimulationClockAnimation
    {
        private GridViewerPanel m_owner;

        public GridInitAnimation(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        protected override void elapsedFractionChanged(float elapsedFraction)
        {
            m_owner.m_gridPainter.setPrologueFractionComplete(elapsedFraction);
        }
    }

    /// <summary>
    /// Animates the transition to the win screen
    /// </summary>
    private class WinScreenTransitionAnimation : SimulationClockAnimation
    {
        private GridViewerPanel m_owner;

        public WinScreenTransitionAnimation(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        protected override void elapsedFractionChanged(float elapsedFraction)
        {
            m_owner.m_winScreenPainter.setTransitionFractionComplete(elapsedFraction);
        }
    }

    /// <summary>
    /// Fades the margin graphics in or out
    /// </summary>
    private class MarginFadeAnimation : SimulationClockAnimation
    {
        private GridViewerPanel m_owner;
        private bool fadeIn;

        public MarginFadeAnimation(GridViewerPanel owner, bool fadeIn)
        {
            m_owner = owner;
            this.fadeIn = fadeIn;
        }

        protected override void elapsedFractionChanged(float elapsedFraction)
        {
            // A fade in rises from 0 to 1, and a fade out falls from 1 to 0.
            float alpha = fadeIn ? elapsedFraction : 1 - elapsedFraction;
            m_owner.m_gridPainter.setMarginAlpha(alpha);
        }
    }

    /// <summary>
    /// Shrinks and fades out the grid at the start of the epilogue
    /// </summary>
    private class GridFinalAnimation : AbstractAnimation
    {
        private GridViewerPanel m_owner;

        public GridFinalAnimation(GridViewerPanel owner)
        {
            m_owner = owner;
        }

        protected override void elapsedFractionChanged(float elapsedFraction)
        {
            // Sine easing takes the grid from scale 1 and alpha 1 to scale 0.5 and alpha 0.
            float fraction = InterpFunction.SINE.getInterpFraction(elapsedFraction);
            m_owner.m_gridPainter.setGridScale(MathUtils.interpolate(fraction, 1f, 0.5f));
            m_owner.m_gridPainter.setGridAlpha(MathUtils.interpolate(fraction, 1f, 0f));
        }
    }
}
