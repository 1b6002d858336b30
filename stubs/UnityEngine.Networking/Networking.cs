// Stand-in for part of the Unity engine, written for this project: src imports
// UnityEngine.Networking but uses nothing from it, so this one empty type only makes the namespace exist.
namespace UnityEngine.Networking
{
  public static class NamespacePlaceholder
  {
  }
}
