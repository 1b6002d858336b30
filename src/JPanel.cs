using UnityEngine;

/// <summary>
/// A container that converts between screen positions and its own panel coordinates (x right and
/// y down from its top-left corner, in its rect's units).
/// </summary>
public class JPanel : awt_Container
{
    public void ScreenToPanelPosition(Vector2 screen, out Vector2 panel)
    {
        panel = GeomUtils.ScreenToPanelPosition(GetRectTransform(), screen, true);
    }

    /// <summary>
    /// The inverse of ScreenToPanelPosition, from the same screen corners.
    /// </summary>
    public void PanelToScreenPosition(Vector2 panel, out Vector2 screen)
    {
        RectTransform bounds = GetRectTransform();
        //Elements of worldCorners are in the order: bottom left; top left; top right; bottom right.
        Vector3[] worldCorners = new Vector3[4];
        bounds.GetWorldCorners(worldCorners);
        Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(null, worldCorners[0]);
        Vector2 screenRange = RectTransformUtility.WorldToScreenPoint(null, worldCorners[2]) - bottomLeft;

        Vector2 delta = new Vector2(panel.x, bounds.rect.height - panel.y);
        delta.Scale(new Vector2(screenRange.x / bounds.rect.width, screenRange.y / bounds.rect.height));
        screen = bottomLeft + delta;
    }
}
