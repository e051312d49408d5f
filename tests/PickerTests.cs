/*
 * xUnit tests that run the picker executable as its own process and check its exit code and the
 * text in the config's ".result" file or on standard output. OverlayTests move the mouse and press
 * keys over a 600x400 screen at origin 20,10 and expect areas in form coordinates. ConfigTests
 * check how a config is read or rejected. ProbeTests check the probe modes against a desktop where
 * window 100 holds a pane and a button in front of window 200.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class OverlayTests {
  // Screen origin 20,10: window 100 is at 50,50-250,200 in the form, window 200 behind it at
  // 200,150-500,350; the last two lines are dropped.
  private const string Windows = "100|70|60|270|210\n200|220|160|520|360\n300|30|20|32|300\nbad|1|2|3|4\n";

  [Fact]
  public void ClickOnHoveredWindowWritesItsBoundsShiftedByTheOrigin() {
    // Window 100 spans screen 70,60-270,210; minus the origin 20,10 that is 50,50-250,200, and the
    // mouse at 121,110 lies inside it.
    Assert.Equal(Tuple.Create(0, "50|50|250|200"), Picker.Run(Windows, "0", null, "mousemove 120 110", "mousemove 121 110", "click 1"));
  }

  [Fact]
  public void DragWritesTheRegion() {
    // Screen 420,60 to 470,90 minus the origin gives 400,50-450,80; the move through 450,80 does
    // not count, and the start lies outside both windows.
    Assert.Equal("400|50|450|80", Picker.Run(Windows, "0", null, "mousemove 420 60", "mousedown 1", "mousemove 450 80", "mousemove 470 90", "mouseup 1").Item2);
  }

  [Fact]
  public void CtrlSwitchesSnappingOff() {
    // With Ctrl held, the click over window 100 picks no window, so the result is empty.
    Assert.Equal("", Picker.Run(Windows, "0", null, "mousemove 120 110", "keydown ctrl", "mousemove 121 110", "click 1", "keyup ctrl").Item2);
  }

  [Theory]
  [InlineData("Return", "50|50|250|200")]
  [InlineData("space", "0|0|600|400")]
  [InlineData("grave", "0|0|600|400")]
  [InlineData("1", "0|0|600|400")]
  [InlineData("2 key Escape", "")]
  public void KeysPickTheWindowTheDesktopOrAMonitor(string keys, string result) {
    // Return picks the hovered window, and space, grave and 1 pick the whole 600x400 screen; after
    // 2 the picker stays open, and Escape ends it empty.
    Assert.Equal(result, Picker.Run(Windows, "0", null, "mousemove 120 110", "mousemove 121 110", "key " + keys).Item2);
  }

  [Fact]
  public void ShiftAddsAreasUntilTheNextPick() {
    // The result is MULTI followed by four numbers for each area in the order added: the
    // shift-clicked window, then the dragged region. The pixel is sampled at window 100's left
    // edge, screen x 70, while the mouse is at 300,300.
    Assert.Equal("MULTI|50|50|250|200|400|50|450|80", Picker.Run(Windows, "0", null, "mousemove 120 110", "keydown shift", "click 1", "keyup shift",
      "mousemove 300 300", "sleep 300", "pixel 70 100", "mousemove 420 60", "mousedown 1", "mousemove 450 80", "mousemove 470 90", "mouseup 1").Item2);
    // The added window stays outlined in the accent colour after the hover has left it.
    Assert.Equal(System.Drawing.Color.FromArgb(255, 140, 0).ToArgb(), Picker.Pixel.ToArgb());
  }

  [Theory]
  [InlineData("key Escape")]
  [InlineData("click 3")]
  public void EscapeOrRightClickCancels(string step) {
    // Cancelling exits with 0 and writes an empty result.
    Assert.Equal(Tuple.Create(0, ""), Picker.Run(Windows, "0", null, "mousemove 120 110", step));
  }

  [Theory]
  [InlineData("click 1", "70|80|130|110")]
  [InlineData("key Tab click 1", "60|70|240|190")]
  [InlineData("key shift+Tab key Return", "50|50|250|200")]
  [InlineData("click 5 click 1", "60|70|240|190")]
  [InlineData("keydown ctrl mousemove 101 101 click 1 keyup ctrl", "")]
  public void SmartElementsSnapToTheElementAndItsAncestors(string steps, string result) {
    // Screen 101,100 lies in the button 90,90-150,120, so a click gives 70|80|130|110. Tab or
    // wheel-down moves to the pane, 60|70|240|190, and shift+Tab from the button lands on the
    // window, 50|50|250|200.
    Assert.Equal(result, Picker.Run(Windows, "1", ProbeTests.Desktop(0), "mousemove 100 100", "mousemove 101 100", "sleep 1500", steps).Item2);
  }
}

public class ConfigTests {
  [Fact]
  public void ReadClampsDimShiftsWindowsAndDropsBadLines() {
    string path = Path.Combine(Picker.Folder(), "picker.cfg");
    // Origin 1920,-10 moves window 5 from 1930,0-1940,20 to 10,10 with size 10x20. Dim 120 reads
    // as 85, and the 2-wide window, the "x" line and the four-number line are dropped.
    File.WriteAllText(path, "s.png\n1920|-10|800|600|120|1|#112233|1\n5|1930|0|1940|20\n6|1930|0|1932|20\nx|1|2|3|4\n7|1|2|3\n");
    PickerConfig config = PickerConfig.Read(path);
    Assert.Equal(85, config.Dim);
    Assert.Single(config.Windows);
    Assert.Equal(new System.Drawing.Rectangle(10, 10, 10, 20), config.Windows[0].Bounds);
    File.WriteAllText(path, "s.png\n0|0|800|600|-5|0|#112233|0\n");
    Assert.Equal(0, PickerConfig.Read(path).Dim);
  }

  [Theory]
  [InlineData("s.png\n", "ERROR|Picker configuration is incomplete.")]
  [InlineData("s.png\n0|0|600|400|40|1|#FF8C00\n", "ERROR|Picker screen configuration is invalid.")]
  [InlineData("s.png\n0|0|600|401|40|1|#FF8C00|0\n", "ERROR|Screenshot pixels do not match the virtual desktop.")]
  public void BadConfigWritesAnErrorWithExitCode1(string config, string result) {
    string folder = Picker.Folder(), path = Path.Combine(folder, "picker.cfg");
    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(600, 400)) bitmap.Save(Path.Combine(folder, "s.png"));
    File.WriteAllText(path, config.Replace("s.png", Path.Combine(folder, "s.png")));
    Assert.Equal(1, Picker.Command(Picker.Exe, "\"" + path + "\"").Item1);
    Assert.Equal(result, File.ReadAllText(path + ".result"));
  }

  [Fact]
  public void BadArgumentsGiveExitCode2() {
    // Both a missing argument and a config path that does not exist give exit code 2.
    Assert.Equal(2, Picker.Command(Picker.Exe, "").Item1);
    Assert.Equal(2, Picker.Command(Picker.Exe, "/no/such/picker.cfg").Item1);
  }
}

public class ProbeTests {
  /// <summary>
  /// Screen coordinates, innermost first, with no origin shift.
  /// </summary>
  private const string Targets = "90|90|150|120|button|Save\n80|80|260|200|pane|Body\n70|60|270|210|window|Editor\n";

  // Window 100 holds a pane and a button; window 200 lies behind it.
  public static string Desktop(int pid) {
    // The pid field lets a test point the blacklist at a running process; the other tests pass 0.
    return string.Format("100|{0}|70|60|270|210|window|Editor\n100|{0}|80|80|260|200|pane|Body\n100|{0}|90|90|150|120|button|Save\n200|0|0|0|600|400|window|Back\n", pid);
  }

  [Fact]
  public void ProbePrintsTheTargetsInnermostFirst() {
    using (System.Diagnostics.Process sleep = System.Diagnostics.Process.Start("sleep", "30")) {
      string desktop = Desktop(sleep.Id);
      Assert.Equal(Tuple.Create(0, Targets), Picker.Command(Picker.Exe, "--probe 100 100 100 \"x|y\"", desktop));
      // Handle 200 is never met while climbing from the button, so nothing is printed.
      Assert.Equal(Tuple.Create(0, ""), Picker.Command(Picker.Exe, "--probe 100 100 200 \"\"", desktop));
      // Matches the file name sleep ignoring case, so the blacklist empties the answer.
      Assert.Equal(Tuple.Create(0, ""), Picker.Command(Picker.Exe, "--probe 100 100 100 \"x|SLEEP\"", desktop));
      Assert.Equal(Tuple.Create(0, ""), Picker.Command(Picker.Exe, "--probe 100 100 100 " + sleep.MainModule.FileName, desktop));
      Assert.Equal(2, Picker.Command(Picker.Exe, "--probe 100 1x0 100 \"\"", desktop).Item1);
      sleep.Kill();
    }
  }

  [Fact]
  public void Probe64TakesTheBlacklistInBase64() {
    using (System.Diagnostics.Process sleep = System.Diagnostics.Process.Start("sleep", "30")) {
      string desktop = Desktop(sleep.Id);
      Assert.Equal(Tuple.Create(0, Targets), Picker.Command(Picker.Exe, "--probe64 100 100 100 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("x|y")), desktop));
      Assert.Equal(Tuple.Create(0, ""), Picker.Command(Picker.Exe, "--probe64 100 100 100 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("x|sleep")), desktop));
      // "!!" is not valid base64, so the exit code is 2.
      Assert.Equal(2, Picker.Command(Picker.Exe, "--probe64 100 100 100 !!", desktop).Item1);
      sleep.Kill();
    }
  }

  [Fact]
  public void ClientProbeIsAnsweredByTheServer() {
    Assert.Equal(Tuple.Create(0, Targets), Picker.Command(Picker.Exe, "--client-probe 100 100 100 \"\"", Desktop(0)));
    Assert.Equal(2, Picker.Command(Picker.Exe, "--client-probe x 100 100 \"\"", Desktop(0)).Item1);
  }

  [Fact]
  public void ServerAnswersEachRequestLineWithAnEmptyLineLast() {
    // Three requests give the targets and their empty line, an empty line for "bad", and an empty
    // line for handle 200, hence the three trailing newlines.
    Assert.Equal(Tuple.Create(0, Targets + "\n\n\n"), Picker.Command(Picker.Exe, "--probe-server", Desktop(0), "100|100|100|\nbad\n100|100|200|\n"));
  }
}
