using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks the camera that draws the game or the menu, so code can find it by role. A role with no
/// such camera in the scene gives null (the UI is then drawn straight to the screen).
/// </summary>
public class AutoRenderTexture : MonoBehaviour
{
  public enum Type
  {
    GAME,
    MENU
  }

  public Type m_type = Type.GAME;

  private static Dictionary<Type, Camera> s_cameras = new Dictionary<Type, Camera>();

  /// <summary>
  /// Kept while the camera is switched off, so its role can switch it on again.
  /// </summary>
  void OnEnable()
  {
    s_cameras[m_type] = GetComponent<Camera>();
  }

  void OnDestroy()
  {
    Camera camera;
    if (s_cameras.TryGetValue(m_type, out camera) && camera == GetComponent<Camera>())
    {
      s_cameras.Remove(m_type);
    }
  }

  public static Camera GetCamera(Type type)
  {
    Camera camera;
    s_cameras.TryGetValue(type, out camera);
    return camera;
  }
}
