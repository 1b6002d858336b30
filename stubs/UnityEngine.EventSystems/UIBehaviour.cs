// Stand-in for Unity's UIBehaviour (the base of the UI components), written for this project from
// the callers in src/. The player loop finds these messages by name, so the protected virtual
// methods are called like any other message, and overrides with base calls reach them.
namespace UnityEngine.EventSystems
{
  public abstract class UIBehaviour : MonoBehaviour
  {
    protected virtual void Awake()
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    public virtual bool IsActive()
    {
      return isActiveAndEnabled;
    }
  }
}
