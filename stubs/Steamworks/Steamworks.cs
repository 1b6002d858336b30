// Stand-in for the Steamworks.NET bindings, written for this project: the members src names.
// No Steam client runs here, so callbacks never fire and the friends API answers with an empty name.
namespace Steamworks
{
  // Sent by Steam when its overlay opens or closes.
  public struct GameOverlayActivated_t
  {
  }

  public sealed class Callback<T>
  {
    public delegate void DispatchDelegate(T param);

    DispatchDelegate m_func;

    Callback(DispatchDelegate func)
    {
      m_func = func;
    }

    public static Callback<T> Create(DispatchDelegate func)
    {
      return new Callback<T>(func);
    }
  }

  public static class SteamFriends
  {
    public static string GetPersonaName()
    {
      return "";
    }
  }
}
