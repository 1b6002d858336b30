// Stand-in for the Standard Assets blur image effect, written for this project: only the fields
// src sets. Nothing is drawn here, so the blur does nothing.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
  public class BlurOptimized : MonoBehaviour
  {
    public Shader blurShader;
    public float blurSize;
    public int blurIterations;
  }
}
