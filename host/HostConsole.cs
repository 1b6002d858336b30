// The start's commands: one line of input drives the engine stand-in (time, mouse, keys, pressing
// a named control, closing the window, listing the screen). The host program and the tests drive
// the game through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class HostConsole
{
  /// <summary>Frames a drag spends moving from its start to its end.</summary>
  public const int DragSteps = 10;

  const string kHelp =
    "commands (one a line):\n" +
    "  wait <seconds>            run the game for that long\n" +
    "  frames <n>                run n frames\n" +
    "  move <x> <y>              move the mouse (screen pixels, origin bottom left)\n" +
    "  click <x> <y>             move there, press and release the left button\n" +
    "  drag <x1> <y1> <x2> <y2>  press at x1 y1, move to x2 y2 over a few frames, release\n" +
    "  key <name>                press and release a key (Unity KeyCode name, e.g. Escape,\n" +
    "                            Return); modifiers with +, e.g. Alt+Return\n" +
    "  press <control> [value]   press a button, flip a toggle, or set a slider to value;\n" +
    "                            the control is named by the end of its path, e.g. PauseButton,\n" +
    "                            Options/Ping, Confirm/Yes\n" +
    "  controls                  list the controls on screen\n" +
    "  screen                    list what would be on screen\n" +
    "  audio                     list the sound sources (clip, mixer group, state, time, volume)\n" +
    "                            and the mixer's snapshot\n" +
    "  close                     close the window\n" +
    "  quit                      end the input\n" +
    "  help                      this text";

  readonly TextWriter m_out;

  public HostConsole(TextWriter output)
  {
    m_out = output ?? Console.Out;
  }

  /// <summary>
  /// Runs one command line. Returns false when the input should end: `quit`, or the game has
  /// quit.
  /// </summary>
  public bool Execute(string line)
  {
    string[] w = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#"))
    {
      return !StandIn.QuitRequested;
    }
    try
    {
      switch (w[0].ToLowerInvariant())
      {
        case "wait":
          Need(w, 2);
          RunSeconds(Num(w[1]));
          break;
        case "frames":
          Need(w, 2);
          RunFrames((int)Num(w[1]));
          break;
        case "move":
          Need(w, 3);
          Move(Num(w[1]), Num(w[2]));
          break;
        case "click":
          Need(w, 3);
          Click(Num(w[1]), Num(w[2]));
          break;
        case "drag":
          Need(w, 5);
          Drag(Num(w[1]), Num(w[2]), Num(w[3]), Num(w[4]));
          break;
        case "key":
          Need(w, 2);
          Key(w[1]);
          break;
        case "press":
          Need(w, 2);
          Press(w[1], (w.Length > 2) ? w[2] : null);
          break;
        case "controls":
          foreach (string path in Controls())
          {
            m_out.WriteLine(path);
          }
          break;
        case "screen":
          m_out.Write(StandIn.ListScreen());
          break;
        case "audio":
          m_out.Write(ListAudio());
          break;
        case "close":
          StandIn.CloseWindow();
          break;
        case "quit":
          return false;
        case "help":
          m_out.WriteLine(kHelp);
          break;
        default:
          m_out.WriteLine("unknown command: " + line.Trim() + " (type help)");
          break;
      }
    }
    catch (CommandError e)
    {
      m_out.WriteLine(e.Text ?? ("bad arguments: " + line.Trim() + " (type help)"));
    }
    catch (Exception e)
    {
      // The game's own exception: shown as the engine's console would show it; play goes on.
      m_out.WriteLine("exception: " + e);
    }
    return !StandIn.QuitRequested;
  }

  // ------------------------------------------------------------------ frames

  static readonly FieldInfo s_importRunning =
    typeof(XmlImporter).GetField("isThreadRunning", BindingFlags.Instance | BindingFlags.NonPublic);

  /// <summary>
  /// One frame of the player loop. Unity's frames take real time, in which the game's loading
  /// thread (XmlImporter) parses the project; here frames take none, so each frame first lets
  /// that thread finish, and loading ends at the same frame on every run.
  /// </summary>
  public static void Frame()
  {
    Startup s = Startup.Get();
    if (s != null && s_importRunning != null)
    {
      foreach (XmlImporter importer in s.GetComponents<XmlImporter>())
      {
        while ((bool)s_importRunning.GetValue(importer))
        {
          Thread.Sleep(1);
        }
      }
    }
    StandIn.Frame();
  }

  public static void RunFrames(int n)
  {
    for (int i = 0; i < n && !StandIn.QuitRequested; ++i)
    {
      Frame();
    }
  }

  public static void RunSeconds(float seconds)
  {
    RunFrames((int)Math.Ceiling(seconds / StandIn.FrameStep - 1e-4));
  }

  // ------------------------------------------------------------------ input

  public void Move(float x, float y)
  {
    StandIn.SetMousePosition(new Vector2(x, y));
    Frame();
  }

  public void Click(float x, float y)
  {
    Move(x, y);
    StandIn.SetMouseButton(0, true);
    Frame();
    StandIn.SetMouseButton(0, false);
    Frame();
  }

  public void Drag(float x1, float y1, float x2, float y2)
  {
    Move(x1, y1);
    StandIn.SetMouseButton(0, true);
    Frame();
    for (int i = 1; i <= DragSteps; ++i)
    {
      float f = (float)i / DragSteps;
      StandIn.SetMousePosition(new Vector2(x1 + (x2 - x1) * f, y1 + (y2 - y1) * f));
      Frame();
    }
    StandIn.SetMouseButton(0, false);
    Frame();
  }

  public void Key(string spec)
  {
    List<KeyCode> keys = new List<KeyCode>();
    foreach (string part in spec.Split('+'))
    {
      keys.Add(ParseKey(part));
    }
    foreach (KeyCode k in keys)
    {
      StandIn.SetKey(k, true);
    }
    Frame();
    for (int i = keys.Count - 1; i >= 0; --i)
    {
      StandIn.SetKey(keys[i], false);
    }
    Frame();
  }

  static KeyCode ParseKey(string name)
  {
    switch (name.ToLowerInvariant())
    {
      case "alt": return KeyCode.LeftAlt;
      case "shift": return KeyCode.LeftShift;
      case "ctrl":
      case "control": return KeyCode.LeftControl;
      case "enter": return KeyCode.Return;
      case "esc": return KeyCode.Escape;
    }
    KeyCode k;
    if (Enum.TryParse(name, true, out k) && !int.TryParse(name, out _))
    {
      return k;
    }
    throw new CommandError("unknown key: " + name);
  }

  // ------------------------------------------------------------------ audio

  /// <summary>
  /// One line per AudioSource: path, clip, mixer group, playing/paused/stopped, time, volume; then
  /// the master mixer's snapshot. Nothing is heard here, so this is how the soundtrack is seen.
  /// </summary>
  public static string ListAudio()
  {
    System.Text.StringBuilder b = new System.Text.StringBuilder();
    foreach (GameObject go in StandIn.AllGameObjects)
    {
      foreach (AudioSource a in go.GetComponents<AudioSource>())
      {
        string state = a.isPlaying ? "playing" : (a.IsPaused ? "paused" : "stopped");
        b.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} clip={1} group={2} {3} time={4:0.00} volume={5:0.00}",
          PathOf(go.transform), (a.clip != null) ? a.clip.name : "-",
          (a.outputAudioMixerGroup != null) ? a.outputAudioMixerGroup.name : "-", state, a.time, a.volume));
      }
    }
    Startup s = Startup.Get();
    UnityEngine.Audio.AudioMixerSnapshot snap = (s != null && s.m_masterMixer != null) ? s.m_masterMixer.audioMixer.CurrentSnapshot : null;
    b.AppendLine("snapshot: " + ((snap != null) ? snap.name : "-"));
    float db;
    foreach (string p in new[] { "volume_Master", "volume_SFX", "volume_Music" })
    {
      if (snap != null && snap.audioMixer.GetFloat(p, out db))
      {
        b.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00} dB", p, db));
      }
    }
    return b.ToString();
  }

  // ------------------------------------------------------------------ controls

  /// <summary>
  /// Presses the control whose path ends with the name: a Button is clicked, a Toggle flipped, a
  /// Slider set to the value. As for a player, the control must be on screen and interactable.
  /// </summary>
  public void Press(string name, string value)
  {
    List<Selectable> shown = new List<Selectable>();
    List<Selectable> hidden = new List<Selectable>();
    foreach (GameObject go in StandIn.AllGameObjects)
    {
      string path = PathOf(go.transform);
      if (path != name && !path.EndsWith("/" + name))
      {
        continue;
      }
      Selectable control = go.GetComponent<Selectable>();
      if (control == null)
      {
        continue;
      }
      (Shown(control) ? shown : hidden).Add(control);
    }

    if (shown.Count == 0)
    {
      throw new CommandError((hidden.Count == 0 ? "no control named " : "control not on screen: ") + name);
    }
    if (shown.Count > 1)
    {
      List<string> paths = shown.ConvertAll(c => PathOf(c.transform));
      throw new CommandError("which one? " + string.Join(", ", paths));
    }

    Selectable s = shown[0];
    if (!s.interactable)
    {
      throw new CommandError("control not interactable: " + PathOf(s.transform));
    }
    if (s is Slider)
    {
      if (value == null)
      {
        throw new CommandError("press " + name + " <value>: a slider needs a value");
      }
      ((Slider)s).value = Num(value);
    }
    else if (s is Toggle)
    {
      ((Toggle)s).isOn = !((Toggle)s).isOn;
    }
    else if (s is Button)
    {
      ((Button)s).onClick.Invoke();
    }
    else
    {
      throw new CommandError("cannot press " + PathOf(s.transform));
    }
  }

  /// <summary>The paths of the controls on screen, with a toggle's or slider's state.</summary>
  public List<string> Controls()
  {
    List<string> list = new List<string>();
    foreach (GameObject go in StandIn.AllGameObjects)
    {
      Selectable s = go.GetComponent<Selectable>();
      if (s == null || !Shown(s))
      {
        continue;
      }
      string state = "";
      if (s is Toggle)
      {
        state = ((Toggle)s).isOn ? " on" : " off";
      }
      else if (s is Slider)
      {
        state = " " + ((Slider)s).value.ToString(CultureInfo.InvariantCulture);
      }
      list.Add(PathOf(go.transform) + state + (s.interactable ? "" : " (not interactable)"));
    }
    return list;
  }

  // Active, enabled, and at least partly inside the screen (a menu slid off is not).
  static bool Shown(Selectable s)
  {
    if (!s.gameObject.activeInHierarchy || !s.enabled)
    {
      return false;
    }
    RectTransform rt = s.transform as RectTransform;
    if (rt == null)
    {
      return true;
    }
    Vector3[] c = new Vector3[4];
    rt.GetWorldCorners(c);
    return c[2].x > 0f && c[0].x < Screen.width && c[2].y > 0f && c[0].y < Screen.height;
  }

  public static string PathOf(Transform t)
  {
    string path = t.name;
    for (Transform p = t.parent; p != null; p = p.parent)
    {
      path = p.name + "/" + path;
    }
    return path;
  }

  // A mistyped command: told, and nothing done.
  class CommandError : Exception
  {
    public readonly string Text;

    public CommandError(string text)
    {
      Text = text;
    }
  }

  static void Need(string[] w, int count)
  {
    if (w.Length < count)
    {
      throw new CommandError(null);
    }
  }

  static float Num(string s)
  {
    float f;
    if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
    {
      throw new CommandError("not a number: " + s);
    }
    return f;
  }
}
