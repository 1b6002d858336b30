using System.Collections.Generic;

using UnityEngine;

/// A GridRelativeGraphic is a graphic defined to appear in the location of a 
/// specific grid entry.
public class GridRelativeGraphic : LocationLayerGraphic
{
    //------------------------------------------------------------
    // Class static methods
    // Return the icon associated with this type of object.
    public static Icon ICON = null;

    //------------------------------------------------------------
    // LocationLayerGraphic interface
    protected override 
    List<
        ActiveGraphicImage
    >
    GetGraphicsImpl(
        float elapsedFraction,
        bool doScale,
        GridCoords gridCoords,
        Matrix4x4 mat )
    {
        // Contributes no images of its own; always returns an empty list.
        return ActiveGraphicImage.GetList();
    }

}
