/*
 * Tracks which card links are enabled or active and drives the state machines of the cards shown
 * in a grid viewer, judging predicates against the current grid and viewer state. Listeners on the
 * grid and on each registered card viewer call update(), which only sets a dirty flag while the
 * manager is enabled. The real work happens when doUpdate() is called: it settles state
 * transitions and viewer scripts until nothing changes, advances the story phase, and then pushes
 * active and enabled link lists to every viewer. Predicates are judged recursively: atomic ones by
 * the kind of their subject, compound ones by ALL, ANY or a boolean formula.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// This class keeps track of the state of the game, and of all cards contained within grid viewer. It updates state expressions as necessary.
/// </summary>
public class CardStateManager : PredicateEvaluator
{
    // ==============================================================================
    // === Instance Data
    // ==============================================================================
    // --- private instance data (alphabetical order)
    private CardViewerListener m_cardListener;
    /// <summary>
    /// Viewers registered through addCard. getViewerForCard searches this list, so a card whose
    /// viewer was never added has no viewer here, and none of its links can be enabled.
    /// </summary>
    private List<CardViewer> m_cardViewers;
    private GridViewerPanel m_gridViewer;
    private bool m_stateCaptureEnabled;
    /// <summary>
    /// Dirty flag set by update() and cleared by doUpdate(). Listener events only set it, so their
    /// effects appear at the next doUpdate call.
    /// </summary>
    private bool m_needUpdate;
    /// <summary>
    /// While false, update() ignores change notifications and leaves the dirty flag as it is.
    /// </summary>
    private bool m_enabled = true;
    /// <summary>
    /// Used only for predicates and transitions whose operator is FORMULA.
    /// </summary>
    private BooleanFormulaParser m_booleanFormulaParser;

    // ==============================================================================
    // === Static Vars
    // ==============================================================================
    private static Logger LOGGER = Logger.getLogger(typeof(CardStateManager));

    /// <summary>
    /// Initializes a new instance of the <see cref="CardStateManager"/> class.
    /// </summary>
    /// <param name="gridViewer">Grid viewer.</param>
    public CardStateManager(GridViewerPanel gridViewer)
    {
        // One listener instance is shared by every card viewer, so doUpdate can detach and
        // reattach the same reference.
        this.m_cardListener = new _CardViewerListener(this);
        this.m_gridViewer = gridViewer;
        this.m_cardViewers = new List<CardViewer>();
        this.m_booleanFormulaParser = new BooleanFormulaParser();

        // The grid listener marks the manager dirty when the grid contents or the mouse-over card
        // change.
        gridViewer.addGridListener(new _GridViewerListener(this));
    }

    /// <summary>
    /// Registers the viewer and subscribes to its changes. List.Add accepts duplicates, so adding a
    /// viewer twice makes doUpdate visit it twice.
    /// </summary>
    public void addCard(CardViewer cardViewer)
    {
        m_cardViewers.Add(cardViewer);
        cardViewer.addCardListener(m_cardListener);
    }

    public void removeCard(CardViewer cardViewer)
    {
        // List.Remove drops only the first matching entry and does nothing if the viewer is
        // absent.
        m_cardViewers.Remove(cardViewer);
        cardViewer.removeCardListener(m_cardListener);
    }
    
    public bool isEnabled()
    {
        return m_enabled;
    }

    /// <summary>
    /// Acts only on a real change. Enabling marks the manager dirty. Disabling does not clear a
    /// flag that is already set, and doUpdate does not check m_enabled, so a pending update still
    /// runs.
    /// </summary>
    public void setEnabled(bool enabled)
    {
        if (m_enabled != enabled)
        {
            m_enabled = enabled;

            if (enabled)
            {
                update();
            }
        }
    }

    /// <summary>
    /// Filters the viewer's current links through isActive, which applies the enabled checks and
    /// then the positional checks.
    /// </summary>
    public List<CardLink> getActiveCardLinks(CardViewer viewer)
    {
        var result = new List<CardLink>();

        foreach (var link in viewer.getCurrentCardLinks())
        {
            if (isActive(link))
            {
                result.Add(link);
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the same location and other-location checks as isActive, but does not check where the
    /// two cards sit relative to each other.
    /// </summary>
    public List<CardLink> getEnabledCardLinks(CardViewer viewer)
    {
        var result = new List<CardLink>();

        foreach (var link in viewer.getCurrentCardLinks())
        {
            if (isEnabled(link, true, true))
            {
                result.Add(link);
            }
        }

        return result;
    }

    /// <summary>
    /// A link without a predicate counts as satisfied.
    /// </summary>
    public bool predicateIsSatisfied(CardLink cardLink)
    {
        var predicate = cardLink.getPredicate();
        if (predicate == null)
        {
            return true;
        }
        return isSatisfied(cardLink.getPredicate());
    }

    public bool predicateIsSatisfied(LocationTransition transition)
    {
        var predicate = transition.getPredicate();
        if (predicate == null)
        {
            return true;
        }
        return isSatisfied(transition.getPredicate());
    }

    /// <summary>
    /// Returns true for a null predicate. An atomic predicate is judged on its subject and then
    /// inverted if it is negated. For example, a negated predicate whose subject check passes gives
    /// false. A compound predicate passes its children, variable values, operator and formula to
    /// predicatesAreSatisfied. Any other predicate type gives false.
    /// </summary>
    public bool isSatisfied(Predicate predicate)
    {
        if (predicate == null)
        {
            return true;
        }

        var isSatisfied = false;

        if (predicate is AtomicPredicate)
        {
            var atomicPredicate = (AtomicPredicate)predicate;

            var satisfied = isSatisfiedNonNegated(atomicPredicate);

            isSatisfied = atomicPredicate.isNegated() ? !satisfied : satisfied;
        }
        else
        {
            if (predicate is CompoundPredicate)
            {
                var compoundPredicate = (CompoundPredicate)predicate;
                isSatisfied = predicatesAreSatisfied(
                                    compoundPredicate.getChildPredicates(),
                                    compoundPredicate.getChildVarValues(),
                                    compoundPredicate.getOperator(),
                                    compoundPredicate.getFormula());
            }
        }

        return isSatisfied;
    }

    /// <summary>
    /// A link is enabled when both cards have a viewer and both cards pass the optional location
    /// checks and the link predicate. A link with no other card is never enabled. When valid
    /// other-card locations are given, a card in transition must have both the source and the
    /// destination location in that list.
    /// </summary>
    public bool isEnabled(CardLink cardLink, bool checkLocation, bool checkOtherLocation)
    {
        // The owning card is the nearest Card ancestor of the link. The other card is the one the
        // link points to.
        var card = cardLink.getAncestorByType<Card>();
        var otherCard = cardLink.getOtherCard();
        if (otherCard == null)
        {
            return false;
        }

        var viewer = getViewerForCard(card);
        var otherCardViewer = getViewerForCard(otherCard);

        if (viewer == null || otherCardViewer == null)
        {
            return false;
        }

        // The link must sit under a SceneLocation equal to this card's current location. A link
        // with no SceneLocation ancestor fails this check.
        if (checkLocation)
        {
            var requiredLocation = cardLink.getAncestorByType<SceneLocation>();
            var currentLocation = viewer.getCurrentLocation();
            if (requiredLocation == null || !requiredLocation.Equals(currentLocation))
            {
                return false;
            }
        }

        if (checkOtherLocation)
        {
            var validLocations = cardLink.getOtherCardLocations();
            // An empty list of valid locations means the other card may be anywhere.
            if (validLocations.Count > 0)
            {
                // For a card in transition, both ends must be valid. With valid locations [A, B],
                // a transition inside A that leads to B passes, and one that leads from A to C
                // fails.
                var currentTarget = otherCardViewer.getTarget();

                if (currentTarget is LocationTransition)
                {
                    if (!cardLink.isEnabledDuringTransitions())
                    {
                        return false;
                    }

                    var transition = (LocationTransition)currentTarget;
                    var transLoc = transition.getAncestorByType<SceneLocation>();
                    var destLoc = transition.getDestLocation();

                    if (!(validLocations.Contains(transLoc) && validLocations.Contains(destLoc)))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!validLocations.Contains(otherCardViewer.getCurrentLocation()))
                    {
                        return false;
                    }
                }
            }
        }

        // A null link predicate passes, because isSatisfied treats null as true.
        if (!isSatisfied(cardLink.getPredicate()))
        {
            return false;
        }

        if (LOGGER.isDebugEnabled())
        {
            LOGGER.debug(cardLink + " is enabled!");
        }

        return true;
    }

    /// <summary>
    /// Requires the link to be enabled, then checks where the two cards are on the grid according
    /// to the link direction. Because isEnabled already rejected a missing other card or viewer,
    /// both viewers are non-null below.
    /// </summary>
    public bool isActive(CardLink cardLink)
    {
        if (!isEnabled(cardLink, true, true))
        {
            return false;
        }

        var card = cardLink.getAncestorByType<Card>();
        var otherCard = cardLink.getOtherCard();
        if (otherCard == null)
        {
            return false;
        }

        var viewer = getViewerForCard(card);
        var otherCardViewer = getViewerForCard(otherCard);

        bool isActive = false;

        var direction = cardLink.getDirection();


        switch (direction)
        {
            // UNDER is active when this viewer lies under the captured other card. Otherwise it is
            // active only for an originating link whose other card is neither in play nor
            // captured.
            case Grid.Direction.UNDER:
                if (viewer.isUnderCapturedCard(otherCardViewer))
                {
                    isActive = true;
                }
                else
                {
                    if (cardLink.isOriginating())
                    {
                        isActive = !m_gridViewer.isInPlay(otherCard) && !m_gridViewer.isCaptured(otherCard);
                    }
                }
                break;
            // OVER mirrors UNDER, using the over-captured check instead.
            case Grid.Direction.OVER:
                if (viewer.isOverCapturedCard(otherCardViewer))
                {
                    isActive = true;
                }
                else
                {
                    if (cardLink.isOriginating())
                    {
                        isActive = !m_gridViewer.isInPlay(otherCard) && !m_gridViewer.isCaptured(otherCard);
                    }
                }
                break;
            // Cardinal links need the other card to be adjacent in exactly that direction.
            // getDirection returns NONE for cards that are off the grid, diagonal or further
            // apart. Any other direction value leaves the link inactive.
            case Grid.Direction.NORTH:
            case Grid.Direction.SOUTH:
            case Grid.Direction.EAST:
            case Grid.Direction.WEST:
                isActive = (getDirection(card, otherCard) == direction);
                break;
            default:
                break;
        }

        if (!isActive)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only marks the manager dirty. Nothing is recomputed until doUpdate runs.
    /// </summary>
    private void update()
    {
        if (!m_enabled)
        {
            return;
        }

        m_needUpdate = true;
    }

    /// <summary>
    /// Does nothing unless update() marked the manager dirty. The flag is cleared before the work
    /// starts, so only changes reported after this pass trigger another one.
    /// </summary>
    public void doUpdate()
    {
        if (!m_needUpdate)
        {
            return;
        }

        m_needUpdate = false;


        // Card listeners are detached so that state and location changes made during this pass do
        // not call update and mark the manager dirty again. They are reattached at the end.
        foreach (var viewer in m_cardViewers)
        {
            viewer.removeCardListener(m_cardListener);
        }

        bool needUpdate;

        // Repeats until a pass in which no viewer reports a script change or an activated auto
        // transition. Each pass first settles all satisfied state transitions, then refreshes each
        // viewer's scripts, predicates and display.
        do
        {
            completeAllStateTransitions();

            needUpdate = false;

            foreach (var viewer in m_cardViewers)
            {
                needUpdate |= viewer.updateScripts();
                viewer.updatePredicates(this);
                viewer.updateDisplay();
                needUpdate |= viewer.activateAutoTransitions();
            }

        } while (needUpdate);

        // The story phase is also checked at the end of every completeAllStateTransitions call.
        // Here it is checked again only while still in the prologue.
        if (m_gridViewer.getStoryPhase() == GridViewerPanel.StoryPhase.PROLOGUE)
        {
            updateStoryPhase();
        }

        // Link display is recomputed once, after the state loop has settled.
        updateLinkDisplay();

        foreach (var viewer in m_cardViewers)
        {
            viewer.addCardListener(m_cardListener);
        }
    }


    /// <summary>
    /// Only ensures that an empty list exists for the viewer. The caller adds the links.
    /// </summary>
    private static void AddCardLinkList(Dictionary<CardViewer, List<CardLink>> dictionary, CardViewer viewer)
    {
        if (!dictionary.ContainsKey(viewer))
        {
            dictionary[viewer] = new List<CardLink>();
        }
    }

    /// <summary>
    /// An active link is recorded for both cards it joins. An enabled link is split by side: if it
    /// passes with only the owning card's location checked, it goes to the owning viewer; if it
    /// passes with only the other card's locations checked, it goes to the other viewer. isActive
    /// and isEnabled both fail when the other card has no viewer, so a null viewer is never used as
    /// a key.
    /// </summary>
    private void updateLinkDisplay()
    {
        var activeLinkData = new Dictionary<CardViewer, List<CardLink>>();
        var enabledLinkData = new Dictionary<CardViewer, List<CardLink>>();

        foreach (var cardView in m_cardViewers)
        {
            // Active links come from the current links only.
            foreach (var link in cardView.getCurrentCardLinks())
            {
                var otherCard = link.getOtherCard();
                var otherCardView = getViewerForCard(otherCard);

                if (isActive(link))
                {
                    AddCardLinkList(activeLinkData, cardView);
                    AddCardLinkList(activeLinkData, otherCardView);

                    activeLinkData[cardView].Add(link);
                    activeLinkData[otherCardView].Add(link);
                }
            }

            // Enabled links are drawn from all of the viewer's links, not only the current ones.
            foreach (var link in cardView.getAllCardLinks())
            {
                var otherCard = link.getOtherCard();
                var otherCardView = getViewerForCard(otherCard);

                if (isEnabled(link, true, false))
                {
                    AddCardLinkList(enabledLinkData, cardView);
                    enabledLinkData[cardView].Add(link);
                }
                if (isEnabled(link, false, true))
                {
                    AddCardLinkList(enabledLinkData, otherCardView);
                    enabledLinkData[otherCardView].Add(link);
                }
            }
        }

        foreach (var cardView in m_cardViewers)
        {
            List<CardLink> activeLinks;
            // TryGetValue leaves the list null when a viewer had no entries, so such viewers
            // receive null rather than an empty list.
            activeLinkData.TryGetValue(cardView, out activeLinks);

            List<CardLink> enabledLinks;
            enabledLinkData.TryGetValue(cardView, out enabledLinks);

            cardView.updateActiveAndEnabledLinks(activeLinks, enabledLinks);
        }
    }

    private void completeAllStateTransitions()
    {
        // A fresh set per top-level call is shared through the recursion, so each transition fires
        // at most once per call.
        completeAllStateTransitions(new HashSet<StateTransition>());
    }

    /// <summary>
    /// For each viewer and each layer, collects the first satisfied forward transition out of the
    /// current state. It then checks the bidirectional transitions of sibling states that lead into
    /// the current state; if one is satisfied in reverse, it returns to that sibling state. All new
    /// states are applied after every viewer has been scanned, and the method recurses with the
    /// same set until no new state is produced.
    /// </summary>
    private void completeAllStateTransitions(HashSet<StateTransition> completedTransitions)
    {
        var newStates = new HashSet<SceneLayerState>();

        foreach (var cardViewer in m_cardViewers)
        {
            var card = cardViewer.getCard();

            // A card counts as unstacked when it is on the grid and has no card under it.
            // Transitions marked unstacked-only need this.
            bool unstackedCard = m_gridViewer.isOnGrid(card) && m_gridViewer.getUnderCard(card) == null;

            var states = cardViewer.getCurrentLayerStates();
            var stateKeys = states.Keys;

            foreach (var key in stateKeys)
            {
                // Keys that are not SceneLayers are treated as having finished their animations.
                var animationIsComplete = true;

                if (key is SceneLayer)
                {
                    animationIsComplete = cardViewer.allAnimationsComplete((SceneLayer)key);
                }

                var currentState = states[key];

                var transitions = currentState.getTransitions();

                foreach (var transition in transitions)
                {
                    // While a layer is still animating, only transitions marked to interrupt the
                    // animation are considered.
                    if (!animationIsComplete && !transition.isInterruptAnimation())
                    {
                        continue;
                    }

                    var satisfied = isSatisfied(transition, unstackedCard, false);

                    if (satisfied)
                    {
                        // A transition that already fired during this call is skipped with a
                        // warning. Each recursion therefore adds at least one new transition to
                        // the set, and the recursion stops once no unfired transition is
                        // satisfied.
                        if (completedTransitions.Contains(transition))
                        {
                            LOGGER.warn(string.Format("Illegal transition loop detected (from {0} to {1}).", currentState, transition.getDestinationState()));
                        }
                        else
                        {
                            CollectionUtils.addIfNotNull(newStates, transition.getDestinationState());
                            completedTransitions.Add(transition);
                            // Only the first satisfied forward transition per state is taken.
                            break;
                        }
                    }
                }


                // Reverse check: suppose sibling state S1 has a bidirectional transition to the
                // current state S2 with predicate P. Once P is false, the card returns to S1,
                // which is the state that owns the transition.
                foreach (var state in currentState.getParentComponent<StateContainer>().getStates())
                {
                    if (state == currentState)
                    {
                        continue;
                    }
                    foreach (var transition in state.getTransitions())
                    {
                        if (! transition.isBidirectional())
                        {
                            continue;
                        }

                        if (currentState.Equals(transition.getDestinationState()))
                        {
                            if (!animationIsComplete && !transition.isInterruptAnimation())
                            {
                                continue;
                            }

                            var satisfied = isSatisfied(transition, unstackedCard, true);

                            if (satisfied)
                            {
                                if (completedTransitions.Contains(transition))
                                {
                                    LOGGER.warn("Illegal transition loop detected (inverse).");
                                }
                                else
                                {
                                    newStates.Add(transition.getAncestorByType<SceneLayerState>());
                                    completedTransitions.Add(transition);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Every getCurrentLayerStates call in this class is paired with
            // releaseCurrentLayerStates once the states have been read.
            cardViewer.releaseCurrentLayerStates();
        }

        // States change only after every viewer has been scanned, so all transitions at this level
        // are judged against the same starting states.
        if (newStates.Count > 0)
        {
            foreach (var state in newStates)
            {
                var stateCardViewer = getViewerForCard(state.getAncestorByType<Card>());
                var container = state.getAncestorByType<StateContainer>();

                if (LOGGER.isDebugEnabled())
                {
                    LOGGER.debug(string.Format("Setting state container {0} to state: {1}", container.getIDPath(1), state));
                }
                stateCardViewer.setState(container, state);
            }

            // Runs another round, because the new states may satisfy further transitions.
            completeAllStateTransitions(completedTransitions);
        }

        // Runs after every level of recursion, so a phase marker state reached at any level is
        // seen.
        updateStoryPhase();
    }

    /// <summary>
    /// Forward direction: with predicates true and inverse false, the result is true == true, which
    /// is true. Reverse direction: the check passes only when the predicates are false. An empty
    /// predicate list gives true, so such a transition never fires in reverse.
    /// </summary>
    private bool isSatisfied(StateTransition transition, bool unstacked, bool inverse)
    {
        if (transition.isUnstackedOnly() && !unstacked)
        {
            return false;
        }

        return predicatesAreSatisfied(transition) == !inverse;
    }

    private bool predicatesAreSatisfied(StateTransition transition)
    {
        return predicatesAreSatisfied(
            transition.getPredicates(),
            transition.getVarValues(),
            transition.getPredicateOperator(),
            transition.getPredicateFormula());
    }

    /// <summary>
    /// A null or empty predicate list counts as satisfied. ALL stops at the first false child, and
    /// ANY stops at the first true child. FORMULA judges every child, stores each result in
    /// varValues under the child's ID, and then evaluates the formula. An operator not listed gives
    /// false.
    /// </summary>
    private bool predicatesAreSatisfied(
        List<Predicate> predicates,
        Dictionary<string, bool> varValues,
        CompoundPredicate.Operator op,
        BooleanFormulaParser.Formula formula)
    {
        if ((predicates == null) || (predicates.Count == 0))
        {
            return true;
        }

        bool result = false;
        switch (op)
        {
            case CompoundPredicate.Operator.ALL:
                result = true;
                foreach (var childPredicate in predicates)
                {
                    var satisfied = isSatisfied(childPredicate);
                    if (!satisfied)
                    {
                        result = false;
                        break;
                    }
                }
                break;
            case CompoundPredicate.Operator.ANY:
                foreach (var childPredicate in predicates)
                {
                    bool satisfied = isSatisfied(childPredicate);
                    if (satisfied)
                    {
                        result = true;
                        break;
                    }
                }
                break;
            case CompoundPredicate.Operator.FORMULA:
                foreach (var childPredicate in predicates)
                {
                    // Writes into the dictionary that was passed in, so the formula reads the
                    // child results keyed by child ID.
                    varValues[childPredicate.getID()] = isSatisfied(childPredicate);
                }
                result = m_booleanFormulaParser.Evaluate(formula, varValues);
                break;
        }

        return result;
    }

    /// <summary>
    /// A null subject passes. Otherwise the subject's card must first pass the card-status check
    /// and must have a registered viewer. The test then depends on the subject's kind. A subject
    /// kind not listed below passes.
    /// </summary>
    private bool isSatisfiedNonNegated(AtomicPredicate predicate)
    {
        var predSubject = predicate.getPredicateSubject();
        bool isSatisfied = true;

        if (predSubject == null)
        {
            isSatisfied = true;
        }
        else
        {
            var subjectCard = predSubject.getAncestorByType<Card>();
            var isTrue = checkCardStatus(subjectCard, predicate.getCardStatus(), predicate.getRequiredCoords(), predicate.isMouseOverOnly());
            if (!isTrue)
            {
                isSatisfied = false;
            }
            else
            {
                var cardViewer = getViewerForCard(subjectCard);

                if (cardViewer == null)
                {
                    isSatisfied = false;
                }
                else
                {
                    if (predSubject is SceneLocation)
                    {
                        // A location subject needs the card's current location to equal it.
                        isSatisfied = (predSubject.Equals(cardViewer.getCurrentLocation()));
                    }
                    else
                    {
                        if (predSubject is LocationTransition)
                        {
                            // A transition subject needs it to be the card's current target.
                            isSatisfied = (predSubject.Equals(cardViewer.getTarget()));
                        }
                        else
                        {
                            if (predSubject is SceneLayerState)
                            {
                                var stateContainer = predSubject.getAncestorByType<StateContainer>();
                                // A state subject needs it to be the current state of its own
                                // container on that card.
                                isSatisfied = predSubject.Equals(cardViewer.getCurrentState(stateContainer));
                            }
                            else
                            {
                                if (predSubject is CardLink)
                                {
                                    isSatisfied = isActive((CardLink)predSubject);
                                }
                                else
                                {
                                    if (predSubject is Script)
                                    {
                                        var script = ((Script)predSubject);
                                        var scriptObject = script.getScriptObject();
                                        // A script without a script object passes. Otherwise the
                                        // script object judges the predicate.
                                        if (scriptObject == null)
                                        {
                                            isSatisfied = true;
                                        }
                                        else
                                        {
                                            isSatisfied = scriptObject.isSatisfied(predicate);
                                        }
                                    }
                                    else
                                    {
                                        if (predSubject is StateTransition)
                                        {
                                            // A transition subject is judged on its predicates
                                            // alone, without the unstacked or animation conditions
                                            // used when transitions fire.
                                            isSatisfied = predicatesAreSatisfied((StateTransition)predSubject);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return isSatisfied;
    }

    /// <summary>
    /// Advances the phase by at most one step per call, when the project's marker state for the
    /// current phase is among its card's current layer states: prologue end state moves PROLOGUE to
    /// CHAPTERS, epilogue begin state moves CHAPTERS to EPILOGUE, and ending transition state moves
    /// EPILOGUE to ENDING. A missing project, a missing marker or any other phase changes nothing.
    /// </summary>
    private void updateStoryPhase()
    {
        var project = m_gridViewer.getProject();

        if (project == null)
        {
            return;
        }

        switch (m_gridViewer.getStoryPhase())
        {
            case GridViewerPanel.StoryPhase.PROLOGUE:
                var prologueEndState = project.getPrologueEndState();
                if (prologueEndState != null)
                {
                    var card = prologueEndState.getAncestorByType<Card>();
                    // Looks up the viewer through the grid viewer rather than through the
                    // registered list.
                    var cardViewer = m_gridViewer.getCardViewer(card);

                    var layerStates = cardViewer.getCurrentLayerStates();
                    if (layerStates.ContainsValue(prologueEndState))
                    {
                        cardViewer.releaseCurrentLayerStates();
                        m_gridViewer.setStoryPhase(GridViewerPanel.StoryPhase.CHAPTERS, true);
                    }
                    else
                    {
                        cardViewer.releaseCurrentLayerStates();
                    }
                }
                break;
            case GridViewerPanel.StoryPhase.CHAPTERS:
                var epilogueBeginState = project.getEpilogueBeginState();
                if (epilogueBeginState != null)
                {
                    var card = epilogueBeginState.getAncestorByType<Card>();
                    var cardViewer = m_gridViewer.getCardViewer(card);

                    var layerStates = cardViewer.getCurrentLayerStates();
                    if (layerStates.ContainsValue(epilogueBeginState))
                    {
                        cardViewer.releaseCurrentLayerStates();
                        m_gridViewer.setStoryPhase(GridViewerPanel.StoryPhase.EPILOGUE, true);
                    }
                    else
                    {
                        cardViewer.releaseCurrentLayerStates();
                    }
                }
                break;
            case GridViewerPanel.StoryPhase.EPILOGUE:
                var endState = project.getEndingTransitionState();
                if (endState != null)
                {
                    var card = endState.getAncestorByType<Card>();
                    var layerStates = m_gridViewer.getCardViewer(card).getCurrentLayerStates();
                    if (layerStates.ContainsValue(endState))
                    {
                        m_gridViewer.getCardViewer(card).releaseCurrentLayerStates();
                        m_gridViewer.setStoryPhase(GridViewerPanel.StoryPhase.ENDING, true);
                    }
                    else
                    {
                        m_gridViewer.getCardViewer(card).releaseCurrentLayerStates();
                    }
                }
                break;
            default:
                break;

        }
    }

    /// <summary>
    /// A mouse-over-only predicate fails whenever the mouse is not over the card. NONE always
    /// passes. ON_GRID needs valid coordinates. AT_COORDS compares the card's coordinates, and
    /// CAPTOR_AT_COORDS compares the coordinates of the card's captor. A missing captor or an
    /// unlisted status fails.
    /// </summary>
    private bool checkCardStatus(Card subjectCard, AtomicPredicate.CardStatus cardStatus, GridCoords requiredCoords, bool mouseOverOnly)
    {
        if (mouseOverOnly && !m_gridViewer.isMouseOver(subjectCard))
        {
            return false;
        }

        bool isTrue = false;
        switch (cardStatus)
        {
            case AtomicPredicate.CardStatus.NONE:
                isTrue = true;
                break;
            case AtomicPredicate.CardStatus.IN_PLAY:
                isTrue = m_gridViewer.isInPlay(subjectCard);
                break;
            case AtomicPredicate.CardStatus.ON_GRID:
                isTrue = m_gridViewer.getCoords(subjectCard).Valid();
                break;
            case AtomicPredicate.CardStatus.AT_COORDS:
                var subjectCoords = m_gridViewer.getCoords(subjectCard);
                isTrue = requiredCoords.Equals(subjectCoords);
                break;
            case AtomicPredicate.CardStatus.CAPTOR_AT_COORDS:
                var captorViewer = m_gridViewer.getCaptorCardViewer(subjectCard);
                if (captorViewer == null)
                {
                    isTrue = false;
                }
                else
                {
                    isTrue = requiredCoords.Equals(m_gridViewer.getCoords(captorViewer.getCard()));
                }
                break;
            default:
                break;

        }
        return isTrue;
    }

    /// <summary>
    /// Linear search that returns the first registered viewer showing the card, or null if there is
    /// none, including for a null card.
    /// </summary>
    private CardViewer getViewerForCard(Card card)
    {
        foreach (var viewer in m_cardViewers)
        {
            if (viewer.getCard().Equals(card))
            {
                return viewer;
            }
        }
        return null;
    }


    /*
     * Returns the cardinal direction from one card to the other (in case that is relevant).
     */
    private Grid.Direction getDirection(Card fromCard, Card toCard)
    {
        // From row 2, column 3, a card at row 2, column 4 is EAST and a card at row 3, column 3 is
        // SOUTH. So columns grow eastwards and rows grow southwards. Diagonal cards, cards two or
        // more cells apart, and off-grid cards give NONE.
        var fromCoords = m_gridViewer.getGridCoords(fromCard);
        var toCoords = m_gridViewer.getGridCoords(toCard);

        if (fromCoords.Invalid() || toCoords.Invalid())
        {
            return Grid.Direction.NONE;
        }

        if (fromCoords.getRow() == toCoords.getRow())
        {
            if (fromCoords.getCol() == toCoords.getCol() - 1)
            {
                return Grid.Direction.EAST;
            }
            if (fromCoords.getCol() == toCoords.getCol() + 1)
            {
                return Grid.Direction.WEST;
            }
        }
        if (fromCoords.getCol() == toCoords.getCol())
        {
            if (fromCoords.getRow() == toCoords.getRow() - 1)
            {
                return Grid.Direction.SOUTH;
            }
            if (fromCoords.getRow() == toCoords.getRow() + 1)
            {
                return Grid.Direction.NORTH;
            }
        }
        return Grid.Direction.NONE;
    }

    // ==============================================================================
    // === Start of non-static inner classes
    // ==============================================================================
	public class _GridViewerListener : GridViewerListener
	{
		/// <summary>
		/// The manager whose dirty flag this listener sets.
		/// </summary>
		private CardStateManager m_owner;

		public _GridViewerListener(CardStateManager owner)
		{
			this.m_owner = owner;
		}

		#region GridViewerListener members
		/// <summary>
		/// Changes in selection, viewer creation and viewer deletion do not mark the manager dirty.
		/// </summary>
		public void selectionChanged(GridViewerPanel source, CardViewer cardViewer)
		{
		}

		public void gridContentsChanged(GridViewerPanel source)
		{
			m_owner.update();
		}

		/// <summary>
		/// Mouse-over changes matter because atomic predicates can require the mouse to be over a
		/// card.
		/// </summary>
		public void mouseOverChanged(GridViewerPanel source, CardViewer overCardViewer)
		{
			m_owner.update();
		}

		public void cardViewerCreated(GridViewerPanel source, CardViewer cardViewer)
		{
		}

		public void cardViewerDeleted(GridViewerPanel source, CardViewer cardViewer)
		{
		}
		#endregion GridViewerListener members
	}

	private class _CardViewerListener : CardViewerListener
	{
		/// <summary>
		/// The manager whose dirty flag this listener sets. doUpdate detaches this listener from
		/// every viewer while a pass runs.
		/// </summary>
		private CardStateManager m_owner;

		public _CardViewerListener(CardStateManager owner)
		{
			this.m_owner = owner;
		}

		#region CardViewerListener members
		/// <summary>
		/// State and location changes can alter predicate results, so they mark the manager dirty.
		/// </summary>
		public void stateChanged(CardViewer source)
		{
			m_owner.update();
		}

		public void locationChanged(CardViewer source)
		{
			m_owner.update();
		}

		/// <summary>
		/// Changes in info, links, audio focus and soundtrack animation do not mark the manager
		/// dirty.
		/// </summary>
		public void infoChanged(CardViewer source)
		{
		}

		/// <summary>
		/// A target change marks the manager dirty only when the new target is a location
		/// transition.
		/// </summary>
		public void targetChanged(CardViewer source)
		{
			if (source.getTarget() is LocationTransition)
			{
				m_owner.update();
			}
		}

		public void linksChanged(CardViewer source)
		{
		}

		public void audioFocusCaptured(CardViewer source)
		{
		}

		public void soundtrackAnimationStarted(CardViewer source, LocationLayerGraphic animation)
		{
		}
		#endregion CardViewerListener members
	}
}
