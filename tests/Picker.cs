using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

// Runs RabbitPicker.exe as a process, on a config and screenshot it writes, and drives it with xdotool
// on the X display that the test command starts.
internal static class Picker {
  // The screen's colour at the last "pixel X Y" step.
  public static Color Pixel;

  public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RabbitPicker.exe");

  public static string Folder() {
    string folder = Path.Combine(Path.GetTempPath(), "rabbit-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    return folder;
  }

  // The config's screen line is "20|10|600|400|40|1|#FF8C00|<smart>"; desktop, when given, is the
  // UI Automation stand-in's desktop file.
  public static Tuple<int, string> Run(string windows, string smart, string desktop, params string[] steps) {
    string folder = Folder();
    string image = Path.Combine(folder, "screen.png"), config = Path.Combine(folder, "picker.cfg");
    using (Bitmap bitmap = new Bitmap(600, 400)) bitmap.Save(image);
    File.WriteAllText(config, image + "\n20|10|600|400|40|1|#FF8C00|" + smart + "\n" + windows);
    ProcessStartInfo start = new ProcessStartInfo(Exe, "\"" + config + "\"") { UseShellExecute = false };
    if (desktop != null) start.EnvironmentVariables["RABBITPICKER_DESKTOP"] = Desktop(desktop);
    using (Process picker = Process.Start(start)) {
      for (int wait = 0; wait < 100 && !Command("xwininfo", "-root -children").Item2.Contains(" 600x400+20+10 "); wait++) Thread.Sleep(100);
      Thread.Sleep(700);
      foreach (string step in steps) {
        if (step.StartsWith("sleep ")) Thread.Sleep(int.Parse(step.Substring(6)));
        else if (step.StartsWith("pixel ")) {
          string[] at = step.Split(' ');
          using (Bitmap shot = new Bitmap(1, 1)) {
            using (Graphics graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(int.Parse(at[1]), int.Parse(at[2]), 0, 0, new Size(1, 1));
            Pixel = shot.GetPixel(0, 0);
          }
        }
        else Command("xdotool", step);
        Thread.Sleep(200);
      }
      if (!picker.WaitForExit(10000)) {
        picker.Kill();
        throw new TimeoutException("The picker is still open.");
      }
      return Tuple.Create(picker.ExitCode, File.ReadAllText(config + ".result"));
    }
  }

  // Runs a program to its end; desktop, when given, is the UI Automation stand-in's desktop file.
  public static Tuple<int, string> Command(string file, string arguments, string desktop = null, string input = null) {
    ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
    if (desktop != null) start.EnvironmentVariables["RABBITPICKER_DESKTOP"] = Desktop(desktop);
    using (Process process = Process.Start(start)) {
      if (input != null) process.StandardInput.Write(input);
      process.StandardInput.Close();
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return Tuple.Create(process.ExitCode, output);
    }
  }

  public static string Desktop(string lines) {
    string path = Path.Combine(Folder(), "desktop.txt");
    File.WriteAllText(path, lines);
    return path;
  }
}
