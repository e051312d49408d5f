/*
 * Runs in one of three modes chosen by the arguments: a probe server, a one-shot probe handled by
 * a client or a resolver, or an interactive picker driven by a configuration file. Picker mode
 * loads the file into PickerConfig, shows PickerForm, and writes the form's result next to the
 * file with a ".result" suffix. Every mode first switches the process to physical-pixel
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class RabbitPickerProgram {
  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
  private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
  private static extern bool SetProcessDPIAware();

  /// <summary>
  /// Tries the awareness-context call first. If it returns false, or user32 lacks that export and
  /// throws EntryPointNotFoundException, it falls back to SetProcessDPIAware.
  /// </summary>
  private static void EnablePhysicalPixels() {
    try {
      if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
    } catch (EntryPointNotFoundException) {
    }
    SetProcessDPIAware();
  }

  [STAThread]
  private static int Main(string[] args) {
    // Exit codes are 2 for bad arguments or an undecodable --probe64 blacklist, 1 when the picker
    // throws, and 0 on success. Probe modes return whatever their writer returns.
    if (args.Length == 1 && args[0] == "--probe-server") {
      EnablePhysicalPixels();
      return SmartTargetServer.Run();
    }
    if (args.Length == 5 && (args[0] == "--probe" || args[0] == "--probe64" || args[0] == "--client-probe")) {
      EnablePhysicalPixels();
      string blacklist = args[4];
      if (args[0] == "--probe64") {
        // For --probe64, the blacklist arrives as Base64-encoded UTF-8 text.
        try { blacklist = Encoding.UTF8.GetString(Convert.FromBase64String(blacklist)); }
        catch (Exception) { return 2; }
      }
      if (args[0] == "--client-probe") return SmartTargetClient.WriteProbe(args[1], args[2], args[3], blacklist);
      return SmartTargetResolver.WriteProbe(args[1], args[2], args[3], blacklist);
    }
    if (args.Length != 1 || !File.Exists(args[0])) return 2;
    try {
      EnablePhysicalPixels();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      PickerConfig config = PickerConfig.Read(args[0]);
      using (PickerForm form = new PickerForm(config)) {
        Application.Run(form);
        // A null result is written as an empty file.
        File.WriteAllText(args[0] + ".result", form.Result ?? "", new UTF8Encoding(false));
      }
      return 0;
    } catch (Exception error) {
      // Errors are reported as "ERROR|" plus the message. If even that write fails, the failure is
      // swallowed so exit code 1 is still returned.
      try { File.WriteAllText(args[0] + ".result", "ERROR|" + error.Message); } catch { }
      return 1;
    }
  }
}

internal sealed class WindowTarget {
  public IntPtr Handle;
  public Rectangle Bounds;
}

internal sealed class PickerTarget {
  public Rectangle Bounds;
  public string Kind;
  public string Name;
  public double Score;
  public string Label {
    get {
      string label = string.IsNullOrWhiteSpace(Name) ? Kind : Kind + "  " + Name.Trim();
      // Caps the label at 64 characters, so a 70-character label becomes its first 61 characters
      // plus "...".
      return label.Length <= 64 ? label : label.Substring(0, 61) + "...";
    }
  }
}

internal sealed class PickerConfig {
  public string ImagePath;
  public int X, Y, Width, Height, Dim;
  public bool Hud, SmartElements;
  public Color Accent;
  public readonly List<WindowTarget> Windows = new List<WindowTarget>();

  /// <summary>
  /// Line one is the image path. Line two holds eight pipe-separated screen fields. Each later line
  /// is handle|left|top|right|bottom.
  /// </summary>
  public static PickerConfig Read(string path) {
    string[] lines = File.ReadAllLines(path);
    if (lines.Length < 2) throw new InvalidDataException("Picker configuration is incomplete.");
    string[] screen = lines[1].Split('|');
    if (screen.Length < 8) throw new InvalidDataException("Picker screen configuration is invalid.");
    PickerConfig config = new PickerConfig();
    config.ImagePath = lines[0];
    config.X = int.Parse(screen[0], CultureInfo.InvariantCulture);
    config.Y = int.Parse(screen[1], CultureInfo.InvariantCulture);
    config.Width = int.Parse(screen[2], CultureInfo.InvariantCulture);
    config.Height = int.Parse(screen[3], CultureInfo.InvariantCulture);
    // Dim is clamped to 0..85, so 120 becomes 85.
    config.Dim = Math.Max(0, Math.Min(85, int.Parse(screen[4], CultureInfo.InvariantCulture)));
    config.Hud = screen[5] == "1";
    config.Accent = ColorTranslator.FromHtml(screen[6]);
    config.SmartElements = screen[7] == "1";
    for (int index = 2; index < lines.Length; index++) {
      string[] part = lines[index].Split('|');
      long rawHandle; int left, top, right, bottom;
      if (part.Length == 5 && long.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out rawHandle)
          && int.TryParse(part[1], out left) && int.TryParse(part[2], out top)
          && int.TryParse(part[3], out right) && int.TryParse(part[4], out bottom)) {
        // Makes the window bounds relative to the picker's origin, so with X = 100 a left edge of
        // 150 becomes 50. Lines that fail to parse are skipped without error.
        Rectangle bounds = Rectangle.FromLTRB(left - config.X, top - config.Y, right - config.X, bottom - config.Y);
        // Windows that are 2 pixels or less wide or tall are dropped.
        if (bounds.Width > 2 && bounds.Height > 2)
          config.Windows.Add(new WindowTarget { Handle = new IntPtr(rawHandle), Bounds = bounds });
      }
    }
    return config;
  }
}
