/*
 * A borderless, top-most overlay shows a dimmed screenshot of the whole virtual desktop and lets
 * the user pick rectangles. They can drag, click a hovered window or a smaller element found in
 * the background, cycle the candidates with wheel or Tab, or press keys for the full desktop or
 * one monitor. The mouse and key handlers update the shared hover and drag state, then
 * InvalidateSelectionChange repaints only the old and new outline areas and the HUD strip. Element
 * probes are debounced by a one-shot timer and run one at a time on a worker thread. A probe's
 * result is applied on the UI thread only if probeGeneration, the hovered window and the cursor
 * position still match. Finish writes Result as "l|t|r|b" or "MULTI|..." and closes the form;
 * Result stays null when no area was added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class PickerForm : Form
{
    private readonly PickerConfig cfg;
    private readonly Bitmap desktop;
    private readonly System.Windows.Forms.Timer probeTimer;
    /// <summary>
    /// Source for the probe now running. The completion callback clears it only if it still refers
    /// to that probe's own source.
    /// </summary>
    private CancellationTokenSource probeCancellation;
    /// <summary>
    /// All four points are client coordinates. resolvedPoint is where the current targets were
    /// resolved, and inFlightPoint is where the running probe was started.
    /// </summary>
    private Point start, current, resolvedPoint, inFlightPoint;
    private bool dragging;
    private bool probeRunning;
    /// <summary>
    /// Set when the cursor moved while a probe was running, so that another probe is started once
    /// it completes.
    /// </summary>
    private bool probePending;
    /// <summary>
    /// True while Ctrl is held. Element and window snapping are off then, so only a free drag
    /// selects.
    /// </summary>
    private bool smartTemporarilyOff;
    private bool hasResolvedPoint;
    /// <summary>
    /// Incremented whenever a pending or running probe's result must be thrown away. A completed
    /// probe whose captured value differs is ignored.
    /// </summary>
    private int probeGeneration;
    private int targetIndex;
    private Rectangle hover = Rectangle.Empty;
    private WindowTarget hoverWindow;
    /// <summary>
    /// Candidates for the hovered spot, in cycling order. A successful probe replaces the whole
    /// list.
    /// </summary>
    private List<PickerTarget> targets = new List<PickerTarget>();
    private readonly List<Rectangle> selections = new List<Rectangle>();
    private string hoverLabel = "Window";
    public string Result
    {
        get;
        private set;
    }

    public PickerForm(PickerConfig config)
    {
        cfg = config;
        // The screenshot must match the overlay size pixel for pixel, because client coordinates
        // are used directly as bitmap coordinates.
        desktop = new Bitmap(cfg.ImagePath);
        if (desktop.Width != cfg.Width || desktop.Height != cfg.Height)
        {
            // The bitmap is released here because a constructor that throws leaves no form to
            // dispose it later.
            desktop.Dispose();
            throw new InvalidDataException("Screenshot pixels do not match the virtual desktop.");
        }
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Placing the form at the virtual desktop origin means a client point plus (cfg.X, cfg.Y)
        // gives a screen point.
        Bounds = new Rectangle(cfg.X, cfg.Y, cfg.Width, cfg.Height);
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        BackColor = Color.Black;
        MouseDown += OnPickerMouseDown;
        MouseMove += OnPickerMouseMove;
        MouseUp += OnPickerMouseUp;
        MouseWheel += OnPickerMouseWheel;
        KeyDown += OnPickerKeyDown;
        KeyUp += OnPickerKeyUp;
        // Focus is taken back whenever the overlay loses it, except mid-drag, so that the key
        // shortcuts keep working.
        Deactivate += delegate { if (!dragging) Activate(); };
        probeTimer = new System.Windows.Forms.Timer();
        probeTimer.Interval = 12;
        // Stopping inside Tick makes the timer fire once per Start, which turns it into a 12 ms
        // debounce.
        probeTimer.Tick += delegate { probeTimer.Stop(); StartSmartProbe(); };
        if (cfg.SmartElements)
        {
            ThreadPool.QueueUserWorkItem(delegate { SmartTargetClient.PreWarm(); });
        }
    }

    protected override bool ShowWithoutActivation
    {
        get { return false; }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        Focus();
        // Seeds the hover from where the cursor already is, so a target shows before the first
        // mouse move.
        current = PointToClient(Cursor.Position);
        UpdateWindowTarget(current);
        QueueSmartProbe();
    }

    private Rectangle Selection
    {
        get
        {
            if (!dragging)
            {
                return hover;
            }
            // Normalises the drag so any direction works. For example, start (100,50) and current
            // (40,80) give LTRB 40,50,100,80, which is 60 x 30.
            return Rectangle.FromLTRB(Math.Min(start.X, current.X), Math.Min(start.Y, current.Y), Math.Max(start.X, current.X), Math.Max(start.Y, current.Y));
        }
    }

    private void OnPickerMouseDown(object sender, MouseEventArgs e)
    {
        // A right click ends the pick. Areas already added with Shift are still returned.
        if (e.Button == MouseButtons.Right)
        {
            Finish(Rectangle.Empty);
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        Rectangle oldSelection = Selection;
        // Any queued or running probe is dropped, so that its result cannot replace the selection
        // during the drag.
        probeGeneration++;
        probePending = false;
        probeTimer.Stop();
        CancelSmartProbe();
        start = current = e.Location;
        dragging = true;
        Capture = true;
        InvalidateSelectionChange(oldSelection, Selection);
    }

    private void OnPickerMouseMove(object sender, MouseEventArgs e)
    {
        Rectangle oldSelection = Selection;
        string oldHoverLabel = hoverLabel;
        current = e.Location;
        if (!dragging)
        {
            WindowTarget oldWindow = hoverWindow;
            // Ctrl is read on every move, so pressing or releasing it outside this form's key
            // events is still noticed.
            smartTemporarilyOff = (ModifierKeys & Keys.Control) == Keys.Control;
            UpdateWindowTarget(e.Location);
            // A new window makes the old window's probe pointless, so it is cancelled before a new
            // one is queued.
            if (oldWindow != hoverWindow)
            {
                probeGeneration++;
                probePending = false;
                probeTimer.Stop();
                CancelSmartProbe();
            }
            QueueSmartProbe();
        }
        // While dragging the rectangle changes on every move, so the repaint is unconditional.
        if (dragging || oldSelection != Selection || oldHoverLabel != hoverLabel)
        {
            InvalidateSelectionChange(oldSelection, Selection);
        }
    }

    private void OnPickerMouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !dragging)
        {
            return;
        }
        current = e.Location;
        Rectangle rect = Selection;
        dragging = false;
        Capture = false;
        // A drag under 4 px in either dimension counts as a click. It takes the hovered target, or
        // failing that the whole window under the cursor.
        if (rect.Width < 4 || rect.Height < 4)
        {
            rect = !hover.IsEmpty ? hover : (hoverWindow != null ? hoverWindow.Bounds : Rectangle.Empty);
        }
        bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
        // With Shift held, the area is kept and the overlay stays open for more picks.
        if (shift && rect.Width > 1 && rect.Height > 1)
        {
            AddSelection(rect);
            return;
        }
        Finish(rect);
    }

    private void OnPickerMouseWheel(object sender, MouseEventArgs e)
    {
        if (!dragging && targets.Count > 1)
        {
            // Scrolling down (negative delta) moves to the next candidate and scrolling up to the
            // previous one.
            CycleTarget(e.Delta < 0 ? 1 : -1);
        }
    }

    private void OnPickerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Finish(Rectangle.Empty);
            return;
        }
        // Return confirms only when something is hovered or dragged; with nothing selected the key
        // does nothing.
        if (e.KeyCode == Keys.Return && !Selection.IsEmpty)
        {
            Finish(Selection);
            return;
        }
        if (e.KeyCode == Keys.Space)
        {
            // Space takes the whole overlay, which is the entire virtual desktop.
            Finish(ClientRectangle);
            return;
        }
        if (e.KeyCode == Keys.Tab)
        {
            CycleTarget(e.Shift ? -1 : 1);
            // SuppressKeyPress keeps Tab from also being handled as an ordinary key press.
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Oemtilde)
        {
            Finish(MonitorRectangle(Screen.FromPoint(Cursor.Position)));
            return;
        }
        // Keys 1 to 9 pick monitors in Screen.AllScreens order. A number beyond the monitor count
        // is ignored.
        if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
        {
            Screen[] screens = Screen.AllScreens;
            int index = e.KeyCode - Keys.D1;
            if (index < screens.Length)
            {
                Finish(MonitorRectangle(screens[index]));
            }
            return;
        }
        // Pressing Ctrl switches at once to free-region mode. Running probes are cancelled and the
        // snapped target is cleared.
        if (e.KeyCode == Keys.ControlKey)
        {
            Rectangle oldSelection = Selection;
            probeGeneration++;
            probePending = false;
            probeTimer.Stop();
            CancelSmartProbe();
            smartTemporarilyOff = true;
            UpdateWindowTarget(current);
            InvalidateSelectionChange(oldSelection, Selection);
        }
    }

    private void OnPickerKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.ControlKey)
        {
            return;
        }
        Rectangle oldSelection = Selection;
        smartTemporarilyOff = false;
        UpdateWindowTarget(current);
        // On Ctrl release, snapping is restored at the current point and a probe is queued again.
        QueueSmartProbe();
        InvalidateSelectionChange(oldSelection, Selection);
    }

    private Rectangle MonitorRectangle(Screen screen)
    {
        Rectangle bounds = screen.Bounds;
        // Converts screen bounds to client coordinates. For example, a monitor at (-1920,0) with
        // cfg.X = -1920 maps to (0,0).
        return new Rectangle(bounds.Left - cfg.X, bounds.Top - cfg.Y, bounds.Width, bounds.Height);
    }
    private void UpdateWindowTarget(Point local)
    {
        WindowTarget found = null;
        // The first window in cfg.Windows that contains the point wins, so the list order decides
        // between overlapping windows.
        for (int i = 0; i < cfg.Windows.Count; i++)
        {
            if (cfg.Windows[i].Bounds.Contains(local))
            {
                found = cfg.Windows[i];
                break;
            }
        }
        if (smartTemporarilyOff)
        {
            hoverWindow = null;
            ClearTargets();
            hoverLabel = "Free region";
            return;
        }
        // With no window under the cursor, hover stays empty until a drag.
        if (found == null)
        {
            hoverWindow = null;
            ClearTargets();
            return;
        }
        bool changed = found != hoverWindow;
        hoverWindow = found;
        // Without smart elements, the window's bounds are the only target. They are rebuilt only
        // when the window changes or the hover was cleared.
        if (!cfg.SmartElements)
        {
            if (changed || hover.IsEmpty)
            {
                SetWindowFallback(found);
            }
            return;
        }
        // With smart elements, the old element is dropped when the window changes or the cursor
        // leaves it. Hover then stays empty until a probe resolves.
        if (changed || (!hover.IsEmpty && !hover.Contains(local)))
        {
            ClearTargets();
        }
    }
    private void ClearTargets()
    {
        hover = Rectangle.Empty;
        hoverLabel = "Element";
        targets.Clear();
        targetIndex = 0;
        // Resetting this stops QueueSmartProbe from skipping the next probe because of a stale
        // resolved point.
        hasResolvedPoint = false;
    }
    private void SetWindowFallback(WindowTarget window)
    {
        hover = window.Bounds;
        hoverLabel = "Window";
        targets = new List<PickerTarget> { new PickerTarget { Bounds = hover, Kind = "Window", Name = "", Score = 1.0 } };
        targetIndex = 0;
    }

    private void QueueSmartProbe()
    {
        if (!cfg.SmartElements || smartTemporarilyOff || dragging || hoverWindow == null)
        {
            return;
        }
        // The probe is skipped while the cursor stays inside the resolved target and within 8 px
        // of where it was resolved. For example, (5,6) gives 61 ≤ 64 and is skipped; (6,6) gives
        // 72 and is probed again.
        if (hasResolvedPoint && hover.Contains(current))
        {
            int dx = current.X - resolvedPoint.X;
            int dy = current.Y - resolvedPoint.Y;
            if ((dx * dx) + (dy * dy) <= 64)
            {
                return;
            }
        }
        probeGeneration++;
        probePending = false;
        probeTimer.Stop();
        // Only one probe runs at a time. A running probe is cancelled once the cursor is more than
        // 32 px (1024 squared) from its start point.
        if (probeRunning)
        {
            probePending = true;
            int dx = current.X - inFlightPoint.X;
            int dy = current.Y - inFlightPoint.Y;
            if ((dx * dx) + (dy * dy) > 1024)
            {
                CancelSmartProbe();
            }
            return;
        }
        probeTimer.Start();
    }

    private void StartSmartProbe()
    {
        if (dragging || hoverWindow == null || !cfg.SmartElements)
        {
            return;
        }
        if (probeRunning)
        {
            probePending = true;
            return;
        }
        probeRunning = true;
        probePending = false;
        // Generation, window and point are captured now so the completion callback can tell
        // whether its result is still relevant.
        int generation = probeGeneration;
        WindowTarget window = hoverWindow;
        Point point = new Point(current.X + cfg.X, current.Y + cfg.Y);
        inFlightPoint = current;
        CancellationTokenSource cancellation = new CancellationTokenSource();
        probeCancellation = cancellation;
        // The resolve runs on a background STA thread so a slow lookup does not block painting or
        // input. Any exception leaves the list empty, which applies nothing.
        Thread worker = new Thread(delegate()
        {
            List<PickerTarget> resolved = new List<PickerTarget>();
            try { resolved = SmartTargetClient.Resolve(window, point, cfg, cancellation.Token); }
            catch { }
            finally
            {
                try
                {
                    // Completion is marshalled to the UI thread, because the form's fields and
                    // repaint are only touched there.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (probeCancellation == cancellation)
                        {
                            probeCancellation = null;
                        }
                        probeRunning = false;
                        Point latest = new Point(current.X + cfg.X, current.Y + cfg.Y);
                        int latestDx = latest.X - point.X;
                        int latestDy = latest.Y - point.Y;
                        // A result is used only if no drag began, nothing bumped the generation,
                        // the window is the same, the list is non-empty, and the cursor is still
                        // within 8 px of the probe point.
                        if (!dragging && generation == probeGeneration && hoverWindow == window && resolved.Count > 0 && (latestDx * latestDx) + (latestDy * latestDy) <= 64)
                        {
                            targets = resolved;
                            targetIndex = 0;
                            // resolvedPoint records the probe's point, not the cursor's current
                            // one, for the 8 px check in QueueSmartProbe.
                            resolvedPoint = new Point(point.X - cfg.X, point.Y - cfg.Y);
                            hasResolvedPoint = true;
                            ApplyTarget();
                        }
                        // A move that arrived during the probe restarts the debounce, so the
                        // latest position gets probed.
                        if (!dragging && probePending)
                        {
                            probePending = false;
                            probeTimer.Stop();
                            probeTimer.Start();
                        }
                        cancellation.Dispose();
                    });
                }
                catch
                {
                    // If the form can no longer take the callback, the worker resets the running
                    // flag itself and frees the token source.
                    probeRunning = false;
                    try { cancellation.Dispose(); } catch { }
                }
            }
        });
        worker.IsBackground = true;
        worker.Name = "rabbit-smart-snap";
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    private void CancelSmartProbe()
    {
        // This only signals cancellation. Clearing and disposing the source is left to the probe's
        // completion callback.
        CancellationTokenSource cancellation = probeCancellation;
        if (cancellation != null && !cancellation.IsCancellationRequested)
        {
            try { cancellation.Cancel(); }
            catch { }
        }
    }

    private void CycleTarget(int delta)
    {
        if (targets.Count == 0)
        {
            return;
        }
        // The generation bump stops an in-flight probe from overwriting the candidate the user
        // just cycled to.
        probeGeneration++;
        probePending = false;
        probeTimer.Stop();
        CancelSmartProbe();
        // Wraps in both directions. For example, index 0, delta -1 and count 3 give -1 % 3 = -1,
        // which becomes 2.
        targetIndex = (targetIndex + delta) % targets.Count;
        if (targetIndex < 0)
        {
            targetIndex += targets.Count;
        }
        ApplyTarget();
    }

    private void ApplyTarget()
    {
        if (targets.Count == 0)
        {
            return;
        }
        Rectangle oldSelection = Selection;
        // The index is clamped so a stale index can never read outside the list.
        PickerTarget selected = targets[Math.Max(0, Math.Min(targetIndex, targets.Count - 1))];
        hover = selected.Bounds;
        hoverLabel = selected.Label;
        InvalidateSelectionChange(oldSelection, Selection);
    }

    private void Finish(Rectangle rect)
    {
        probeGeneration++;
        probePending = false;
        probeTimer.Stop();
        CancelSmartProbe();
        if (!rect.IsEmpty)
        {
            // Clipped to the desktop. An area that ends up 1 px or less in width or height is
            // dropped.
            rect.Intersect(new Rectangle(0, 0, cfg.Width, cfg.Height));
            if (rect.Width > 1 && rect.Height > 1)
            {
                AddSelection(rect);
            }
        }
        if (selections.Count > 0)
        {
            if (selections.Count == 1)
            {
                Rectangle r = selections[0];
                Result = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", r.Left, r.Top, r.Right, r.Bottom);
            }
            else
            {
                // Several areas give "MULTI" followed by four numbers per area, in the order they
                // were added.
                StringBuilder sb = new StringBuilder("MULTI");
                foreach (Rectangle r in selections)
                {
                    sb.Append('|').Append(r.Left).Append('|').Append(r.Top).Append('|').Append(r.Right).Append('|').Append(r.Bottom);
                }
                Result = sb.ToString();
            }
        }
        Hide();
        Close();
    }

    private void AddSelection(Rectangle rect)
    {
        rect.Intersect(new Rectangle(0, 0, cfg.Width, cfg.Height));
        if (rect.Width < 2 || rect.Height < 2)
        {
            return;
        }
        Rectangle oldSelection = Selection;
        selections.Add(rect);
        // The added area needs its own repaint, because Selection itself may not change when it is
        // added.
        Invalidate(SelectionVisualBounds(rect));
        InvalidateSelectionChange(oldSelection, Selection);
    }

    private void InvalidateSelectionChange(Rectangle oldSelection, Rectangle newSelection)
    {
        Rectangle oldArea = SelectionVisualBounds(oldSelection);
        Rectangle newArea = SelectionVisualBounds(newSelection);
        if (!oldArea.IsEmpty)
        {
            Invalidate(oldArea);
        }
        // The new area is skipped when it equals the old one, which avoids invalidating the same
        // region twice.
        if (!newArea.IsEmpty && newArea != oldArea)
        {
            Invalidate(newArea);
        }
    }
    private Rectangle SelectionVisualBounds(Rectangle rect)
    {
        if (rect.IsEmpty)
        {
            return Rectangle.Empty;
        }
        // The 4 px margin covers the 2 px outline drawn on the rectangle's edge.
        Rectangle area = Rectangle.Inflate(rect, 4, 4);
        if (cfg.Hud)
        {
            // The 34 px strip sits above the selection when there is room, and otherwise below it,
            // clamped to the bottom. This matches DrawHud's placement, so the label gets
            // repainted.
            int top = rect.Top > 34 ? rect.Top - 34 : Math.Min(cfg.Height - 34, rect.Bottom + 2);
            Rectangle hud = new Rectangle(0, Math.Max(0, top), cfg.Width, 34);
            area = Rectangle.Union(area, hud);
        }
        area.Intersect(ClientRectangle);
        return area;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(desktop, 0, 0);
        // Dim is scaled by 2.55, so 0–100 maps to alpha 0–255; for example, 40 gives 102.
        using (Brush dark = new SolidBrush(Color.FromArgb((int)(cfg.Dim * 2.55), 0, 0, 0)))
        {
            e.Graphics.FillRectangle(dark, ClientRectangle);
        }
        // Areas already added with Shift stay lit and outlined while more are picked.
        using (Pen pen = new Pen(cfg.Accent, 2f))
        {
            foreach (Rectangle area in selections)
            {
                e.Graphics.DrawImage(desktop, area, area, GraphicsUnit.Pixel);
                e.Graphics.DrawRectangle(pen, area.Left, area.Top, Math.Max(1, area.Width - 1), Math.Max(1, area.Height - 1));
            }
        }
        Rectangle rect = Selection;
        if (!rect.IsEmpty)
        {
            // The selected area is redrawn from the screenshot on top of the dim layer, so it
            // appears undimmed.
            e.Graphics.DrawImage(desktop, rect, rect, GraphicsUnit.Pixel);
            using (Pen pen = new Pen(cfg.Accent, 2f))
            {
                // Width and height minus 1 keep the outline inside the rectangle's last pixel row
                // and column.
                e.Graphics.DrawRectangle(pen, rect.Left, rect.Top, Math.Max(1, rect.Width - 1), Math.Max(1, rect.Height - 1));
            }
            if (cfg.Hud) DrawHud(e.Graphics, rect);
        }
    }
    private void DrawHud(Graphics graphics, Rectangle rect)
    {
        // The candidate counter appears only when there is more than one candidate to cycle
        // through.
        string counter = targets.Count > 1 ? "   wheel/Tab " + (targetIndex + 1) + "/" + targets.Count : "";
        string mode = hoverLabel + "   " + rect.Width + " x " + rect.Height + counter;
        SizeF size = graphics.MeasureString(mode, Font);
        // The label starts at the selection's left edge but is clamped to stay on screen, at least
        // 6 px from the left.
        int x = Math.Max(6, Math.Min(cfg.Width - (int)size.Width - 16, rect.Left));
        int y = rect.Top > 34 ? rect.Top - 30 : Math.Min(cfg.Height - 30, rect.Bottom + 6);
        Rectangle hud = new Rectangle(x, y, (int)size.Width + 12, 24);
        using (Brush scrim = new SolidBrush(Color.FromArgb(225, 16, 18, 26)))
        {
            graphics.FillRectangle(scrim, hud);
        }
        using (Brush text = new SolidBrush(Color.White))
        {
            graphics.DrawString(mode, Font, text, x + 6, y + 4);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The probe is cancelled before the client is shut down, and the timer and bitmap are
            // released last.
            CancelSmartProbe();
            SmartTargetClient.Shutdown();
            if (probeCancellation != null)
            {
                try { probeCancellation.Dispose(); }
                catch { }
            }
            probeTimer.Dispose();
            desktop.Dispose();
        }
        base.Dispose(disposing);
    }
}
