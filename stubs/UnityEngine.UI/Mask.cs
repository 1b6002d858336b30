// Stand-in for Unity's UI Mask, MaskUtilities and StencilMaterial, written for this project from
// the callers in src/. A Mask makes the graphics below it one stencil level deeper; stencil
// materials are shared copies, counted by their users.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace UnityEngine.UI
{
  [RequireComponent(typeof(RectTransform))]
  public class Mask : UIBehaviour
  {
    [SerializeField] private bool m_ShowMaskGraphic = true;

    public bool showMaskGraphic
    {
      get { return m_ShowMaskGraphic; }
      set { m_ShowMaskGraphic = value; }
    }

    public virtual bool MaskEnabled()
    {
      return IsActive() && GetComponent<Graphic>() != null;
    }
  }

  public class MaskUtilities
  {
    // The nearest canvas above start (start included) that overrides sorting, else the topmost
    // canvas, or null outside any canvas.
    public static Transform FindRootSortOverrideCanvas(Transform start)
    {
      Transform root = null;
      for (Transform t = start; t != null; t = t.parent)
      {
        Canvas c = t.GetComponent<Canvas>();
        if (c != null && c.isActiveAndEnabled)
        {
          root = t;
          if (c.overrideSorting)
          {
            break;
          }
        }
      }
      return root;
    }

    // The number of enabled masks on the ancestors of transform, up to and including stopAfter.
    public static int GetStencilDepth(Transform transform, Transform stopAfter)
    {
      int depth = 0;
      if (transform == stopAfter)
      {
        return depth;
      }
      for (Transform t = transform.parent; t != null; t = t.parent)
      {
        Mask mask = t.GetComponent<Mask>();
        if (mask != null && mask.MaskEnabled())
        {
          depth++;
        }
        if (t == stopAfter)
        {
          break;
        }
      }
      return depth;
    }
  }

  public static class StencilMaterial
  {
    private class Entry
    {
      public Material baseMat;
      public Material customMat;
      public int count;
      public int stencilId;
      public StencilOp operation;
      public CompareFunction compareFunction;
      public ColorWriteMask colorMask;
      public int readMask;
      public int writeMask;
    }

    private static List<Entry> s_List = new List<Entry>();

    // A copy of baseMat for these stencil settings; the same settings share one copy.
    public static Material Add(Material baseMat, int stencilID, StencilOp operation, CompareFunction compareFunction, ColorWriteMask colorWriteMask, int readMask, int writeMask)
    {
      if (baseMat == null)
      {
        return null;
      }
      foreach (Entry e in s_List)
      {
        if (e.baseMat == baseMat && e.stencilId == stencilID && e.operation == operation && e.compareFunction == compareFunction
            && e.colorMask == colorWriteMask && e.readMask == readMask && e.writeMask == writeMask)
        {
          e.count++;
          return e.customMat;
        }
      }
      Entry entry = new Entry();
      entry.baseMat = baseMat;
      entry.customMat = new Material(baseMat);
      entry.customMat.name = "Stencil Id:" + stencilID + ", Op:" + operation + ", Comp:" + compareFunction + ", WriteMask:" + writeMask
        + ", ReadMask:" + readMask + ", ColorMask:" + colorWriteMask + " (" + baseMat.name + ")";
      entry.count = 1;
      entry.stencilId = stencilID;
      entry.operation = operation;
      entry.compareFunction = compareFunction;
      entry.colorMask = colorWriteMask;
      entry.readMask = readMask;
      entry.writeMask = writeMask;
      s_List.Add(entry);
      return entry.customMat;
    }

    public static void Remove(Material customMat)
    {
      if (customMat == null)
      {
        return;
      }
      for (int i = 0; i < s_List.Count; i++)
      {
        Entry e = s_List[i];
        if (e.customMat == customMat)
        {
          if (--e.count == 0)
          {
            Object.Destroy(e.customMat);
            s_List.RemoveAt(i);
          }
          return;
        }
      }
    }
  }
}
