using UnityEngine;

/// <summary>
/// The widths of a container's four borders.
/// </summary>
public class awt_Insets
{
    public int top;
    public int left;
    public int bottom;
    public int right;

    public awt_Insets(int top, int left, int bottom, int right)
    {
        this.top = top;
        this.left = left;
        this.bottom = bottom;
        this.right = right;
    }
}
