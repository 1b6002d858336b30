using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The stand-in engine and the game keep their state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the start program (host/) as a player would: a fresh process, one command a line on standard
// input, the game's log on standard output, and the saves in a folder of the test's own, so that a
// second Play is the next start of the game on the same machine.
public sealed class HostRun : IDisposable
{
  public readonly string SaveDir = Path.Combine(Path.GetTempPath(), "patchwork-test-" + Guid.NewGuid().ToString("N"));

  public static string ResourcesDir([CallerFilePath] string here = "")
  {
    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "Assets", "Resources"));
  }

  // The commands, then quit; returns what the program printed.
  public string Play(params string[] commands)
  {
    ProcessStartInfo info = new ProcessStartInfo("dotnet");
    info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PatchworkHost.dll"));
    info.ArgumentList.Add("--saves");
    info.ArgumentList.Add(SaveDir);
    info.ArgumentList.Add("--resources");
    info.ArgumentList.Add(ResourcesDir());
    info.RedirectStandardInput = true;
    info.RedirectStandardOutput = true;
    info.RedirectStandardError = true;
    using (Process process = Process.Start(info))
    {
      process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
      process.StandardInput.Close();
      System.Threading.Tasks.Task<string> errors = process.StandardError.ReadToEndAsync();
      string output = process.StandardOutput.ReadToEnd();
      Assert.True(process.WaitForExit(120000), "the game did not stop");
      return output + errors.Result;
    }
  }

  // A file the game keeps in its save folder (SteamSave's folder under persistentDataPath).
  public string SaveFile(string name)
  {
    return Path.Combine(SaveDir, "saves", name);
  }

  public void Dispose()
  {
    if (Directory.Exists(SaveDir))
    {
      Directory.Delete(SaveDir, true);
    }
  }
}
