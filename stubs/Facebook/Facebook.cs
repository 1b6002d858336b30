// Stand-in for the Facebook SDK for Unity, written for this project: src imports Facebook.Unity
// but uses nothing from it, so this one empty type only makes the namespace exist.
namespace Facebook.Unity
{
  public static class NamespacePlaceholder
  {
  }
}
