/*
 * Base menu: Show only activates or deactivates the menu's GameObject; subclasses add their own
 * setup first.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuController : MonoBehaviour
{
    public virtual void Show(MenuOption option, bool on)
    {
        gameObject.SetActive(on);
    }
}
