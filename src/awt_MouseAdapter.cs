using UnityEngine;

/// <summary>
/// A mouse and mouse motion listener that ignores every event; subclasses override the ones they
/// want.
/// </summary>
public abstract class awt_MouseAdapter : awt_MouseListener, awt_MouseMotionListener
{
    public virtual void mouseEntered(awt_MouseEvent e)
    {
    }

    public virtual void mouseExited(awt_MouseEvent e)
    {
    }

    public virtual void mousePressed(awt_MouseEvent e)
    {
    }

    public virtual void mouseReleased(awt_MouseEvent e)
    {
    }

    public virtual void mouseDragged(awt_MouseEvent e)
    {
    }

    public virtual void mouseMoved(awt_MouseEvent e)
    {
    }
}
