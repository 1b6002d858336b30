// Stand-in for part of the Unity engine, written for this project: meshes and the component that
// holds one. They keep their data; nothing is drawn.
namespace UnityEngine
{
  public sealed class Mesh : Object
  {
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public Vector2[] uv { get; set; } = new Vector2[0];
    public int[] triangles { get; set; } = new int[0];

    public void Clear()
    {
      vertices = new Vector3[0];
      uv = new Vector2[0];
      triangles = new int[0];
    }

    public void RecalculateNormals()
    {
    }

    public void RecalculateBounds()
    {
    }
  }

  public sealed class MeshFilter : Component
  {
    public Mesh mesh { get; set; }
  }
}
