/*
 * Animates one card from a start rectangle to an end rectangle on the simulation clock, together
 * with a lift height for its shadow. The constructor picks a duration from the animation mode.
 * Each change of elapsed fraction recomputes the current bounds and height, which callers read
 * through getCardBounds and getCurrentHeight. Epilogue and new-game cards spiral into the end
 * position, bouncing cards stay in place, and the other modes follow eased paths.
 */
using UnityEngine;

public class CardFlightAnimation : SimulationClockAnimation {

  private GridViewerPanel.CardAnimationType m_mode;

  private CardViewer m_viewer;
  private Rect m_startBounds, m_endBounds;
  private GridCoords m_endCoords;
  private GridCoords m_revertToCoords;
  /// <summary>
  /// Shadow height of the viewer when the animation is created; DROP descends from here to zero.
  /// </summary>
  private float m_startHeight;

  private int m_maxHeight;

  private float m_cardHeight;
  private Rect m_currentBounds;
  /// <summary>
  /// Shared easing curves built from sine segments over the given ranges; each mode picks one per
  /// component.
  /// </summary>
  private static SineInterpFunction EASE_TO_FUNC = new SineInterpFunction(0, 1);
  private static SineInterpFunction EASE_FROM_FUNC = new SineInterpFunction(-1, 0);
  private static SineInterpFunction EASE_THROUGH_FUNC = new SineInterpFunction(-1, 1);

  public CardFlightAnimation(GridViewerPanel.CardAnimationType mode, CardViewer viewer, Rect startBounds, Rect endBounds, GridCoords endCoords, GridCoords revertToCoords) {
    m_mode = mode;
    m_viewer = viewer;
    m_startBounds = startBounds;
    m_endBounds = endBounds;
    m_startHeight = viewer.getShadow().getHeight();
    m_endCoords = endCoords;
    m_revertToCoords = revertToCoords;
    m_currentBounds = new Rect(startBounds);

    // Peak lift height used by the bounce, shuffle, prologue, epilogue and new-game height curves.
    m_maxHeight = 6;

    m_cardHeight = m_startHeight;

    // Distance between the two top-left corners, used only to size DROP and SHUFFLE durations.
    double distPx = (new Vector2(m_startBounds.xMin, m_startBounds.yMin) - new Vector2(m_endBounds.xMin, m_endBounds.yMin)).magnitude;
    long millis = 0;
    switch (mode) {
      case GridViewerPanel.CardAnimationType.BOUNCE:
        millis = GridViewerPanel.BOUNCE_ANIM_DURATION;
        break;
      case GridViewerPanel.CardAnimationType.DROP:
      case GridViewerPanel.CardAnimationType.SHUFFLE:
        // Two milliseconds per pixel, then clamped; for example 150 px gives 300 ms before the
        // clamp to the drop minimum and maximum.
        millis = MathUtils.clamp((int) (distPx * 2), GridViewerPanel.DROP_ANIM_MIN_DURATION, GridViewerPanel.DROP_ANIM_MAX_DURATION);
        break;
      case GridViewerPanel.CardAnimationType.PROLOGUE_TRANSITION:
        millis = GridViewerPanel.PROLOGUE_ANIM_DURATION;
        break;
      case GridViewerPanel.CardAnimationType.EPILOGUE_TRANSITION:
        millis = GridViewerPanel.EPILOGUE_ANIM_DURATION;
        break;
      case GridViewerPanel.CardAnimationType.NEW_GAME:
        millis = 3000;
        break;
    }
    setDurationInMillis(millis);
  }

  public float getCurrentHeight() {
    return m_cardHeight;
  }

  public Rect getCardBounds() {
    return m_currentBounds;
  }

  public GridCoords getEndCoords() {
    return m_endCoords;
  }

  public GridCoords getRevertToCoords() {
    return m_revertToCoords;
  }

  public CardViewer getViewer() {
    return m_viewer;
  }

  public GridViewerPanel.CardAnimationType getMode() {
    return m_mode;
  }

  protected override void elapsedFractionChanged(float elapsedFraction) {
    m_cardHeight = getHeight(elapsedFraction);
    Rect bounds;
    // The prologue card stays at its start rectangle until PROLOGUE_DROP_START, then the remaining
    // time is rescaled with rangeFraction so the whole move happens in that final stretch.
    if (m_mode == GridViewerPanel.CardAnimationType.PROLOGUE_TRANSITION) {
      if (elapsedFraction < GridViewerPanel.PROLOGUE_DROP_START) {
        bounds = m_startBounds;
      } else {
        elapsedFraction = MathUtils.rangeFraction(elapsedFraction, GridViewerPanel.PROLOGUE_DROP_START, 1.0f);
        bounds = getBounds(m_startBounds, m_endBounds, elapsedFraction);
      }
    } else {
      bounds = getBounds(m_startBounds, m_endBounds, elapsedFraction);
    }
    m_currentBounds = bounds;
  }

