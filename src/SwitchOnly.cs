/*
 * Destroys its whole GameObject as soon as the component wakes.
 */
using UnityEngine;

public class SwitchOnly : MonoBehaviour
{
    void Awake ()
    {
        Destroy( gameObject );
    }
}
