using UnityEngine;

/// <summary>
/// A panel showing one target. Every setTarget, the same target included, runs targetSet, so a
/// new game that sets the starting card again lays it out again.
/// </summary>
public class TargetablePanel<T> : JPanel
{
    private T m_target;

    public void setTarget(T target)
    {
        m_target = target;
        targetSet();
    }

    public T getTarget()
    {
        return m_target;
    }

    protected virtual void targetSet()
    {
    }
}
