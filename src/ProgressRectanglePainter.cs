/*
 * Draws a rectangular progress border around the control rectangle. Each of the four sides
 * accounts for 25 percent. The sides go from the bottom-left corner through bottom-right,
 * top-right and top-left in y-up coordinates. Sides before the current one are drawn whole, the
 * current one partly, and later ones not at all. Each drawn side is a fill quad, whose width comes
 * from the insets, plus outline lines. With the default zero insets the fill quads have no width.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressRectanglePainter
{
	private float
		m_percentComplete;
	private Rect
		m_controlRectangle;
	private Color
		m_fillColor = Color.white,
		m_outlineColor = Color.black;
	private awt_Insets
		m_insets;

	public ProgressRectanglePainter() {
		m_controlRectangle = new Rect(0, 0, 100, 100);
		m_insets = new awt_Insets(0, 0, 0, 0);
	}

	public void setFillColor(Color fillColor) {
		m_fillColor = fillColor;
	}

	public void setOutlineColor(Color outlineColor) {
		m_outlineColor = outlineColor;
	}

	public void setPercentComplete(float percentComplete) {
		m_percentComplete = percentComplete;
	}

	public void setControlRectangle(Rect rectangle) {
		m_controlRectangle = rectangle;
	}

	public void setInsets(awt_Insets insets) {
		this.m_insets = insets;
	}


	public void PopulateMesh(VertexHelper vbo, float alpha) {
		// The fill and the outline fade with the alpha passed in.
		Color
			fillColor = m_fillColor,
			outlineColor = m_outlineColor;
		fillColor.a *= alpha;
		outlineColor.a *= alpha;

		// For 60 percent, side0 is 2 and fraction is 0.4, so sides 0 and 1 are full and side 2 is
		// drawn 40 percent of its length. At 100 percent side0 is 4, and every side is drawn in
		// full.
		int
			side0 = (int) m_percentComplete / 25;
		float
			fraction = (m_percentComplete % 25) / 25;
		Vector2[]
			corners = {
				new Vector2(m_controlRectangle.xMin, m_controlRectangle.yMin),
				new Vector2(m_controlRectangle.xMax, m_controlRectangle.yMin),
				new Vector2(m_controlRectangle.xMax, m_controlRectangle.yMax),
				new Vector2(m_controlRectangle.xMin, m_controlRectangle.yMax)
			};
		// Inward offsets for each side taken from the insets. The perpendiculars below give each
		// side's outline its thickness direction.
		Vector2[]
			parallels = {
				new Vector2(0, m_insets.bottom),
				new Vector2(-m_insets.right, 0),
				new Vector2(0, -m_insets.top),
				new Vector2(m_insets.left, 0)
			};
		Vector2[]
			perpendiculars = {
				new Vector2(0, -1),
				new Vector2(1, 0),
				new Vector2(0, 1),
				new Vector2(-1, 0)
			};

		for (int i = 0; i < 4; i++) {
			if (side0 < i) {
				continue;
			}

			// b is this side's start corner moved in by the previous side's inset, and c is the
			// next corner moved in by the next side's inset.
			Vector2
				v0 = parallels[i],
				v1 = parallels[(i + 3) % 4],
				v2 = parallels[(i + 1) % 4],

				a = corners[i],
				b = new Vector2(a.x + v1.x, a.y + v1.y),

				c0 = corners[(i + 1) % 4],
				c = new Vector2(c0.x + v2.x, c0.y + v2.y);

			// On the current side, c is pulled back along the line from b towards c by the
			// fraction.
			if (side0 == i) {
				float
					localFrac = side0 > i ? 1 : fraction;

				c = new Vector2(MathUtils.interpolate(localFrac, b.x, c.x),
					            MathUtils.interpolate(localFrac, b.y, c.y));
			}

			Vector2
				v0corner = a + v0,
				v1corner = b + v0,
				v2corner = c + v0;

			VBOUtil.DrawQuad(vbo, c, a, v0corner, v2corner, fillColor);


			VBOUtil.DrawLine(vbo, v0corner, a, outlineColor, perpendiculars[i]);
			VBOUtil.DrawLine(vbo, a, c, outlineColor, perpendiculars[(i + 1) % 4]);
			if (i == 0 && m_percentComplete < 100) {
				VBOUtil.DrawLine(vbo, v0corner, v2corner, outlineColor, perpendiculars[(i + 2) % 4]);
			} else {
				VBOUtil.DrawLine(vbo, v1corner, v2corner, outlineColor, perpendiculars[(i + 2) % 4]);
			}

			// Closes off the open end of the partial side with an outline line.
			if (side0 == i) {
				VBOUtil.DrawLine(vbo, v2corner, c, outlineColor, perpendiculars[(i + 3) % 4]);
			}
		}
	}
}
