// Stand-in for part of the Unity engine, written for this project: the stencil enums of
// UnityEngine.Rendering that src passes to StencilMaterial.
using System;

namespace UnityEngine.Rendering
{
  public enum CompareFunction
  {
    Disabled = 0,
    Never = 1,
    Less = 2,
    Equal = 3,
    LessEqual = 4,
    Greater = 5,
    NotEqual = 6,
    GreaterEqual = 7,
    Always = 8,
  }

  public enum StencilOp
  {
    Keep = 0,
    Zero = 1,
    Replace = 2,
    IncrementSaturate = 3,
    DecrementSaturate = 4,
    Invert = 5,
    IncrementWrap = 6,
    DecrementWrap = 7,
  }

  [Flags]
  public enum ColorWriteMask
  {
    Alpha = 1,
    Blue = 2,
    Green = 4,
    Red = 8,
    All = Alpha | Blue | Green | Red,
  }
}
