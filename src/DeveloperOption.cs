/*
 * Destroys its own GameObject on Awake; SetEnable ignores its flag.
 */
using UnityEngine;

public class DeveloperOption : MonoBehaviour
{
    void Awake()
    {
        Destroy(gameObject);
    }

    static public void SetEnable(bool enable)
    {
        // Do nothing.
    }
}
