/*
 * Runs the game's options menu: showing and hiding it, the load, save, preset and milestone button
 * strips, the hotspot and full-screen toggles, a yes/no confirm dialog and a language picker. UI
 * events call the public handlers. The load, save and preset strips are built in one container by
 * reusing or cloning its children, with spacing taken from its first two children. UpdateLoadMenu
 * schedules a rebuild that Update runs two frames later in the last load/save mode. ConfirmDialog
 * stores callbacks that OnConfirmOk and OnConfirmCancel later invoke.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Unity adds a CanvasGroup with this component, so the lookup in Awake always finds one.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class OptionMenu : MonoBehaviour
{
    /// <summary>
    /// Callback type for the confirm dialog. Each stored delegate is paired with the int it is
    /// called with.
    /// </summary>
    public delegate void ConfirmDelegate(int arg);

    // True to load, false to save
    private bool m_loadMenu = true;
    /// <summary>
    /// Set by SetPresetsMenu and cleared by SetFileMenu. While true, Update leaves any pending
    /// rebuild waiting, so the preset list is not swapped for manual slots.
    /// </summary>
    private bool m_presetsMenu = false;

    public float m_fadeTime = 0.25f;
    private CanvasGroup m_group = null;
    /// <summary>
    /// Last value passed to Show.
    /// </summary>
    protected bool m_on;

    /// <summary>
    /// Container for the load, save and preset buttons. It needs at least two button children. The
    /// x gap between them sets the spacing of every slot. Its grandparent is shown or hidden by
    /// ShowMilestoneMenu.
    /// </summary>
    public RectTransform m_loadSaveManual = null;
    /// <summary>
    /// Container for milestone buttons. Every child but the last is a milestone button;
    /// SetMilestones moves the last child to sit after the visible ones.
    /// </summary>
    public RectTransform m_loadMilestone = null;
    /// <summary>
    /// Stored by SetMilestones so UpdateMilestoneButtons can reapply the same layout later.
    /// </summary>
    private MilestoneSequence m_milestoneSequence = null;
    private GridViewerPanel m_panel = null;
    /// <summary>
    /// Frame countdown for a delayed rebuild. Zero means nothing is pending.
    /// </summary>
    private int m_updateLoadMenuInTicks = 0;

    public Texture2D m_credits = null;
    public CreditsController m_creditsController = null;

    public Toggle m_pingToggle = null;
    public Toggle m_pingToggle_Switch = null;

    public Sprite m_pingOn = null;
    public Sprite m_pingOff = null;

    public GameObject m_confirmDialog = null;
    public Toggle m_fullScreenToggle = null;

    /// <summary>
    /// Window size saved on entering full screen and restored on leaving it. -1 means nothing has
    /// been saved yet.
    /// </summary>
    private int m_windowWidth = -1;
    private int m_windowHeight = -1; 

    public GameObject m_langSelect = null;

    /// <summary>
    /// Confirm and cancel callbacks with their arguments, set by the ConfirmDialog overloads.
    /// </summary>
    private ConfirmDelegate m_onConfirm = null;
    private int m_onConfirmArg = 0;
    private ConfirmDelegate m_onCancel = null;
    private int m_onCancelArg = 0;

    private void Awake()
    {
        m_group = GetComponent<CanvasGroup>();
        // Keeps the dialog hidden until ConfirmDialog opens it. The field must be assigned in the
        // scene, or this line throws.
        m_confirmDialog.gameObject.SetActive(false);
    }

    private void Update()
    {
        // The check comes before the decrement, so the counter only runs down while the preset
        // list is not showing.
        if(m_updateLoadMenuInTicks > 0 && !m_presetsMenu)
        {
            // After UpdateLoadMenu sets 2, the first frame leaves 1 and the second reaches 0,
            // which triggers the rebuild.
            if(--m_updateLoadMenuInTicks == 0)
            {
                // Rebuilds ten manual slots in whichever mode, load or save, was used last.
                SetFileMenu(m_loadMenu, "manual", 10);
                UpdateMilestoneButtons();
            }
        }
    }

    /// <summary>
    /// Turning on activates the menu, syncs the toggles with the saved ping setting and the real
    /// screen mode, then slides the page in. Turning off closes the book, then slides the page out
    /// or deactivates it. The parent object is toggled with the menu camera only when that camera
    /// exists.
    /// </summary>
    public virtual void Show(bool on)
    {
        // Automatically handle toggling menu and reader
        Camera cam = AutoRenderTexture.GetCamera(AutoRenderTexture.Type.MENU);
        if(null != cam)
        {
            cam.gameObject.SetActive(on);

            transform.parent.gameObject.SetActive(on);
        }

        // look for optional page slider
        PageSlider pageSlider = this.GetComponent<PageSlider>();

        if(on)
        {
            // Turn on menu
            this.gameObject.SetActive(true);

            // Update current hotspot display
            if ( null != m_pingToggle )
            {
                m_pingToggle.isOn = Settings.GetIsPingEnabled();
            }

            // Update current hotspot display
            if ( null != m_pingToggle_Switch )
            {
                m_pingToggle_Switch.isOn = Settings.GetIsPingEnabled();
            }

            if ( null != m_fullScreenToggle )
            {
                m_fullScreenToggle.isOn = Screen.fullScreen;
            }

            // Show
            if (null != pageSlider)
            {
                pageSlider.SetMode(PageSlider.Mode.ON);
            }
        }
        else
        {
            // Close the book
            Book.CloseBook();

            // and Hide the menu
            if(null != pageSlider)
            {
                // With a slider the object stays active here; the slide-off handles hiding it.
                pageSlider.SetMode(PageSlider.Mode.SLIDE_OFF);
            }
            else
            {
                this.gameObject.SetActive(false);
            }
        }

        // Record state
        m_on = on;
    }

    /// <summary>
    /// Shows the grandparents of the two containers as opposites, so only one of the manual or
    /// milestone panels is visible at a time.
    /// </summary>
    private void ShowMilestoneMenu(bool on)
    {
        if ( m_loadSaveManual != null )
        {
            m_loadSaveManual.parent.parent.gameObject.SetActive(!on);
        }
        if ( m_loadMilestone != null )
        {
            m_loadMilestone.parent.parent.gameObject.SetActive(on);
        }
    }

    public void OnLoadClicked()
    {
        Debug.Log("Load clicked");
        // Rebuilds slots "manual0" to "manual9" in load mode.
        SetFileMenu(true, "manual", 10);
        ShowMilestoneMenu(false);
    }

    public void OnSaveClicked()
    {
        Debug.Log("Save clicked");
        // Same ten slots, but in save mode: every slot is clickable and occupied ones are tinted
        // red.
        SetFileMenu(false, "manual", 10);
        ShowMilestoneMenu(false);
    }

    public void OnMilestonesClicked()
    {
        Debug.Log("Milestone clicked");
        ShowMilestoneMenu(true);
    }

    public void OnPresetsClicked()
    {
        Debug.Log("Presets clicked");
        SetPresetsMenu();
        ShowMilestoneMenu(false);
    }

    /// <summary>
    /// Saves the ping setting, swaps the sprite on the toggle's first child and plays matching
    /// feedback. That child must carry an Image, or the sprite assignment fails.
    /// </summary>
    public void OnHotspotToggle( Toggle toggle )
    {
        if ( null != toggle )
        {
            // Update run
            Settings.SetIsPingEnabled( toggle.isOn );

            // Update sprite
            Transform tran = toggle.transform.GetChild(0);
            Image image = tran.GetComponent<Image>();
            if ( toggle.isOn )
            {
                image.sprite = m_pingOn;

                Startup.Get().PlaySFX( Startup.Get().m_sfxMenuSelect );
                Rumble.MenuSuccess();
            }
            else
            {
                image.sprite = m_pingOff;

                Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDeselect );
                Rumble.Light();
            }
        }
    }

    /// <summary>
    /// Going full screen saves the window size, then uses the monitor resolution. Leaving it
    /// restores the saved size. If none is saved, the current size is used. If the saved size
    /// exceeds the monitor, it becomes the monitor minus 128 by 256: a saved 2560x1440 on a
    /// 1920x1080 monitor gives 1792x824.
    /// </summary>
    public void OnFullScreen( bool isFullScreen )
    {
        if ( isFullScreen )
        {
            m_windowWidth = Screen.width;
            m_windowHeight = Screen.height;

            Screen.SetResolution( Screen.currentResolution.width, Screen.currentResolution.height, true );
        }
        else
        {
            if ( m_windowHeight <= 0 || m_windowWidth <= 0 )
            {
                m_windowWidth = Screen.width;
                m_windowHeight = Screen.height;
            }
            else if( m_windowWidth > Screen.currentResolution.width || m_windowHeight > Screen.currentResolution.height )
            {
                m_windowWidth = Screen.currentResolution.width - 128;
                m_windowHeight = Screen.currentResolution.height - 256;
            }

            Screen.SetResolution( m_windowWidth, m_windowHeight, false );
        }


        if ( null != m_fullScreenToggle )
        {
            // Keeps the toggle matching the mode just applied, also when this is called directly
            // rather than from the toggle.
            m_fullScreenToggle.isOn = isFullScreen;
        }
    }

    public void OnFullScreenToggle( Toggle toggle )
    {
        if ( null != toggle )
        {
            OnFullScreen( toggle.isOn );

            Startup.Get().PlaySFX( Startup.Get().m_sfxMenuSelect );
        }
    }

    /// <summary>
    /// Rebuilding also refreshes the milestone buttons, through Update.
    /// </summary>
    public void UpdateLoadMenu()
    {
        // This waits a couple of update ticks to recalculate whether the
        // saves exist
        m_updateLoadMenuInTicks = 2;
    }

    /// <summary>
    /// Reuses the milestone child at index, or clones the template under the template's parent.
    /// Only indices from 2 upward are repositioned, at basePos plus delta times index; for example
    /// basePos.x 100, delta 200 and index 3 give x 700. The label is cleared and listeners removed,
    /// leaving the caller to fill them.
    /// </summary>
    private Button AddButton(int index, string name, Button template, Vector3 basePos, float delta)
    {
        Button newButton = null;
        if(index < m_loadMilestone.childCount)
        {
            newButton = m_loadMilestone.GetChild(index).GetComponent<Button>();
        }
        else
        {
            GameObject newButtonObject = GameObject.Instantiate(template.gameObject, template.transform.parent);
            newButton = newButtonObject.GetComponent<Button>();
        }

        if(null != newButton)
        {
            if(index >= 2) // clone does not match
            {
                Vector3 newChildPosition = basePos;
                newChildPosition.x += delta * index;
                newButton.transform.localPosition = newChildPosition;
            }

            newButton.onClick.RemoveAllListeners();
            newButton.name = name;

            Text buttonText = newButton.GetComponentInChildren<Text>();
            if(null != buttonText)
            {
                buttonText.text = string.Empty;
            }

            newButton.interactable = true;
        }

        return newButton;
    }

    /// <summary>
    /// Shows the first maxMilestones children, at least one, among all but the last. The last child
    /// moves to x = 350 + 200*(max-1), and the width becomes (max+1)*200 + 100. With max 3 that is
    /// x 750 and width 900. If max exceeds the available children, all of them are shown.
    /// </summary>
    public void SetMilestones(MilestoneSequence sequence, GridViewerPanel panel)
    {
        m_milestoneSequence = sequence;
        m_panel = panel;

        if(null == sequence)
        {
            Debug.Log("No milestones!!");
        }
        else if(m_loadMilestone != null)
        {
            if(m_loadMilestone.childCount < 2)
            {
                Debug.Log("Badly set up load menu - needs 2 child objects");
            }
            else
            {
                int maxMilestones = Settings.GetMaxMilestone();
                // A stored maximum of zero or less still shows the first milestone.
                if(maxMilestones < 1) maxMilestones = 1; // display level one at least

                // Set enabled/disabled state of buttons
                for ( int i = 0; i < m_loadMilestone.childCount - 1; ++i)
                {
                    if(i < maxMilestones)
                    {
                        m_loadMilestone.GetChild(i).gameObject.SetActive(true);
                    }
                    else
                    {
                        m_loadMilestone.GetChild(i).gameObject.SetActive(false);
                    }
                }

                // Set position for last button
                Transform last = m_loadMilestone.GetChild(m_loadMilestone.childCount-1);
                Vector3 lpos = last.localPosition;
                lpos.x = 350 + 200 * (maxMilestones - 1);
                last.localPosition = lpos;

                // Set size because Unity wants sizes >= 100% visible content sizes for vert menus
                Vector2 size = m_loadMilestone.sizeDelta;
                size.x = ((maxMilestones+1) * 200) + 100;
                m_loadMilestone.sizeDelta = size;
            }
        }
    }

    public void UpdateMilestoneButtons()
    {
        SetMilestones(m_milestoneSequence, m_panel);
    }

    /// <summary>
    /// Builds one button per TextAsset found under Resources "save". Each button is named "save/"
    /// plus the asset name and loads that preset when clicked. Children beyond the asset count are
    /// hidden. It uses the same layout rules as SetFileMenu.
    /// </summary>
    public void SetPresetsMenu()
    {
        m_presetsMenu = true;

        if ( null == m_loadSaveManual )
        {
            Debug.Log("Badly set up load menu - needs a RectTransform");
            return;
        }

        if ( m_loadSaveManual.childCount < 2 )
        {
            Debug.Log("Badly set up load menu - needs 2 child objects");
            return;
        }

        // Pull the first two buttons
        Button buttonManual = m_loadSaveManual.GetChild(0).GetComponent<Button>();
        Button buttonAuto = m_loadSaveManual.GetChild(1).GetComponent<Button>();
        if( null == buttonManual || null == buttonAuto )
        {
            Debug.Log("Badly set up menu - needs 2 child buttons");
            return;
        }

        TextAsset[] textArray = Resources.LoadAll<TextAsset>("save");

        // Calculate offset of next button
        Vector3 pos = buttonManual.transform.localPosition;
        // Spacing comes from the first two children, so clones land at pos.x + delta*i in the same
        // even row.
        Vector3 positionDeltaBetweenButton = buttonAuto.transform.localPosition - buttonManual.transform.localPosition;
        float delta = positionDeltaBetweenButton.x;


        // Reuse all the buttons available up to last one
        for( int i = 0; i < textArray.Length; ++i)
        {
            Button currentButton = null;

            if ( i < m_loadSaveManual.childCount )
            {
                // Reuse existing button
                Transform child = m_loadSaveManual.GetChild(i);
                child.gameObject.SetActive(true);

                currentButton = child.GetComponent<Button>();
            }
            else
            {
                // Make new button
                GameObject newButtonObject = GameObject.Instantiate( buttonManual.gameObject, buttonManual.transform.parent );
                currentButton = newButtonObject.GetComponent<Button>();
                Vector3 newChildPosition = pos;
                newChildPosition.x += delta * i;
                currentButton.transform.localPosition = newChildPosition;
            }

            if(null != currentButton)
            {
                // Fill out button data

                currentButton.name = "save/" + textArray[i].name;
                currentButton.onClick.RemoveAllListeners();
                // currentButton is declared inside the loop body, so each listener captures its
                // own button and reads its name at click time.
                currentButton.onClick.AddListener( () =>
                {
                    Startup.LoadPresetClicked( currentButton.name );
                } );

                Text buttonText = currentButton.GetComponentInChildren<Text>();
                if(null == buttonText)
                {
                    // Unexpected case
                    Debug.Log("Badly set up load menu - unexpected object that wasn't a button");
                }
                else
                {
                    buttonText.text = textArray[i].name;
                }

                RawImage buttonImage = currentButton.GetComponent<RawImage>();
                if (buttonImage)
                {
                    // Clears any texture a reused button carried.
                    buttonImage.texture = null;
                }

                ColorBlock colorBlock = currentButton.colors;

                currentButton.interactable = true;
                colorBlock.normalColor = Color.white;

                currentButton.colors = colorBlock;
            }
        }

        for( int i = textArray.Length; i < m_loadSaveManual.childCount; ++i)
        {
            m_loadSaveManual.GetChild(i).gameObject.SetActive(false);
        }

        // Scale parent
        // This is the same width rule as the manual slots, using the preset count in place of the
        // range.
        float width = (pos.x * 2) + ((textArray.Length - 1) * delta);

        m_loadSaveManual.sizeDelta = new Vector2( width, m_loadSaveManual.sizeDelta.y );
    }

    /// <summary>
    /// Fills range slots named rootName plus index, e.g. "manual0", cloning the first child when
    /// the container is short. In load mode only slots with an existing save are clickable. In save
    /// mode all slots are clickable and occupied ones are tinted red. The mode is kept in
    /// m_loadMenu for the delayed rebuild.
    /// </summary>
    public void SetFileMenu(bool load, string rootName, int range)
    {
        m_loadMenu = load;
        // Clearing the preset flag lets Update's pending rebuilds run again.
        m_presetsMenu = false;

        if ( null == m_loadSaveManual )
        {
            Debug.Log("Badly set up load menu - needs a RectTransform");
            return;
        }

        if ( m_loadSaveManual.childCount < 2 )
        {
            Debug.Log("Badly set up load menu - needs 2 child objects");
            return;
        }

        // Pull the first two buttons
        Button buttonManual = m_loadSaveManual.GetChild(0).GetComponent<Button>();
        Button buttonAuto = m_loadSaveManual.GetChild(1).GetComponent<Button>();
        if( null == buttonManual || null == buttonAuto )
        {
            Debug.Log("Badly set up menu - needs 2 child buttons");
            return;
        }

        // Calculate offset of next button
        Vector3 pos = buttonManual.transform.localPosition;
        Vector3 positionDeltaBetweenButton = buttonAuto.transform.localPosition - buttonManual.transform.localPosition;
        float delta = positionDeltaBetweenButton.x;

        // Reuse all the buttons available up to last one
        for( int i = 0; i < range; ++i)
        {
            Button currentButton = null;

            if ( i < m_loadSaveManual.childCount )
            {
                // Reuse existing button
                Transform child = m_loadSaveManual.GetChild(i);
                child.gameObject.SetActive(true);

                currentButton = child.GetComponent<Button>();
            }
            else
            {
                // Make new button
                GameObject newButtonObject = GameObject.Instantiate( buttonManual.gameObject, buttonManual.transform.parent );
                currentButton = newButtonObject.GetComponent<Button>();
                Vector3 newChildPosition = pos;
                newChildPosition.x += delta * i;
                currentButton.transform.localPosition = newChildPosition;
            }

            if(null != currentButton)
            {
                // Fill out button data

                currentButton.name = rootName + i;
                currentButton.onClick.RemoveAllListeners();
                if ( load )
                {
                    currentButton.onClick.AddListener( () =>
                    {
                        Startup.LoadManualClicked( currentButton.name );
                    } );
                }
                else
                {
                    currentButton.onClick.AddListener( () =>
                    {
                        Startup.SaveManualClicked( currentButton.name );
                    } );
                }

                Text buttonText = currentButton.GetComponentInChildren<Text>();
                if(null == buttonText)
                {
                    // Unexpected case
                    Debug.Log("Badly set up load menu - unexpected object that wasn't a button");
                }
                else
                {
                    buttonText.text = currentButton.name;
                }

                // The save lookup uses the slot name as its key, so names must stay stable between
                // saving and loading.
                bool exists = Startup.SaveExists(currentButton.name);
                ColorBlock colorBlock = currentButton.colors;

                if ( load )
                {
                    currentButton.interactable = exists;
                    colorBlock.normalColor = Color.white;
                }
                else
                {
                    currentButton.interactable = true;
                    colorBlock.normalColor = (exists) ? Color.red : Color.white;
                }

                currentButton.colors = colorBlock;
            }
        }

        // Hides children left over from a longer list, such as a preset strip with more entries
        // than range.
        for( int i = range; i < m_loadSaveManual.childCount; ++i)
        {
            m_loadSaveManual.GetChild(i).gameObject.SetActive(false);
        }

        // Scale parent
        // The width keeps the first button's x offset as a margin on both sides. For example,
        // pos.x = 100, delta = 150 and range = 10 give 200 + 9 * 150 = 1550.
        float width = (pos.x * 2) + ((range - 1) * delta);

        m_loadSaveManual.sizeDelta = new Vector2( width, m_loadSaveManual.sizeDelta.y );

    }

    // ------------------------------------

    public void ConfirmDialog(string displayText, ConfirmDelegate onConfirm, int onConfirmArg)
    {
        // Clearing the cancel callback stops OnConfirmCancel from re-running a callback left by an
        // earlier two-callback dialog.
        m_onConfirm = onConfirm;
        m_onConfirmArg = onConfirmArg;
        m_onCancel = null;

        Text text = m_confirmDialog.GetComponentInChildren<Text>();
        text.text = displayText;
        // The font is reset each time the dialog opens, so it follows the current language's font.
        text.font = TextTable.GetFont();

        m_confirmDialog.gameObject.SetActive(true);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogOpen );

        // Make sure we are always on top
        transform.SetAsLastSibling();

        Rumble.MenuWarning();
    }

    public void ConfirmDialog(string displayText, ConfirmDelegate onConfirm, int onConfirmArg, ConfirmDelegate onCancel, int onCancelArg)
    {
        // Same as the short overload, but cancelling calls onCancel with onCancelArg.
        m_onConfirm = onConfirm;
        m_onConfirmArg = onConfirmArg;
        m_onCancel = onCancel;
        m_onCancelArg = onCancelArg;

        Text text = m_confirmDialog.GetComponentInChildren<Text>();
        text.text = displayText;
        text.font = TextTable.GetFont();

        m_confirmDialog.gameObject.SetActive(true);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogOpen );

        // Make sure we are always on top
        transform.SetAsLastSibling();

        Rumble.MenuWarning();
    }

    public void OnConfirmOk()
    {
        // Runs the callback before the dialog closes. It must have been set by a ConfirmDialog
        // call. The callback is not cleared afterwards.
        m_onConfirm(m_onConfirmArg);
        m_confirmDialog.gameObject.SetActive(false);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogClose );

        Rumble.MenuSuccess();
    }

    public void OnConfirmCancel()
    {
        // Cancel callbacks are optional; the dialog closes either way.
        if ( null != m_onCancel )
        {
            m_onCancel(m_onCancelArg);
        }
        m_confirmDialog.gameObject.SetActive(false);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogClose );

        Rumble.Light();
    }

    public void OnLanguage()
    {
        // Only opens the picker. OnSetLanguage or OnCloseLanguage closes it.
        m_langSelect.gameObject.SetActive(true);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogOpen );

        Rumble.MenuWarning();
    }

    public void OnSetLanguage(int lang)
    {
        // The int from the UI is cast straight to TextTable.Language. It is applied to the live
        // text table and saved in settings.
        TextTable.Get().SetLanguage((TextTable.Language)lang);
        Settings.SetLanguage( (TextTable.Language)lang );
        m_langSelect.gameObject.SetActive(false);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogClose );

        Rumble.MenuSuccess();
    }

    public void OnCloseLanguage()
    {
        // Closes the picker and leaves the language unchanged.
        m_langSelect.gameObject.SetActive(false);
        Startup.Get().PlaySFX( Startup.Get().m_sfxMenuDialogClose );

        Rumble.Light();
    }
}
