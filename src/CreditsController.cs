/*
 * Plays credits page by page from an XML resource. Show deserializes the "credits" TextAsset into
 * Credits, and Init turns this object's Text children into style prototypes. An outer state
 * machine then fades the panel in, holds while pages run, and fades or slides out. During HOLD
 * each page is a CreditsDisplay, which clones a prototype per line, centres the block vertically
 * and runs its own fade-in, hold and fade-out timer. NextPage and PrevPage only set m_advancePage,
 * and Update consumes it on the next HOLD frame. Update does nothing until Show has moved the
 * state out of OFF.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine.UI;

public class CreditsController : MenuController
{
    public PageSlider m_menuSlider;
    public Button m_nextButton;
    public Button m_prevButton;
    public GameObject m_background;

    private Credits m_credits;
    private RawImage m_bg;
    private MenuOption m_option;
    private CreditsDisplay m_display;
    private int m_currentPage;
    /// <summary>
    /// Pending manual page step: +1 from NextPage, -1 from PrevPage, 0 when pages advance only by
    /// their own timeout.
    /// </summary>
    private int m_advancePage;
    /// <summary>
    /// Maps a style name to a hidden prototype Text, keyed by the child GameObject's name; Init
    /// fills it once.
    /// </summary>
    private Dictionary<string, Text> m_textPrototypes;
    private bool m_isInitialized;
    /// <summary>
    /// When true, the white background is shown and leaving returns to the menu slider; when false,
    /// the panel is raised above its siblings and leaving calls Startup's OnNewGame.
    /// </summary>
    private bool m_standAlone;
    private bool m_showButtons = true;

    private enum State
    {
        OFF,
        FADE_IN,
        HOLD,
        FADE_OUT
    }

    private State m_state;
    /// <summary>
    /// Counts up during FADE_IN and down during FADE_OUT, over s_fadeTime seconds in both cases.
    /// </summary>
    private float m_stateTimer;
    private const float s_fadeTime = 0.5f;
    private const float s_holdTime = 3f;
    private const string s_creditsFile = "credits";

    [System.Serializable]
    public class CreditsLine
    {
        /// <summary>
        /// Vertical gap added before this line, on top of the running layout position.
        /// </summary>
        [XmlAttribute("m_yOffset")]
        public float m_yOffset;
        [XmlAttribute("m_string")]
        public string m_string;
        /// <summary>
        /// Key into the prototype dictionary; an unknown key logs an error and falls back to the
        /// Text prototype.
        /// </summary>
        [XmlAttribute("m_style")]
        public string m_style = "Text";
    }

    [System.Serializable]
    public class CreditsPage
    {
        [XmlElement("m_lines")]
        public List<CreditsLine> m_lines;
        /// <summary>
        /// Seconds the page stays fully visible between its fade-in and fade-out.
        /// </summary>
        [XmlElement("m_displayTime")]
        public float m_displayTime = 2f;
    }

    [System.Serializable]
    [XmlRoot("Credits")]
    public class Credits
    {
        /// <summary>
        /// Gap added after every line's preferred height when stacking lines.
        /// </summary>
        [XmlElement("m_ySpacing")]
        public float m_ySpacing;
        [XmlElement("m_pages")]
        public List<CreditsPage> m_pages;
        [XmlElement("m_fadeInTime")]
        public float m_fadeInTime = s_fadeTime;
        [XmlElement("m_fadeOutTime")]
        public float m_fadeOutTime = s_fadeTime;
    }

    /// <summary>
    /// One page on screen: it owns the Text clones and their materials and steps through FADE_IN,
    /// HOLD, FADE_OUT and DONE from its own Update, which the controller calls each frame during
    /// HOLD.
    /// </summary>
    private class CreditsDisplay
    {
        private enum State
        {
            FADE_IN,
            HOLD,
            FADE_OUT,
            DONE
        }
        private State m_state;
        private float m_stateTimer;
        private float m_fadeInTime;
        private float m_fadeOutTime;
        private float m_holdTime;
        /// <summary>
        /// When true HOLD never ends; both places in the controller that build a display pass
        /// false.
        /// </summary>
        private bool m_holdForever;

        private Text[] m_text;

        private float m_screenWidth;
        private float m_screenHeight;
        private CreditsPage m_page;
        private Transform m_parent;
        private Dictionary<string, Text> m_textProto;
        private float m_ySpacing;

        public CreditsDisplay(CreditsPage page, Transform parent, Dictionary<string, Text> textProto, 
            float ySpacing, float fadeInTime, float fadeOutTime, bool hold)
        {
            m_page = page;
            m_parent = parent;
            m_textProto = textProto;
            m_ySpacing = ySpacing;
            m_state = State.FADE_IN;
            m_stateTimer = 0f;
            // Builds the line objects immediately, so the page's Text clones exist before the
            // first Update; the layout doesn't use the fade times assigned below.
            UpdateSize();

            m_fadeInTime = fadeInTime;
            m_fadeOutTime = fadeOutTime;
            m_holdTime = page.m_displayTime;
            m_holdForever = hold;
        }

        public void UpdateSize()
        {
            Destroy();
            m_screenWidth = Screen.width;
            m_screenHeight = Screen.height;

            m_text = new Text[m_page.m_lines.Count];
            float y = 0f;
            for (int i = 0; i < m_page.m_lines.Count; i++)
            {
                Text proto = null;
                if (m_textProto.ContainsKey(m_page.m_lines[i].m_style)) {
                    proto = m_textProto[m_page.m_lines[i].m_style];
                }

                if (null == proto)
                {
                    Debug.LogError("Credits line \"" + m_page.m_lines[i].m_string + "\" has illegal style \"" +
                        m_page.m_lines[i].m_style);
                    // Throws KeyNotFoundException if no prototype child is named Text.
                    proto = m_textProto["Text"];
                }
                m_text[i] = GameObject.Instantiate<Text>(proto);
                // Each clone gets its own material, so SetAlpha fades only this line and leaves
                // the prototype's material untouched.
                m_text[i].material = new Material(proto.material);
                m_text[i].transform.SetParent(m_parent, false);
                y += m_page.m_lines[i].m_yOffset;
                RectTransform rectTransform = m_text[i].rectTransform;

                // Provisional 30-unit band around -y; the second loop overwrites it with the
                // centred position.
                rectTransform.offsetMin = new Vector2(0f, -y - 15f);
                rectTransform.offsetMax = new Vector2(0f, -y + 15f);

                m_text[i].text = m_page.m_lines[i].m_string;
                m_text[i].enabled = true;
                y += m_text[i].preferredHeight + m_ySpacing;
            }

            // Starts half the measured height above zero, so the stacked lines straddle the
            // parent's centre.
            y = -0.5f * y;
            for (int i = 0; i < m_page.m_lines.Count; i++)
            {
                y += m_page.m_lines[i].m_yOffset;
                RectTransform rectTransform = m_text[i].rectTransform;

                rectTransform.offsetMin = new Vector2(0f, -y - 15f);
                rectTransform.offsetMax = new Vector2(0f, -y + 15f);

                y += m_text[i].preferredHeight + m_ySpacing;
            }
        }

        public void Update()
        {
            // A resolution change rebuilds and remeasures the lines; a page in DONE is not
            // rebuilt.
            if (m_state != State.DONE &&
                (Screen.width != m_screenWidth ||
                Screen.height != m_screenHeight))
            {
                UpdateSize();
            }

            switch (m_state)
            {
                case State.FADE_IN:
                    m_stateTimer += Time.deltaTime;
                    if (m_stateTimer >= m_fadeInTime)
                    {
                        SetAlpha(1f);
                        // Carries the overshoot into HOLD. With fade-in 0.5, hold 2 and a timer of
                        // 0.52, the hold timer becomes 1.98.
                        m_stateTimer = m_holdTime - m_stateTimer + m_fadeInTime;
                        m_state = State.HOLD;
                    }
                    else
                    {
                        SetAlpha(m_stateTimer / m_fadeInTime);
                    }
                    break;

                case State.HOLD:
                    SetAlpha(1f);
                    if (!m_holdForever)
                    {
                        m_stateTimer -= Time.deltaTime;
                        if (m_stateTimer <= 0f)
                        {
                            // The timer is zero or below here, so adding the fade-out time keeps
                            // the overshoot; FADE_OUT then counts down with alpha = timer /
                            // fadeOutTime.
                            m_stateTimer += m_fadeOutTime;
                            m_state = State.FADE_OUT;
                        }
                    }
                    break;

                case State.FADE_OUT:
                    m_stateTimer -= Time.deltaTime;
                    if (m_stateTimer <= 0f)
                    {
                        SetAlpha(0f);
                        m_stateTimer += m_fadeOutTime;
                        m_state = State.DONE;
                    }
                    else
                    {
                        SetAlpha(m_stateTimer / m_fadeOutTime);
                    }
                    break;

                case State.DONE:
                    SetAlpha(0f);
                    break;
            }
        }

        /// <summary>
        /// Repeated calls do nothing once m_text is null; UpdateSize calls this first to clear any
        /// earlier lines.
        /// </summary>
        public void Destroy()
        {
            if (m_text != null)
            {
                for (int i = 0; i < m_text.Length; i++)
                {
                    // Each line's own material, made in UpdateSize, goes with it.
                    GameObject.Destroy(m_text[i].material);
                    GameObject.Destroy(m_text[i].gameObject);
                }

                m_text = null;
            }
        }

        /// <summary>
        /// Applies alpha to each line's material colour and to its Outline, if it has one, and
        /// deactivates lines at zero so they stop drawing.
        /// </summary>
        public void SetAlpha(float alpha)
        {
            foreach (Text t in m_text)
            {
                Color col = t.material.color;
                col.a = alpha;
                t.material.color = col;
                Outline shadow = t.GetComponent<Outline>();
                if (null != shadow)
                {
                    col = shadow.effectColor;
                    col.a = alpha;
                    shadow.effectColor = col;
                }

                if (alpha > 0f)
                {
                    t.gameObject.SetActive(true);
                }
                else
                {
                    t.gameObject.SetActive(false);
                }
            }
        }

        public bool IsDone()
        {
            return m_state == State.DONE;
        }
    }

    void Awake()
    {
        // The RawImage on this object is the background that the controller's SetAlpha enables and
        // tints.
        m_bg = GetComponent<RawImage>();
        m_state = State.OFF;
        m_stateTimer = 0f;
    }

    /// <summary>
    /// The body runs once. It stores every direct child that has a Text as a prototype under its
    /// GameObject name, with a later duplicate name overwriting an earlier one, hides those
    /// children and hides both page buttons.
    /// </summary>
    private void Init()
    {
        if (!m_isInitialized)
        {
            m_textPrototypes = new Dictionary<string, Text>();
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                Text t = child.GetComponent<Text>();
                if (null != t)
                {
                    m_textPrototypes[t.name] = t;
                    child.gameObject.SetActive(false);
                }
            }
            m_nextButton.gameObject.SetActive(false);
            m_prevButton.gameObject.SetActive(false);
            m_isInitialized = true;
        }
    }

    /// <summary>
    /// Panel-level fade. At zero it hides the background and both buttons. Above zero it shows the
    /// background only when stand-alone; if buttons are enabled, Next is always shown and Prev only
    /// after page 0.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        if (alpha <= 0f)
        {
            m_bg.enabled = false;
            m_nextButton.gameObject.SetActive(false);
            m_prevButton.gameObject.SetActive(false);
        }
        else
        {
            Color col = Color.white;
            col.a = alpha;
            if (!m_standAlone)
            {
                m_bg.enabled = false;
            }
            else
            {
                m_bg.enabled = true;
                m_bg.color = col;
            }
            if (m_showButtons)
            {
                m_nextButton.gameObject.SetActive(true);
                m_prevButton.gameObject.SetActive(m_currentPage > 0);
            }
        }
    }

    /// <summary>
    /// Replaces the current page. A queued step moves by that amount, clamped at 0, so Prev on page
    /// 0 rebuilds page 0; with no step it moves forward one page. Going past the last page starts
    /// FADE_OUT instead of building a display.
    /// </summary>
    private void AdvancePage()
    {
        if (null != m_display)
        {
            m_display.Destroy();
            m_display = null;
        }

        if (m_advancePage != 0)
        {
            m_currentPage += m_advancePage;
            if (m_currentPage < 0)
            {
                m_currentPage = 0;
            }
            m_advancePage = 0;
        }
        else
        {
            m_currentPage++;
        }
        if (m_currentPage >= m_credits.m_pages.Count)
        {
            SetState(State.FADE_OUT);
        }
        else
        {
            bool hold = false;
            m_display = new CreditsDisplay(m_credits.m_pages[m_currentPage], transform, m_textPrototypes,
                m_credits.m_ySpacing, m_credits.m_fadeInTime, m_credits.m_fadeOutTime, hold);
        }
    }

    private void Update()
    {
        switch (m_state)
        {
            case State.OFF:
                break;

            case State.FADE_IN:
                m_stateTimer += Time.deltaTime;
                if (m_stateTimer >= s_fadeTime)
                {
                    SetState(State.HOLD);
                }
                else
                {
                    SetAlpha(m_stateTimer / s_fadeTime);
                }
                break;

            case State.HOLD:
        
                // A null display means the last page has already ended, so the hold ends.
                if (null == m_display)
                {
                    SetState(State.FADE_OUT);
                }
                else
                {
                    m_display.Update();
                    // Either the page finished its own fades or a button queued a step; a step
                    // destroys the outgoing page at once, skipping its fade-out.
                    if (m_display.IsDone() || m_advancePage != 0)
                    {
                        AdvancePage();
                        // Re-applies full panel alpha so the Prev button matches the new
                        // m_currentPage.
                        SetAlpha(1f);
                    }
                }
                break;

            case State.FADE_OUT:
                m_stateTimer -= Time.deltaTime;
                if (m_stateTimer <= 0f)
                {
                    SetAlpha(0f);
                    m_stateTimer = 0f;
                    SetState(State.OFF);
                    if (null != m_display)
                    {
                        m_display.Destroy();
                        m_display = null;
                    }
                    // Clears the option's on flag, so its next click shows the menu again.
                    if (m_option)
                    {
                        m_option.Off();
                    }
                }
                else
                {
                    // Alpha falls towards 0 as the timer runs down; entering from HOLD sets the
                    // timer to s_fadeTime, so the fade starts at 1.
                    SetAlpha(m_stateTimer / s_fadeTime);
                }
                break;

        }
    }

    /// <summary>
    /// Entry actions for each state; the FADE_OUT branch can finish in OFF instead of FADE_OUT.
    /// </summary>
    private void SetState(State newState)
    {
        switch (newState)
        {
            case State.FADE_IN:
                m_stateTimer = 0f;
                break;

            case State.FADE_OUT:
                if (m_standAlone)
                {
                    if (null != m_menuSlider)
                    {
                        m_menuSlider.SetMode(PageSlider.Mode.ON);
                    }
                }
                else
                {
                    Startup.Get().OnNewGame(0);
                }
                // With a PageSlider, the panel slides away instead of fading and the state goes
                // straight to OFF.
                PageSlider slider = GetComponent<PageSlider>();
                if (null != slider)
                {
                    slider.SetMode(PageSlider.Mode.SLIDE_OFF);
                    m_state = State.OFF;
                    return;
                }
                else if (m_state == State.HOLD)
                {
                    // Starts the fade-out from full alpha; from any other state the current timer
                    // value is kept.
                    m_stateTimer = s_fadeTime;
                }
                break;

            // Always starts at page 0 and drops any queued step; m_credits must be loaded and hold
            // at least one page for the indexing below.
            case State.HOLD:
                m_stateTimer = s_holdTime;
                m_currentPage = 0;
                m_advancePage = 0;
                SetAlpha(1f);
                bool hold = false;
                m_display = new CreditsDisplay(m_credits.m_pages[m_currentPage], transform, m_textPrototypes,
                    m_credits.m_ySpacing, m_credits.m_fadeInTime, m_credits.m_fadeOutTime, hold);
                break;

            case State.OFF:
                break;
        }
        m_state = newState;
    }

    /// <summary>
    /// Entry point: records the mode, shows or hides m_background, activates and initialises the
    /// panel, then re-reads the credits from Resources on every call.
    /// </summary>
    public void Show(bool standAlone)
    {
        m_standAlone = standAlone;
        PageSlider slider = GetComponent<PageSlider>();
        if (null != slider)
        {
            slider.SetMode(PageSlider.Mode.ON);
        }
        if (!m_standAlone)
        {
            // Moving the panel to the last sibling makes it draw above the other UI under the same
            // parent.
            transform.SetAsLastSibling();
        }

        if (null != m_background)
        {
            m_background.SetActive(m_standAlone);
        }
        
        gameObject.SetActive(true);
        Init();

        TextAsset textAsset = Resources.Load(s_creditsFile) as TextAsset;
        if (null != textAsset)
        {
            Stream stream = new MemoryStream(textAsset.bytes);
            XmlSerializer deserializer = new XmlSerializer(typeof(Credits));
            // XML element names must match the XmlRoot and XmlElement names on the data classes;
            // if the resource is missing, any earlier m_credits stays in place.
            m_credits = deserializer.Deserialize(stream) as Credits;
        }
        Resources.UnloadAsset(textAsset);

        // A PageSlider handles the entrance, so the panel fade-in is skipped and the pages start
        // at once.
        if (null != slider)
        {
            SetState(State.HOLD);
        }
        else
        {
            SetState(State.FADE_IN);
        }
    }

    /// <summary>
    /// Immediate exit: drops the current page, restores the menu slider and slides this panel off;
    /// without a PageSlider the state is left unchanged.
    /// </summary>
    public void Close()
    {
        if (null != m_display)
        {
            m_display.Destroy();
            m_display = null;
        }
        if (null != m_menuSlider)
        {
            m_menuSlider.SetMode(PageSlider.Mode.ON);
        }
        PageSlider slider = GetComponent<PageSlider>();
        if (null != slider)
        {
            slider.SetMode(PageSlider.Mode.SLIDE_OFF);
            m_state = State.OFF;
        }
    }

    /// <summary>
    /// Only queues the step, which HOLD in Update applies on the next frame; Next gives a light
    /// rumble.
    /// </summary>
    public void NextPage()
    {
        m_advancePage = 1;
        Rumble.Light();
    }
    /// <summary>
    /// Queues a step back, clamped at page 0 by AdvancePage; Prev gives a heavy rumble.
    /// </summary>
    public void PrevPage()
    {
        m_advancePage = -1;
        Rumble.Heavy();
    }
}
