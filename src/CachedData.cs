/*
 * Pairs a UI Mask reference with a Material, holding no logic of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class CachedData
{
	public Mask m_mask;

	public Material m_maskMaterial;
}
