using UnityEngine;

/// <summary>
/// Shared generated resources.
/// </summary>
public static class ResourceUtil
{
  private static Texture2D s_whiteTexture;

  /// <summary>
  /// A plain white texture: as a mask it hides nothing.
  /// </summary>
  public static Texture2D WhiteTexture
  {
    get
    {
      if (s_whiteTexture == null)
      {
        s_whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        s_whiteTexture.name = "White";
        s_whiteTexture.SetPixel(0, 0, new Color(1f, 1f, 1f, 1f));
        s_whiteTexture.Apply();
      }
      return s_whiteTexture;
    }
  }
}
