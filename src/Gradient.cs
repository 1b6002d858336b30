/*
 * Holds a bounds rectangle with integer gradient and alpha arrays and float range arrays; when the
 * revealed or fine image is missing the constructor sets invalid bounds and null arrays, which
 * isEmpty reports as empty.
 */
using UnityEngine;

public class Gradient
{
    public Gradient(
        awt_BufferedImage revealedImage,
        awt_BufferedImage fineGradientImage,
        awt_BufferedImage coarseGradientImage )
    {
        if ( revealedImage == null || fineGradientImage == null )
        {
            bounds = Rectangle4d.INVALID;
            gradientValues = null;
            fineAlphaValues = null;
            return;
        }
    }

    public
    bool
    isEmpty()
    {
        return bounds.Invalid()
            || gradientValues == null;
    }

    public
    Rectangle4d
    getBounds()
    {
        return bounds;
    }

    Rectangle4d bounds;

    int[] fineAlphaValues;
    int[] coarseAlphaValues;
    int[] gradientValues;
    float[] rangeStartValues;
    float[] rangeEndValues;
    int minGradientValue;
    int maxGradientValue;
}
