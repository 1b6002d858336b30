// Stand-in for part of the Unity engine, written for this project: the attributes and the
// serialization callback interface that src names. They only mark code; nothing reads them here.
using System;

namespace UnityEngine
{
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SerializeField : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class RequireComponent : Attribute
  {
    public Type m_Type0;
    public Type m_Type1;
    public Type m_Type2;

    public RequireComponent(Type requiredComponent)
    {
      m_Type0 = requiredComponent;
    }

    public RequireComponent(Type requiredComponent, Type requiredComponent2)
    {
      m_Type0 = requiredComponent;
      m_Type1 = requiredComponent2;
    }

    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
    {
      m_Type0 = requiredComponent;
      m_Type1 = requiredComponent2;
      m_Type2 = requiredComponent3;
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ExecuteInEditMode : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DisallowMultipleComponent : Attribute
  {
  }

  public interface ISerializationCallbackReceiver
  {
    void OnBeforeSerialize();
    void OnAfterDeserialize();
  }
}
