/*
 * Callbacks that take a CardViewer source: five change notices, audio-focus capture, and a
 * soundtrack start that also passes its LocationLayerGraphic.
 */
using UnityEngine;

public interface CardViewerListener {

	  void targetChanged(CardViewer source);

	  void infoChanged(CardViewer source);

	  void locationChanged(CardViewer source);

	  void stateChanged(CardViewer source);

	  void linksChanged(CardViewer source);

      void audioFocusCaptured(CardViewer source);

      void soundtrackAnimationStarted(CardViewer source, LocationLayerGraphic animation);
}