  protected void animationStopped(UnityEngine.Animation source) {
    //nothing
  }

  private Rect getBounds(Rect start, Rect end, float elapsedFraction) {
    if (m_mode == GridViewerPanel.CardAnimationType.BOUNCE) return start; // bouncing cards don't actually move

    // DROP and NEW_GAME use the ease-to curve; SHUFFLE, PROLOGUE_TRANSITION and
    // EPILOGUE_TRANSITION use the ease-through curve.
    if (m_mode == GridViewerPanel.CardAnimationType.DROP || m_mode == GridViewerPanel.CardAnimationType.NEW_GAME) {
      elapsedFraction = EASE_TO_FUNC.getInterpFraction(elapsedFraction);
    } else {
      elapsedFraction = EASE_THROUGH_FUNC.getInterpFraction(elapsedFraction);
    }

    // The distance between cards is determined by a simple line between the start and end.
    // Then we apply an eased curve to the updated line to make it circle around nicer than a straight line.
    if (m_mode == GridViewerPanel.CardAnimationType.EPILOGUE_TRANSITION) {
      float dx = m_endBounds.x - m_startBounds.x;
      float dy = m_endBounds.y - m_startBounds.y;
      float dist = Mathf.Sqrt(Mathf.Pow(dx, 2) + Mathf.Pow(dy, 2));
      // The angle points from the end back toward the start, so an offset of length dist at angle0
      // lands on the start corner; for a start 100 px right of the end the angle is 0, and x
      // equals end.x + 100.
      float angle0 = (float) getRotationAngle(m_endBounds.x, m_endBounds.y, m_startBounds.x, m_startBounds.y);

      // Easing is applied a second time to the radius, so the card closes in at a different rate
      // than it turns, while the angle sweeps three quarters of a turn linearly in the eased
      // fraction.
      float ease1 = EASE_TO_FUNC.getInterpFraction(elapsedFraction);
      float distX = MathUtils.interpolate(ease1, dist, 0);
      float angCurr = (float) MathUtils.interpolate(elapsedFraction, angle0, angle0 + MathUtils.TWO_PI * 0.75);
      float currdX = distX * Mathf.Cos(angCurr);
      float currdY = distX * Mathf.Sin(angCurr);
      float currSizeX = MathUtils.interpolate(elapsedFraction, m_startBounds.width, m_endBounds.width);
      float currSizeY = MathUtils.interpolate(elapsedFraction, m_startBounds.height, m_endBounds.height);

      float x = m_endBounds.x + currdX;
      float y = m_endBounds.y + currdY;
      return new Rect(x, y, currSizeX, currSizeY);
    } else if (m_mode == GridViewerPanel.CardAnimationType.NEW_GAME) {
      float dx = m_endBounds.x - m_startBounds.x;
      float dy = m_endBounds.y - m_startBounds.y;
      float dist = Mathf.Sqrt(Mathf.Pow(dx, 2) + Mathf.Pow(dy, 2));
      float angle0 = (float) getRotationAngle(m_endBounds.x, m_endBounds.y, m_startBounds.x, m_startBounds.y);

      float ease1 = EASE_TO_FUNC.getInterpFraction(elapsedFraction);
      float distX = MathUtils.interpolate(ease1, dist, 0);
      float angCurr = (float) MathUtils.interpolate(elapsedFraction, angle0, angle0 + MathUtils.TWO_PI * 0.75);
      float currdX = distX * Mathf.Cos(angCurr);
      // Same spiral as the epilogue, but the vertical offset is halved and flipped, giving a
      // flatter path on the opposite vertical side.
      float currdY = -0.5f * distX * Mathf.Sin(angCurr);
      float currSizeX = MathUtils.interpolate(elapsedFraction, m_startBounds.width, m_endBounds.width);
      float currSizeY = MathUtils.interpolate(elapsedFraction, m_startBounds.height, m_endBounds.height);

      float x = m_endBounds.x + currdX;
      float y = m_endBounds.y + currdY;
      return new Rect(x, y, currSizeX, currSizeY);
    } else {
      // x follows the ease-to curve and y follows the ease-from curve of the same fraction, so the
      // two axes move at different rates and the path bends instead of running straight; size
      // changes linearly, and all values are truncated to whole pixels.
      int x = (int) MathUtils.interpolate(EASE_TO_FUNC.getInterpFraction(elapsedFraction), m_startBounds.x, m_endBounds.x);
      int y = (int) MathUtils.interpolate(EASE_FROM_FUNC.getInterpFraction(elapsedFraction), m_startBounds.y, m_endBounds.y);
      int width = (int) MathUtils.interpolate(elapsedFraction, m_startBounds.width, m_endBounds.width);
      int height = (int) MathUtils.interpolate(elapsedFraction, m_startBounds.height, m_endBounds.height);
      return new Rect(x, y, width, height);
    }
  }

