// The start program: what Unity's player does for this game and no more. It loads the scene
// (GameScene), then runs the player loop on the engine stand-in at a fixed step, driven by one
// command a line on standard input (HostConsole); the game's log goes to standard output.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
  const string kUsage =
    "usage: PatchworkHost [--saves <dir>] [--resources <dir>]\n" +
    "  --saves <dir>      where the game keeps settings and saves (env PATCHWORK_SAVES;\n" +
    "                     default: the user's local application data folder, Patchwork)\n" +
    "  --resources <dir>  the Assets/Resources folder (env PATCHWORK_RESOURCES;\n" +
    "                     default: found above the program)\n" +
    "Commands are read from standard input; type help.";

  public static int Main(string[] args)
  {
    string saves = Environment.GetEnvironmentVariable("PATCHWORK_SAVES");
    string resources = Environment.GetEnvironmentVariable("PATCHWORK_RESOURCES");
    for (int i = 0; i < args.Length; ++i)
    {
      if (args[i] == "--saves" && i + 1 < args.Length)
      {
        saves = args[++i];
      }
      else if (args[i] == "--resources" && i + 1 < args.Length)
      {
        resources = args[++i];
      }
      else
      {
        Console.Error.WriteLine(kUsage);
        return (args[i] == "--help" || args[i] == "-h") ? 0 : 2;
      }
    }

    if (string.IsNullOrEmpty(saves))
    {
      string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      saves = string.IsNullOrEmpty(data) ? "saves" : Path.Combine(data, "Patchwork");
    }
    saves = Path.GetFullPath(saves);
    Directory.CreateDirectory(saves);
    StandIn.PersistentDataPath = saves;

    if (string.IsNullOrEmpty(resources))
    {
      resources = FindResources(AppContext.BaseDirectory) ?? FindResources(Directory.GetCurrentDirectory());
    }
    if (resources != null)
    {
      StandIn.ResourcesPath = Path.GetFullPath(resources);
    }
    if (StandIn.ResourcesPath == null || !Directory.Exists(StandIn.ResourcesPath))
    {
      Console.Error.WriteLine("Assets/Resources not found; give --resources <dir>");
      return 2;
    }

    GameScene.Build(new SceneOptions());
    HostConsole console = new HostConsole(Console.Out);
    Console.WriteLine("Patchwork: saves in " + saves + "; type help for the commands");

    string line;
    while ((line = Console.ReadLine()) != null)
    {
      if (!console.Execute(line))
      {
        break;
      }
    }
    Console.Out.Flush();
    return 0;
  }

  // The nearest Assets/Resources at or above the folder.
  static string FindResources(string start)
  {
    for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
    {
      string candidate = Path.Combine(d.FullName, "Assets", "Resources");
      if (Directory.Exists(candidate))
      {
        return candidate;
      }
    }
    return null;
  }
}
