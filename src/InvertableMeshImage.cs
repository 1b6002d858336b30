/*
 * Adds nothing to InvertableImage; it only provides a separate type.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class InvertableMeshImage : InvertableImage
{
}
