/*
 * Toggle for a menu: each click flips m_on and passes it to the menu's Show. Off clears only the
 * flag, while TurnOff also hides the menu's object.
 */
using UnityEngine;

public class MenuOption : MonoBehaviour
{
    public MenuController m_menu;

    private bool m_on;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

    public void Off()
    {
        m_on = false;
    }

    public void TurnOff()
    {
        m_on = false;
        if (m_menu != null)
        {
            m_menu.gameObject.SetActive(m_on);
        }
    }

    public void OnClicked()
    {
        m_on = !m_on;

        if (m_menu != null)
        {
            m_menu.Show(this, m_on);
        }
    }
}
