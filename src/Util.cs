using System.Threading;

public static class Util
{
    private static Thread s_mainThread;

    /// <summary>
    /// The game runs as on a phone only when the tweaker menu forces it.
    /// </summary>
    public static bool IsPhone()
    {
        return TweakerMenu.s_forcePhone;
    }

    /// <summary>
    /// False on every thread until SetMainThread has run.
    /// </summary>
    public static bool IsMainThread()
    {
        return Thread.CurrentThread == s_mainThread;
    }

    public static void SetMainThread()
    {
        s_mainThread = Thread.CurrentThread;
    }
}
