/*
 * Declares a class with no fields and a parameterless constructor.
 */
using UnityEngine;

public class ParallaxedImage
{
    public ParallaxedImage() {
    }
}
