// Stand-in for part of the Unity engine, written for this project: small engine enums that src
// names (languages, texture and render-texture formats, canvas render modes).
namespace UnityEngine
{
  public enum SystemLanguage
  {
    Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English,
    Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian,
    Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian,
    Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified,
    ChineseTraditional, Unknown
  }

  public enum TextureFormat
  {
    Alpha8 = 1,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
  }

  public enum RenderTextureFormat
  {
    ARGB32 = 0,
    Depth = 1,
  }

  public enum RenderMode
  {
    ScreenSpaceOverlay = 0,
    ScreenSpaceCamera = 1,
    WorldSpace = 2,
  }
}
