using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The book on screen that opens into the menu. Its button (wired by the scene to Open and to
/// Startup.PauseClicked) shows it open; CloseBook shows it closed again as the menu hides.
/// interactable switches its button, off while the splash or the end runs.
/// </summary>
public class Book : MonoBehaviour
{
  /// <summary>
  /// Shown while the book is open, and m_closed while it is closed.
  /// </summary>
  public GameObject m_open;

  public GameObject m_closed;

  private static Book s_book;

  public bool interactable
  {
    get
    {
      Button button = GetComponent<Button>();
      return button == null || button.interactable;
    }
    set
    {
      Button button = GetComponent<Button>();
      if (button != null)
      {
        button.interactable = value;
      }
    }
  }

  void OnEnable()
  {
    s_book = this;
  }

  public void Open()
  {
    Show(true);
  }

  public static void CloseBook()
  {
    if (s_book != null)
    {
      s_book.Show(false);
    }
  }

  private void Show(bool open)
  {
    if (m_open != null)
    {
      m_open.SetActive(open);
    }
    if (m_closed != null)
    {
      m_closed.SetActive(!open);
    }
  }
}
