using UnityEngine;

/*
 * Responsible for painting the animation when the application is loading resources.
 */
public class LoadingProgressPainter {
	private bool visible;

    public LoadingProgressPainter(GameObject parent) {
	}

	public bool isVisible () {
		return visible;
	}

	public void setVisible (bool visible) {
		this.visible = visible;
	}

	/// <summary>
	/// Loading progress is not drawn. Only the visibility flag is kept.
	/// </summary>
	public void setPercentComplete (float percentComplete) {
	}

	/// <summary>
	/// No title image is held, so callers always get null.
	/// </summary>
	public awt_BufferedImage getTitleImage ()
	{
		return null;
	}

	public void setTitleImage(awt_BufferedImage titleImage) 
	{
	}
}
