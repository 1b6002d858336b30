// Stand-in for part of the Unity engine, written for this project: cameras, kept as state with the
// projection worked out for WorldToScreenPoint. Nothing is rendered.
using System;

namespace UnityEngine
{
  public sealed class Camera : Behaviour
  {
    public float depth { get; set; }
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public bool useOcclusionCulling { get; set; } = true;
    public RenderTexture targetTexture { get; set; }

    // The first enabled camera on an active object tagged "MainCamera".
    public static Camera main
    {
      get
      {
        foreach (Component c in StandIn.s_components)
        {
          Camera cam = c as Camera;
          if (cam != null && cam.isActiveAndEnabled && cam.gameObject.tag == "MainCamera")
          {
            return cam;
          }
        }
        return null;
      }
    }

    public int pixelWidth
    {
      get { return targetTexture == null ? Screen.width : targetTexture.width; }
    }

    public int pixelHeight
    {
      get { return targetTexture == null ? Screen.height : targetTexture.height; }
    }

    // Pixels per world unit at the given distance in front of the camera.
    private float PixelsPerUnit(float distance)
    {
      if (orthographic)
      {
        return pixelHeight / (2f * orthographicSize);
      }
      return pixelHeight / (2f * distance * (float)Math.Tan(60.0 * Math.PI / 360.0));
    }

    public Vector3 WorldToScreenPoint(Vector3 position)
    {
      Vector3 local = transform.worldToLocalMatrix.MultiplyPoint(position);
      float k = PixelsPerUnit(local.z);
      return new Vector3(pixelWidth * 0.5f + local.x * k, pixelHeight * 0.5f + local.y * k, local.z);
    }
  }

  [RequireComponent(typeof(RectTransform))]
  public sealed class Canvas : Behaviour
  {
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public bool overrideSorting { get; set; }

    // A canvas with no canvas above it.
    public bool isRootCanvas
    {
      get
      {
        for (Transform t = transform.parent; t != null; t = t.parent)
        {
          if (t.gameObject.GetComponent<Canvas>() != null)
          {
            return false;
          }
        }
        return true;
      }
    }
  }

  public sealed class CanvasRenderer : Component
  {
    private Material m_material;
    private Texture m_texture;
    private Mesh m_mesh;

    public void SetMaterial(Material material, Texture texture)
    {
      m_material = material;
      m_texture = texture;
    }

    public Material GetMaterial()
    {
      return m_material;
    }

    public void SetMesh(Mesh mesh)
    {
      m_mesh = mesh;
    }

    // The mesh set on it (what the stand-in's screen listing shows).
    internal Mesh mesh
    {
      get { return m_mesh; }
    }
  }

  public sealed class CanvasGroup : Behaviour
  {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
  }

  // Only named by src.
  public sealed class Animation : Behaviour
  {
  }
}
