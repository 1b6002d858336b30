/*
 * Builds a row of numbered save-slot buttons inside m_content each time its menu opens. Show picks
 * load mode when the option's GameObject is named Load and requests ten slots, manual0 to manual9.
 * SetFileMenu takes the first two children as the template and the spacing, then reuses or clones
 * buttons. It wires each button to Startup's load or save handler and marks each slot by whether a
 * save exists.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadSaveMenuController : MenuController {
    public RectTransform m_content;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {

    }

    public override void Show(MenuOption option, bool on)
    {
        bool load = option.name == "Load";
        SetFileMenu(load, "manual", 10);
        base.Show(option, on);
    }

    public void SetFileMenu(bool load, string rootName, int range)
    {
        if (m_content == null)
        {
            Debug.Log("Badly set up load menu - needs a RectTransform");
            return;
        }
        if (m_content.childCount < 2)
        {
            Debug.Log("Badly set up load menu - needs 2 child objects");
            return;
        }

        Button templateButton = m_content.GetChild(0).GetComponent<Button>();
        Button secondButton = m_content.GetChild(1).GetComponent<Button>();
        if (templateButton == null || secondButton == null)
        {
            Debug.Log("Badly set up menu - needs 2 child buttons");
            return;
        }

        Vector3 startPos = templateButton.transform.localPosition;
        // Horizontal step between slots, measured from the first two children; only x is used for
        // placement.
        float spacing = secondButton.transform.localPosition.x - templateButton.transform.localPosition.x;

        for (int i = 0; i < range; i++)
        {
            Button ourButton = null;

            // Existing children keep their own positions; only new clones are placed at startPos
            // plus spacing times the index.
            if (i < m_content.childCount)
            {
                Transform buttonTransform = m_content.GetChild(i);

                buttonTransform.gameObject.SetActive(true);
                ourButton = buttonTransform.GetComponent<Button>();
            }
            else
            {
                GameObject newbutton = Instantiate(templateButton.gameObject, templateButton.transform.parent);
                ourButton = newbutton.GetComponent<Button>();

                Vector3 newposition = startPos;
                newposition.x += spacing * i;
                ourButton.transform.localPosition = newposition;
            }

            if (ourButton != null)
            {
                ourButton.name = rootName + i;
                // Clears old handlers so that reopening the menu doesn't stack listeners on reused
                // buttons.
                ourButton.onClick.RemoveAllListeners();
                if (load)
                {
                    // ourButton is declared inside the loop, so each closure captures its own
                    // button, and the name is read at click time.
                    ourButton.onClick.AddListener(() => { Startup.LoadManualClicked(ourButton.name); });
                }
                else
                {
                    ourButton.onClick.AddListener(() => { Startup.SaveManualClicked(ourButton.name); });
                }

                Text t = ourButton.GetComponentInChildren<Text>();
                if (t == null)
                {
                    Debug.Log("Badly set up load menu - unexpected object that wasn't a button");
                }
                else
                {
                    t.text = ourButton.name;
                }

                // set greyed out for those without a save
                bool saveExists = Startup.SaveExists(ourButton.name);
                ColorBlock colors = ourButton.colors;
                // Loading needs an existing save, so empty slots are disabled; saving always works
                // and tints occupied slots red.
                if (load)
                {
                    ourButton.interactable = saveExists;
                    colors.normalColor = Color.white;
                }
                else
                {
                    ourButton.interactable = true;
                    colors.normalColor = saveExists ? Color.red : Color.white;
                }
                ourButton.colors = colors;
            }
        }

        // Hides surplus children left over from a larger range.
        for (int i = range; i < m_content.childCount; i++)
        {
            m_content.GetChild(i).gameObject.SetActive(false);
        }

        RectTransform parent = (RectTransform)(m_content.parent);
        // Spans both side margins plus every gap, minus the parent's width: startPos.x 100,
        // spacing 150, range 10 and a parent width of 800 give 750.
        m_content.sizeDelta = new Vector2(startPos.x * 2 + spacing * (range-1) - parent.rect.width, m_content.sizeDelta.y);
    }

}
