/*
 * Turns Unity mouse input into pointer events in panel coordinates. Update polls button state and
 * position each frame, maps the screen position through the attached grid viewer panel or the rect
 * itself, and derives enter, exit, move, click, double-click and drag events, holding back single
 * clicks during a 0.3 second double-click window when zooming is allowed. The nested adapter is a
 * second path: awt-style callbacks from the component passed to setTarget run the same press, drag
 * and release rules through onPressed, onDragged and onReleased. Init must run before Update or
 * setTarget, since both use the rect and adapter it creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

    public class MouseInputDevice : AbstractPointerInputDevice
    {

        /// <summary>
        /// Shared by every instance; as a set, registering the same adapter twice keeps one entry,
        /// and a single RemoveListener call drops it.
        /// </summary>
        private static HashSet<awt_MouseAdapter> s_listeners = new HashSet<awt_MouseAdapter>(); 

        // ClickParameters (when mouse is a click device)
        private double m_clickMaxDistance;
        /// <summary>
        /// In milliseconds, compared with the game-time milliseconds since the press; exceeding it,
        /// like exceeding m_clickMaxDistance in panel units, turns a held press into a drag.
        /// </summary>
        private long m_clickMaxDuration;

        // Event Filtering
        private Filter<awt_MouseEvent> m_eventFilter;
        // Target component
        private awt_Component m_targetComponent;
        // Click/Drag
        private bool m_gestureInProgress;
        /// <summary>
        /// Press time in game-time milliseconds and press position in panel coordinates, the origin
        /// for the drag-start thresholds and for the offset reported in DRAG_UPDATED.
        /// </summary>
        private long m_mouseDownTime;
        private Vector2 m_lastMouseLocation;
        private Vector2 m_mouseDownLocation;
        /// <summary>
        /// DRAG_ENDED reports this point, since on release the pointer may already be somewhere
        /// else.
        /// </summary>
        private Vector2 m_lastDragLocation;
        private bool m_dragInProgress;
        // Adapter
        private awt_MouseAdapter m_mouseListener;

        /// <summary>
        /// The first instance constructed; GetMousePos reads from it, and later instances never
        /// replace it.
        /// </summary>
        private static MouseInputDevice s_inputDevice;

        private RectTransform m_rectTransform;

        /// <summary>
        /// When set, it takes over the screen-to-panel mapping.
        /// </summary>
        public GridViewerPanel m_gridViewerPanel = null;

        public MouseInputDevice()
        {
            if (s_inputDevice == null)
            {
                s_inputDevice = this;
            }
            // Starts outside any panel, so the first in-bounds position seen by Update fires
            // ENTERED.
            m_lastMouseLocation = new Vector2(-1, -1);
        }

        public static void AddListener(awt_MouseAdapter adapter) {
            s_listeners.Add(adapter);
        }

        public static void RemoveListener(awt_MouseAdapter adapter) {
            s_listeners.Remove(adapter);
        }

        public void Init(double clickMaxDistance, long clickMaxDuration, Filter<awt_MouseEvent> eventFilter)
        {
            // The cast throws InvalidCastException when the GameObject has a plain Transform
            // rather than a RectTransform.
            m_rectTransform = (RectTransform)gameObject.transform;
            m_mouseListener = new _MouseAdapter(this);
            // Configure filtering
            this.m_eventFilter = eventFilter;
            // Configure click
            this.m_clickMaxDistance = clickMaxDistance;
            this.m_clickMaxDuration = clickMaxDuration;
            // Default to no initial location
            this.m_mouseDownLocation = new Vector2(0, 0);
            this.m_lastDragLocation = new Vector2(0, 0);
            setClickEnabled(true);
            setDragEnabled(true);
        }

        /// <summary>
        /// Maps a screen point into the rect with its origin at the top-left corner and units of
        /// the rect's own width and height. Example: a 200 by 100 rect covering screen (100, 50) to
        /// (500, 250) maps screen (300, 100) to delta (200, 50), range (400, 200), flipped y 150,
        /// then scaled by 0.5 to (100, 75).
        /// </summary>
        private Vector2 ScreenToUnzoomedPanelPosition(Vector2 screenLocation)
        {
            RectTransform bounds = m_rectTransform;
            //Elements of worldCorners are in the order: bottom left; top left; top right; bottom right. 
            Vector3[] worldCorners = new Vector3[4];
            Vector2[] screenCorners = new Vector2[4];
            bounds.GetWorldCorners(worldCorners);

            for (int i = 0; i < worldCorners.Length; ++i)
            {
                // Corners are projected through the game camera, so the result follows where the
                // panel currently sits on screen.
                screenCorners[i] = RectTransformUtility.WorldToScreenPoint(AutoRenderTexture.GetCamera(AutoRenderTexture.Type.GAME), worldCorners[i]);
            }

            // screenLocation controls which pixel we want to get. The corners tell you where pixel corresponds
            // of the four corners of OUR rect.
            Vector2 screenDelta = screenLocation - screenCorners[0];

            //Take this info and map it to the full-ized space

            Vector2 screenRange = screenCorners[2] - screenCorners[0];
            // Screen y grows upward from the bottom-left corner; flipping makes panel y grow
            // downward from the top.
            screenDelta.y = screenRange.y - screenDelta.y;
            screenDelta.Scale(new Vector2(bounds.rect.width / screenRange.x, bounds.rect.height / screenRange.y));
            return screenDelta;
        }

        /// <summary>
        /// Prefers the grid viewer panel's mapping when one is attached and otherwise uses the rect
        /// mapping; every position Update compares or fires passes through here.
        /// </summary>
        private Vector2 ScreenToPanelPosition(Vector2 screenLocation)
        {
            if (m_gridViewerPanel != null)
            {
                Vector2 panelLocation;
                m_gridViewerPanel.ScreenToPanelPosition(screenLocation, out panelLocation);
                return panelLocation;
            }
            else
            {
                return ScreenToUnzoomedPanelPosition(screenLocation);
            }
        }

        private delegate void mouseEventDelegate(awt_MouseAdapter adapter, awt_MouseWheelEvent e);

        /// <summary>
        /// Calls the delegate once for each registered adapter, in the set's enumeration order.
        /// </summary>
        private void FireEvents(awt_MouseWheelEvent e, mouseEventDelegate d) {
            foreach (awt_MouseAdapter adapter in s_listeners) {
                d(adapter, e);
            }
        }

        /// <summary>
        /// Time and frame of the press that opened the double-click window; -1 means no window is
        /// open, and the resulting difference of GameTime() + 1 exceeds 0.3 for any non-negative
        /// game time.
        /// </summary>
        private float m_lastMouseDown = -1;
        private int m_lastMouseDownFrame = -1;
        /// <summary>
        /// Press position in panel coordinates; CLICKED reports this rather than the release
        /// position, and drag detection measures from it.
        /// </summary>
        private Vector2 m_lastMouseDownPos = Vector2.zero;

        /// <summary>
        /// A release inside the double-click window is held here until the window closes without a
        /// second press, then delivered as CLICKED.
        /// </summary>
        private bool m_pendingClick = false;
        private float m_clickTime = 0.0f;
        private int m_clickFrames = 0;

        private bool m_pendingDoubleClick = false;
        private const float kDoubleClickTime = 0.3f;

        /// <summary>
        /// Set while the button is held during a pause, so the release of that press after
        /// unpausing is not taken as a click.
        /// </summary>
        private bool m_mouseHeldInPause = false;
        private void Update()
        {
            // Paused frames reset every click and double-click state and return before
            // m_lastMouseLocation is updated.
            if (Startup.Paused())
            {
                // All pointer powers are disabled when paused.
                m_lastMouseDown = -1;
                m_lastMouseDownFrame = -1;
                m_pendingClick = false;
                m_pendingDoubleClick = false;
                m_mouseHeldInPause = Input.GetMouseButton(0);
                // NaN makes the distance from the press NaN, and NaN compared with the threshold
                // is false, so no drag is detected until a fresh press sets this again.
                m_lastMouseDownPos = new Vector2(float.NaN, float.NaN);
                return;
            }

            Vector2 newMousePosition = UnityEngine.EventSystems.InputModule.GetMousePos();
            bool newButtonPressed = UnityEngine.EventSystems.InputModule.GetMouseButtonDown(0);
            bool currentButtonPressed = UnityEngine.EventSystems.InputModule.GetMouseButton(0);
            // A release is ignored while the press that produced it began during a pause.
            bool currentButtonReleased = UnityEngine.EventSystems.InputModule.GetMouseButtonUp(0) && m_mouseHeldInPause == false;

            Vector2 currentMousePosition = ScreenToPanelPosition(newMousePosition);

            bool currentButtonClicked = false;
            bool currentButtonDoubleClicked = false;
            Vector2 currentScrollDelta = Input.mouseScrollDelta;

            // Example with zoom allowed: a press at 1.0 s opens the window, a release at 1.1 s
            // sets m_pendingClick, and on the first frame at or after 1.3 s the else branch fires
            // CLICKED; a second press at 1.2 s instead clears the pending click, and the release
            // after it fires DOUBLE_CLICKED.
            float timeSinceLastClick = Startup.GameTime() - m_lastMouseDown;
            int framesSinceLastClick = Startup.GameFrames() - m_lastMouseDownFrame;

            // Inside the double-click window, a release that ends no drag defers the click, and a
            // second press turns the gesture into a pending double click.
            if (GridViewerPanel.CanDoZoom() && timeSinceLastClick < kDoubleClickTime) {
                if (currentButtonReleased && !m_pendingDoubleClick && !m_dragInProgress) {
                    m_pendingClick = true;
                    m_clickTime = timeSinceLastClick;
                    m_clickFrames = framesSinceLastClick;
                }
                if (newButtonPressed) {
                    // Clearing the press time closes the window, so a third quick press opens a
                    // new window instead of counting toward another double click.
                    m_lastMouseDown = -1;
                    m_lastMouseDownFrame = -1;
                    m_pendingClick = false;
                    m_pendingDoubleClick = true;
                }
            }
            else {
                // When zooming is not allowed or the window has passed, each new press opens a
                // window, and any release or held-back release becomes a click in the same frame.
                if (newButtonPressed) {
                    m_lastMouseDown = Startup.GameTime();
                    m_lastMouseDownFrame = Time.frameCount;
                    m_lastMouseDownPos = currentMousePosition;
                }
                if (m_pendingClick || currentButtonReleased) {
                    currentButtonClicked = true;
                    m_pendingClick = false;
                }
            }
            // The double click fires on the release that follows the second press, whether or not
            // the window is still open.
            if (currentButtonReleased && m_pendingDoubleClick) {
                currentButtonDoubleClicked = true;
                m_pendingDoubleClick = false;
            }

            bool mouseMoved = false;
            bool mouseDragged = false;
            if (currentMousePosition != m_lastMouseLocation)
            {
                mouseMoved = true;
            }

            // Joystick input drops the threshold to 1 panel unit, so even small held movement
            // counts as dragging.
            float dragThreshold = Settings.GetDragThreshold();
            if (UnityEngine.EventSystems.InputModule.IsUsingJoystick()) {
                dragThreshold = 1f;
            }
            // Dragging needs the button held and the pointer more than the threshold away from the
            // last recorded press position.
            if ((currentMousePosition - m_lastMouseDownPos).magnitude > dragThreshold)
            {
                mouseDragged = currentButtonPressed;
            }

            // Nothing fires on an idle frame. Otherwise at most one event from the chain below
            // fires, checked in the order press, drag end, drag, double click, click, move; so a
            // press frame fires no MOVED, and a release that ends a drag fires DRAG_ENDED rather
            // than CLICKED.
            if (mouseMoved || newButtonPressed || currentButtonPressed || currentButtonReleased || currentButtonClicked || currentButtonDoubleClicked) {
                //What was the last one?
                bool lastIsInbounds = m_lastMouseLocation.x >= 0 && m_lastMouseLocation.x <= m_rectTransform.rect.width && m_lastMouseLocation.y >= 0 && m_lastMouseLocation.y <= m_rectTransform.rect.height;
                //What is the new one
                bool newIsInbounds = currentMousePosition.x >= 0 && currentMousePosition.x <= m_rectTransform.rect.width && currentMousePosition.y >= 0 && currentMousePosition.y <= m_rectTransform.rect.height;
                // Bounds are inclusive, 0 to width and 0 to height in panel coordinates; crossing
                // them fires ENTERED or EXITED in addition to whatever the chain below fires.
                if (newIsInbounds && !lastIsInbounds) {
                    fireEvent(PointerInputEvent.Type.ENTERED, currentMousePosition, new Vector2(0, 0));
                }
                if (lastIsInbounds && !newIsInbounds){
                    fireEvent(PointerInputEvent.Type.EXITED, currentMousePosition, new Vector2(0, 0));
                }

                // Remember where the mouse initially went down in case we do a drag gesture
                if (newButtonPressed){
                    // Game seconds become milliseconds to compare with m_clickMaxDuration; 1.25 s
                    // becomes 1250.
                    m_mouseDownTime = (long)(Startup.GameTime() * 1000); // convert to millis
                    m_mouseDownLocation = currentMousePosition;
                }
                // If mouse is released, end a drag if one is in progress
                else if (currentButtonReleased && m_dragInProgress) {
                    fireEvent(PointerInputEvent.Type.DRAG_ENDED, m_lastDragLocation, new Vector2(0, 0));
                    m_dragInProgress = false;
                }
                else if (mouseDragged) {
                    if (isDragEnabled())
                    {
                        double distanceMoved = (currentMousePosition - m_mouseDownLocation).magnitude;
                        long deltaTime = ((long) (Startup.GameTime() * 1000)) - m_mouseDownTime;
                        // Example: with m_clickMaxDistance 5 and m_clickMaxDuration 200, moving 3
                        // units after 250 ms starts a drag on duration alone.
                        if (!m_dragInProgress)
                        {

                            // Check to see if we've moved far enough or for long enough to start a drag
                            if (distanceMoved > m_clickMaxDistance || deltaTime > m_clickMaxDuration)
                            {
                                fireEvent(PointerInputEvent.Type.DRAG_STARTED, currentMousePosition, new Vector2(0, 0));
                                m_dragInProgress = true;
                            }
                        }
                        if (m_dragInProgress) {
                            m_lastDragLocation = currentMousePosition;
                            // The delta is the total offset from the press, not the change since
                            // the previous update.
                            fireEvent(PointerInputEvent.Type.DRAG_UPDATED, currentMousePosition,
                                      new Vector2(currentMousePosition.x-m_mouseDownLocation.x, currentMousePosition.y-m_mouseDownLocation.y));
                        }
                    }
                }
                else if (currentButtonDoubleClicked && isClickEnabled()) {
                    fireEvent(PointerInputEvent.Type.DOUBLE_CLICKED, currentMousePosition, new Vector2(0, 0));
                }
                else if (currentButtonClicked && isClickEnabled())
                {
                    fireEvent(PointerInputEvent.Type.CLICKED, m_lastMouseDownPos, new Vector2(0, 0));
                }
                else if (mouseMoved)
                {
                    fireEvent(PointerInputEvent.Type.MOVED, currentMousePosition, new Vector2(0, 0));
                }
            }

            m_lastMouseLocation = currentMousePosition;
            m_mouseHeldInPause &= currentButtonPressed;
        }

        #region AbstractPointerInputDevice abstract class

        public override string getDisplayName()
        {
            return "Mouse";
        }

        /// <summary>
        /// Detaches the adapter from the previous target before attaching it to the new one, so no
        /// component keeps a listener from this device after retargeting; null only detaches.
        /// </summary>
        public override void setTarget(awt_Component targetComponent)
        {
            if (m_targetComponent != null)
            {
                m_targetComponent.removeMouseListener(m_mouseListener);
                m_targetComponent.removeMouseMotionListener(m_mouseListener);
            }

            this.m_targetComponent = targetComponent;

            if (m_targetComponent != null)
            {
                m_targetComponent.addMouseListener(m_mouseListener);
                m_targetComponent.addMouseMotionListener(m_mouseListener);
            }
        }

        #endregion

        #region AbstractPointerInputDevice virtual methods

        /// <summary>
        /// Ends a drag at once at the last drag location; with none in progress it does nothing.
        /// </summary>
        public override void cancelDrag()
        {
            if (m_dragInProgress)
            {
                fireEvent(PointerInputEvent.Type.DRAG_ENDED, m_lastDragLocation, new Vector2(0, 0));
                m_dragInProgress = false;
            }
        }

        public override _PointerInputDevice.Gesture getButtonActivationGesture()
        {
            return _PointerInputDevice.Gesture.CLICK;
        }

        #endregion




        /// <summary>
        /// Returns whether an event is relevant based on our current filter criteria.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool isRelevant(awt_MouseEvent e)
        {
            // With no filter, every event is relevant.
            return m_eventFilter == null || m_eventFilter.accept(e);
        }

        protected void onEntered(Vector2 point)
        {
            fireEvent(PointerInputEvent.Type.ENTERED, point, new Vector2(0, 0));
        }

        protected void onExited(Vector2 point)
        {
            fireEvent(PointerInputEvent.Type.EXITED, point, new Vector2(0, 0));
        }

        protected void onMoved(Vector2 point)
        {
            fireEvent(PointerInputEvent.Type.MOVED, point, new Vector2(0, 0));
        }

        /// <summary>
        /// The adapter path tracks its gesture with its own flag, but writes the same
        /// m_mouseDownTime and m_mouseDownLocation that Update uses.
        /// </summary>
        private void onPressed(Vector2 loc)
        {
            m_mouseDownTime = (long)(Startup.GameTime() * 1000); // convert to millis
            m_mouseDownLocation = loc;
            m_gestureInProgress = true;
        }

        private void onReleased()
        {

            // A release with no relevant press before it, such as one whose press the filter
            // rejected, fires nothing.
            if (!m_gestureInProgress)
            {
                return;
            }

            if (m_dragInProgress)
            {
                fireEvent(PointerInputEvent.Type.DRAG_ENDED, m_lastDragLocation, new Vector2(0, 0));
                m_dragInProgress = false;
            }
            else if (isClickEnabled())
            {
                // Reports the press position, not the release position.
                fireEvent(PointerInputEvent.Type.CLICKED, m_mouseDownLocation, new Vector2(0, 0));
            }

            m_gestureInProgress = false;
        }

        private void onDragged(Vector2 loc)
        {
            // Drags are ignored until a relevant press starts a gesture; the drag-start thresholds
            // match those in Update.
            if (!m_gestureInProgress || !isDragEnabled())
            {
                return;
            }
            double distanceMoved = (loc - m_mouseDownLocation).magnitude;
            long deltaTime = ((long)(Startup.GameTime() * 1000)) - m_mouseDownTime;

            if (!m_dragInProgress)
            {

                // Check to see if we've moved far enough or for long enough to start a drag
                if (distanceMoved > m_clickMaxDistance || deltaTime > m_clickMaxDuration)
                {
                    fireEvent(PointerInputEvent.Type.DRAG_STARTED, loc, new Vector2(0, 0));
                    m_dragInProgress = true;
                }
            }
            if (m_dragInProgress)
            {
                m_lastDragLocation = loc;
                fireEvent(PointerInputEvent.Type.DRAG_UPDATED, loc,
                    new Vector2(loc.x - m_mouseDownLocation.x, loc.y - m_mouseDownLocation.y));
            }
        }

        public void SetGridViewerPanel(GridViewerPanel panel)
        {
            m_gridViewerPanel = panel;
        }

        /// <summary>
        /// Returns panel coordinates from the first instance's last unpaused Update, or (-1, -1)
        /// before any.
        /// </summary>
        public static Vector2 GetMousePos()
        {
            return s_inputDevice.m_lastMouseLocation;
        }

        #region MouseAdapter

        /// <summary>
        /// Forwards awt-style callbacks to the owner; only press and move consult the event filter,
        /// while release, enter, exit and drag pass straight through.
        /// </summary>
        private class _MouseAdapter : awt_MouseAdapter
        {

            private MouseInputDevice m_owner;

            public _MouseAdapter(MouseInputDevice owner)
            {
                this.m_owner = owner;
            }

            public override void mousePressed(awt_MouseEvent e)
            {
                if (m_owner.isRelevant(e))
                {
                    m_owner.onPressed(e.getPoint());
                }
            }

            public override void mouseReleased(awt_MouseEvent e)
            {
                m_owner.onReleased();
            }

            public override void mouseEntered(awt_MouseEvent e)
            {
                m_owner.onEntered(e.getPoint());
            }

            public override void mouseExited(awt_MouseEvent e)
            {
                m_owner.onExited(e.getPoint());
            }

            public override void mouseMoved(awt_MouseEvent e)
            {
                if (m_owner.isRelevant(e))
                {
                    m_owner.onMoved(e.getPoint());
                }
            }

            public override void mouseDragged(awt_MouseEvent e)
            {
                m_owner.onDragged(e.getPoint());
            }
        }
        #endregion
    }
