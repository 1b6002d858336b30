/*
 * Single-instance component holding an inspector-set client ID and secret, with no behaviour.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class GogGalaxyManager : MonoBehaviour
{
	public string clientID;
	public string clientSecret;
}
