using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A developer marker of the reach of the pointer's magnet (the pull toward hotspots): shown only
/// with the tweaker's "show magnet" on, and sized to the magnet's radius.
/// </summary>
public class MagnetPointer : MonoBehaviour
{
  void Update()
  {
    Graphic graphic = GetComponent<Graphic>();
    if (graphic != null)
    {
      graphic.enabled = TweakerMenu.s_showMagnet;
    }
    float diameter = 2f * Settings.GetMagnetRadius();
    ((RectTransform)transform).sizeDelta = new Vector2(diameter, diameter);
  }
}
