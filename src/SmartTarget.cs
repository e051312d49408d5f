/*
 * Lists the UI Automation elements under a screen point that belong to a given window, innermost
 * first, and carries that list between processes as text. SmartTargetResolver starts at the
 * element under the point and climbs the control view until it reaches the element whose native
 * handle is the window. It returns nothing when the innermost element's process is blacklisted or
 * when the climb never meets the window. SmartTargetServer answers request lines from standard
 * input with those target lines. SmartTargetClient keeps one such server child process behind a
 * shared lock, sends it requests, and starts a new one after it ends or is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Automation;

internal static class SmartTargetResolver {
  /// <summary>
  /// Returns 2 only when a coordinate or the handle fails to parse; an empty target list still
  /// writes nothing and returns 0.
  /// </summary>
  public static int WriteProbe(string x, string y, string handle, string blacklist) {
    string answer = Probe(x, y, handle, blacklist);
    if (answer == null) return 2;
    Console.Out.Write(answer);
    Console.Out.Flush();
    return 0;
  }

  // One "left|top|right|bottom|Kind|Name" line a target, innermost first, or null when a number does
  // not parse.
  internal static string Probe(string x, string y, string handle, string blacklist) {
    Point point; long window;
    if (!TryParse(x, y, handle, out point, out window)) return null;
    StringBuilder answer = new StringBuilder();
    foreach (PickerTarget target in Resolve(point, window, blacklist, CancellationToken.None)) {
      Rectangle r = target.Bounds;
      // The name goes last, so a '|' inside it stays within the sixth field when the client splits
      // with a limit of six.
      answer.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}\n", r.Left, r.Top, r.Right, r.Bottom, target.Kind, target.Name);
    }
    return answer.ToString();
  }

  internal static bool TryParse(string x, string y, string handle, out Point point, out long window) {
    int px, py;
    // The non-short-circuit '&' runs all three parses, so px, py and window are definitely
    // assigned even when an earlier one fails.
    bool valid = int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out px)
      & int.TryParse(y, NumberStyles.Integer, CultureInfo.InvariantCulture, out py)
      & long.TryParse(handle, NumberStyles.Integer, CultureInfo.InvariantCulture, out window);
    point = new Point(px, py);
    return valid;
  }

  // Walks from the element under the screen point up to and including the window's own element.
  private static List<PickerTarget> Resolve(Point point, long window, string blacklist, CancellationToken token) {
    List<PickerTarget> targets = new List<PickerTarget>();
    AutomationElement element = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y));
    // The blacklist is checked once, against the process of the innermost element only.
    if (element is null || Blacklisted(element.Current.ProcessId, blacklist)) return targets;
    while (!(element is null)) {
      token.ThrowIfCancellationRequested();
      AutomationElement.AutomationElementInformation current = element.Current;
      System.Windows.Rect bounds = current.BoundingRectangle;
      // Elements without area are not listed, but the climb still passes through them to their
      // parents.
      if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
        targets.Add(new PickerTarget {
          Bounds = Rectangle.FromLTRB((int)bounds.Left, (int)bounds.Top, (int)bounds.Right, (int)bounds.Bottom),
          Kind = current.LocalizedControlType, Name = current.Name });
      // The check comes after adding, so the window's own element is the last target; for a button
      // in a pane in window 100 the list is button, pane, window.
      if (current.NativeWindowHandle == window) return targets;
      element = TreeWalker.ControlViewWalker.GetParent(element);
    }
    // The chain never met the window: the point belongs to another window.
    return new List<PickerTarget>();
  }

  // Entries are program image names or whole paths, separated by '|', matched ignoring case.
  private static bool Blacklisted(int processId, string blacklist) {
    // A null or empty blacklist skips the process lookup entirely.
    if (string.IsNullOrEmpty(blacklist)) return false;
    string image;
    // A process that cannot be found or whose main module cannot be read counts as not
    // blacklisted.
    try { using (Process process = Process.GetProcessById(processId)) image = process.MainModule.FileName; }
    catch (Exception) { return false; }
    // Each entry is compared with the whole path and with its file name, so "x|SLEEP" matches an
    // image named sleep.
    foreach (string entry in blacklist.Split('|')) {
      if (string.Equals(entry, image, StringComparison.OrdinalIgnoreCase)
          || string.Equals(entry, Path.GetFileName(image), StringComparison.OrdinalIgnoreCase)) return true;
    }
    return false;
  }
}

internal static class SmartTargetServer {
  // Requests come one a line, "x|y|handle|blacklist"; each answer is the lines of --probe and one
  // empty line, and a request that fails answers with the empty line alone.
  public static int Run() {
    // Both streams use UTF-8 without a byte-order mark.
    TextReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
    TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
    string request;
    while ((request = input.ReadLine()) != null) {
      string answer;
      try {
        // The limit of four keeps any '|' inside the blacklist in the last field; a line such as
        // "bad" has one part, and part[1] throws into the catch.
        string[] part = request.Split(new[] { '|' }, 4);
        answer = SmartTargetResolver.Probe(part[0], part[1], part[2], part[3]) ?? "";
      } catch (Exception) {
        answer = "";
      }
      // Each target line already ends in "\n", so this adds the empty line that ends the answer; a
      // failed request gives "\n" alone.
      output.Write(answer + "\n");
      output.Flush();
    }
    return 0;
  }
}

internal static class SmartTargetClient {
  /// <summary>
  /// Guards server and serverInput, which every caller shares; Start, Stop and Ask run only under
  /// it.
  /// </summary>
  private static readonly object gate = new object();
  private static Process server;
  private static TextWriter serverInput;

  public static void PreWarm() {
    lock (gate) Start();
  }

  public static List<PickerTarget> Resolve(WindowTarget window, Point point, PickerConfig cfg, CancellationToken token) {
    List<PickerTarget> targets = new List<PickerTarget>();
    // This path always sends an empty blacklist.
    foreach (string line in Ask(point, window.Handle.ToInt64(), "", token)) {
      string[] part = line.Split(new[] { '|' }, 6);
      int[] edge = Array.ConvertAll(new[] { part[0], part[1], part[2], part[3] }, text => int.Parse(text, CultureInfo.InvariantCulture));
      // The server answers in screen coordinates; the form works in client coordinates.
      targets.Add(new PickerTarget {
        Bounds = Rectangle.FromLTRB(edge[0] - cfg.X, edge[1] - cfg.Y, edge[2] - cfg.X, edge[3] - cfg.Y),
        Kind = part[4], Name = part[5] });
    }
    return targets;
  }

  public static int WriteProbe(string x, string y, string handle, string blacklist) {
    Point point; long window;
    // Bad numbers return 2 before any server is started.
    if (!SmartTargetResolver.TryParse(x, y, handle, out point, out window)) return 2;
    try {
      foreach (string line in Ask(point, window, blacklist, CancellationToken.None)) Console.Out.WriteLine(line);
    } finally {
      // Stops the server even when Ask throws, so the child process does not outlive this command.
      Shutdown();
    }
    return 0;
  }

  public static void Shutdown() {
    lock (gate) Stop();
  }

  private static void Start() {
    // A live server is reused; a dead one is cleaned up before a new one starts.
    if (server != null && !server.HasExited) return;
    Stop();
    // Starts this same executable with the --probe-server argument.
    ProcessStartInfo start = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "--probe-server");
    start.UseShellExecute = false;
    start.CreateNoWindow = true;
    start.RedirectStandardInput = true;
    start.RedirectStandardOutput = true;
    start.StandardOutputEncoding = new UTF8Encoding(false);
    server = Process.Start(start);
    serverInput = new StreamWriter(server.StandardInput.BaseStream, new UTF8Encoding(false));
  }

  private static void Stop() {
    if (server == null) return;
    try {
      // Closing the server's input ends its read loop; a server still running after one second is
      // killed, and errors such as an already-ended process are ignored.
      serverInput.Close();
      if (!server.WaitForExit(1000)) server.Kill();
    } catch (Exception) {
    }
    server.Dispose();
    // A null server makes the next Start launch a new process.
    server = null;
  }

  // One call at a time. A UI Automation call in the server may hang, so a cancelled token ends the
  // server at once; a server that has ended answers nothing and the next call starts a new one.
  private static List<string> Ask(Point point, long window, string blacklist, CancellationToken token) {
    lock (gate) {
      List<string> lines = new List<string>();
      Start();
      // The callback kills the process this call talks to, held in a local.
      Process process = server;
      // Disposing the registration keeps a later cancellation from killing a server used by a
      // later call.
      using (token.Register(delegate { try { process.Kill(); } catch (Exception) { } })) {
        try {
          serverInput.Write(string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}\n", point.X, point.Y, window, blacklist));
          serverInput.Flush();
          string line;
          // Reads until the empty line that closes one answer; null means the server's output
          // ended.
          while ((line = process.StandardOutput.ReadLine()) != "") {
            if (line == null) throw new IOException("The probe server has ended.");
            lines.Add(line);
          }
        } catch (IOException) {
          Stop();
          lines.Clear();
        }
      }
      return lines;
    }
  }
}
