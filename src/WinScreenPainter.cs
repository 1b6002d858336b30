/*
 * Holds the overlay, background and foreground images for the win screen and works out the
 * circular region that changes size with the transition. setTransitionFractionComplete stores the
 * fraction that getBounds reads, and passes it on to the win screen controller when there is one.
 */
using UnityEngine;
using System.Collections.Generic;

/// \brief Draw the image to be overlayed during Pale Fire Mode
public class WinScreenPainter
{
	awt_Container m_container;
	awt_BufferedImage m_overlayImage;
	awt_BufferedImage m_backgroundTextureImage;
	awt_BufferedImage m_foregroundImage;
	float m_transitionFraction;
	int m_radius;
	private const float MAX_DISTANCE = 20;
	private const float FADE_IN_FRACTION = 0.1f;
	private List<awt_BufferedImage> cycleImages;




	public enum Mode
	{
		TRANSITION,
		FINAL_LOOP
	}

	public WinScreenPainter() 
	{
		cycleImages = new List <awt_BufferedImage> ();
	}

	public WinScreenPainter(awt_Container container)
	{
		m_container = container;
		cycleImages = new List <awt_BufferedImage> ();
	}

	/// <summary>
	/// The overlay is queued three times in cycleImages; a null overlay leaves the list empty.
	/// </summary>
	public void setOverlayImage(awt_BufferedImage overlayImage)
	{
		m_overlayImage = overlayImage;
		cycleImages.Clear ();
		if (overlayImage != null)
		{
			cycleImages.Add (overlayImage);
			cycleImages.Add (overlayImage);
			cycleImages.Add (overlayImage);
		}
	}

	public void setBackgroundTextureImage(awt_BufferedImage backgroundTextureImage)
	{
		m_backgroundTextureImage = backgroundTextureImage;
	}

	public void setForegroundImage(awt_BufferedImage foregroundImage)
	{
		m_foregroundImage = foregroundImage;
	}

	public Rect GetContainerBounds()
	{
		Vector2 size = m_container.getSize ();
		return new Rect (0, 0, size.x, size.y);
	}
	
	public Rect getBounds(float transitionFraction)
	{
		Rect screenDimensions = new Rect (0, 0, Screen.width, Screen.height);
		// Truncated to whole pixels: an 800 by 600 screen has a 1000 pixel diagonal, giving 1.2 ×
		// 1000 / 2 = 600.
		float halfDiagonal = (int) (1.2 * Mathf.Sqrt(Mathf.Pow(screenDimensions.width, 2) + Mathf.Pow(screenDimensions.height, 2))/2);
		float minRadius = PatchworkProject.CARD_SIZE/10;
		float minTransitionFraction = halfDiagonal/minRadius;
		float calc_transition =  MathUtils.interpolate (m_transitionFraction, minTransitionFraction, 1);
		// The radius is halfDiagonal when calc_transition is 1, and minRadius when it equals
		// minTransitionFraction.
		m_radius = (int)(halfDiagonal / calc_transition);
		int diameter = 2 * m_radius;
		int xPosition = (int)(screenDimensions.x + screenDimensions.width/2);
		int yPosition = (int)(screenDimensions.y + screenDimensions.height/2);
		// Returns a square of side 2 × radius centred on the screen; a radius of 600 on an 800 by
		// 600 screen gives (-200, -300, 1200, 1200).
		return new Rect (xPosition - m_radius, yPosition - m_radius, diameter, diameter);
	}

	public void setTransitionFractionComplete(float elapsedFraction)
	{
		m_transitionFraction = elapsedFraction;
		WinScreenController winScreenController = Startup.GetWinScreen();
		if (winScreenController != null) {
			winScreenController.SetTransitionFraction (m_transitionFraction);
		}
	}
}
