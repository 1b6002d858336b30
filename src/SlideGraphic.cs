using System.Collections.Generic;
using UnityEngine;

/** A slide graphic; it currently yields no images.
 */
public class SlideGraphic : LocationLayerGraphic
{
    public static Icon ICON = null;

    public SlideGraphic()
    {
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        // A new empty list is returned each call, never null.
        return ActiveGraphicImage.GetList();
    }
}