  private float getHeight(float elapsedFraction) {
    switch (m_mode) {
      case GridViewerPanel.CardAnimationType.DROP: return MathUtils.interpolate(elapsedFraction, m_startHeight, 0);
      case GridViewerPanel.CardAnimationType.BOUNCE:
      case GridViewerPanel.CardAnimationType.SHUFFLE:
        // Half a sine period: at fraction 0.5 the angle is pi/2 and the height is 0.5 * 6 = 3, and
        // the height is zero at both ends.
        float radians = MathUtils.interpolate(elapsedFraction, 0, Mathf.PI);
        return (float) (Mathf.Sin(radians) * 0.5 * m_maxHeight);
      case GridViewerPanel.CardAnimationType.PROLOGUE_TRANSITION:
        // Three phases: lift to m_maxHeight by PROLOGUE_LIFT_END, hold until PROLOGUE_DROP_START,
        // then descend with the fraction reversed, so the same ease curve runs backwards.
        if (elapsedFraction <= GridViewerPanel.PROLOGUE_LIFT_END) {
          elapsedFraction = MathUtils.rangeFraction(elapsedFraction, 0, GridViewerPanel.PROLOGUE_LIFT_END);
          return EASE_THROUGH_FUNC.getInterpFraction(elapsedFraction) * m_maxHeight;
        } else if (elapsedFraction < GridViewerPanel.PROLOGUE_DROP_START) {
          return m_maxHeight;
        } else {
          elapsedFraction = 1 - MathUtils.rangeFraction(elapsedFraction, GridViewerPanel.PROLOGUE_DROP_START, 1.0f);
          return EASE_TO_FUNC.getInterpFraction(elapsedFraction) * m_maxHeight;
        }
      case GridViewerPanel.CardAnimationType.EPILOGUE_TRANSITION:
        if (elapsedFraction <= GridViewerPanel.EPILOGUE_LIFT_END) {
          elapsedFraction = MathUtils.rangeFraction(elapsedFraction, 0, GridViewerPanel.EPILOGUE_LIFT_END);
          return EASE_THROUGH_FUNC.getInterpFraction(elapsedFraction) * m_maxHeight;
        } else if (elapsedFraction < GridViewerPanel.EPILOGUE_DROP_START) {
          return m_maxHeight;
        } else {
          elapsedFraction = 1 - MathUtils.rangeFraction(elapsedFraction, GridViewerPanel.EPILOGUE_DROP_START, 1);
          return EASE_TO_FUNC.getInterpFraction(elapsedFraction) * m_maxHeight;
        }
      case GridViewerPanel.CardAnimationType.NEW_GAME:
        // This stays zero until three quarters of the way through and then rises to 1; for example
        // fraction 0.875 gives 0.5, so the height only changes in the final quarter.
        float dampenedFrac = Mathf.Clamp01(elapsedFraction * 4f - 3);
        return EASE_THROUGH_FUNC.getInterpFraction(1 - dampenedFrac) * m_maxHeight;
    }
    // Any mode not listed has no lift.
    return 0;
  }

  /**
   * Returns the angle (0-2pi) that runs from point 0 to 1, where angles go
   * clockwise.
   */
  private double getRotationAngle(float x0, float y0, float x1, float y1) {
    // Trace: dx = 1 and dy = 1 (point 1 below and to the right) take the bottom branch, and 2pi -
    // pi/4 + pi/2 wraps to pi/4, whose cosine and sine are both positive.
    float dx = x1 - x0;
    float dy = y1 - y0;

    float angle;
    if (dy == 0) { // horizontal case
      angle = dx > 0 ? 3 * Mathf.PI / 2 : Mathf.PI / 2;
    } else if (dy < 0) { // top side
      angle = Mathf.PI - Mathf.Atan(dx / dy);
    } else { // bottom side
      angle = dx > 0 ? Mathf.PI * 2 - Mathf.Atan(dx / dy) : -Mathf.Atan(dx / dy);
    }
    angle += Mathf.PI / 2; // angle 0 is at top, so we need to shift it by 1/4

    // For dx > 0 and dy = 0 the sum is exactly 2pi, which the second check wraps to 0.
    if (angle < 0) return angle + MathUtils.TWO_PI;
    if (angle >= MathUtils.TWO_PI) return angle - MathUtils.TWO_PI;
    return angle;
  }
}
