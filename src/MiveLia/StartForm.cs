using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MiveLia {
/// <summary>Small console-style window shown while the game is checked and started.
/// Text only, black and green, no buttons, no decoration. It can not be moved or resized,
/// and the player can not close it until closing has been allowed.
/// Failures stay open with their message so they are not missed.</summary>
internal class StartForm : Form
{
    static readonly Color Bg = Color.Black, Fg = Color.FromArgb(70, 255, 70), Dim = Color.FromArgb(0, 165, 0), Frame = Color.FromArgb(0, 120, 0);

    readonly float k;                       // scale relative to 100 % Windows display scaling
    readonly Font head, body;
    readonly List<KeyValuePair<string, bool>> lines = new List<KeyValuePair<string, bool>>();   // text, true = problem
    bool lastIsProgress;
    readonly Timer timer;
    bool allowClose;
    int tick;
    string header = "MxO Revived";
    int bar = -2;    // -2: running, nothing received yet, -1: problem, 0..1000: progress

    // Never takes the focus away from the window in front of it.
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        // WS_EX_NOACTIVATE keeps clicks from activating the window, matching
        // ShowWithoutActivation; WS_EX_TOOLWINDOW keeps it out of the taskbar and Alt+Tab.
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/; return p; }
    }

    public StartForm(Point? at)
    {
        Text = "MxO Revived";                            // no taskbar button anyway
        FormBorderStyle = FormBorderStyle.None;          // no title bar, nothing to move or resize
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Bg;
        DoubleBuffered = true;
        // k is never below 1. At 144 DPI k = 1.5, so the 430 x 108 client area becomes 645 x 162.
        try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) k = Math.Max(1f, g.DpiX / 96f); } catch { k = 1f; }
        head = new Font("Consolas", 11f, FontStyle.Bold);
        body = new Font("Consolas", 9.5f);
        ClientSize = new Size((int)(430 * k), (int)(108 * k));
        StartPosition = FormStartPosition.Manual;
        var wa = Screen.PrimaryScreen.WorkingArea;       // bottom right, above the tray
        Location = at ?? new Point(wa.Right - Width - (int)(16 * k), wa.Bottom - Height - (int)(16 * k));
        try { Icon = Icon.ExtractAssociatedIcon(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "launcher.exe")); } catch { }
        lines.Add(new KeyValuePair<string, bool>("starting ...", false));
        timer = new Timer { Interval = 120 };
        // While nothing has been received, every 120 ms tick repaints for the moving bar;
        // otherwise every fourth tick (480 ms) is enough for the cursor blink.
        timer.Tick += delegate { tick++; if (bar == -2 || tick % 4 == 0) Invalidate(); };
        Click += delegate { if (allowClose) Close(); };  // once closing is allowed, a click anywhere closes the window
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); timer.Start(); }
    protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); base.OnFormClosed(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Bg);
        using (var pen = new Pen(Frame)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        int pad = (int)(12 * k), right = ClientSize.Width - 2 * pad;
        int y = (int)(9 * k);
        TextRenderer.DrawText(g, header, head, new Rectangle(pad, y, right, head.Height + 2), Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += head.Height + (int)(5 * k);
        int bottom = ClientSize.Height - (int)(13 * k), avail = bottom - (int)(4 * k) - y;
        const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
        var shown = new List<Tuple<string, Color, int>>();              // newest line plus as many older ones as fit
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            bool newest = i == lines.Count - 1;
            // The cursor shows on the newest line during ticks 0-3, 8-11 and so on, and is hidden
            // in between.
            string t = (lines[i].Value ? "! " : "> ") + lines[i].Key + (newest && (tick / 4) % 2 == 0 ? "_" : "");
            // The height cap of 1000 lets a wrapped line report its full height.
            int th = TextRenderer.MeasureText(g, t, body, new Size(right, 1000), flags).Height;
            // The newest line is always shown, even when it is taller than the space; it is then
            // cut down to what is left.
            if (shown.Count > 0 && th > avail) break;                   // older ones are dropped before the current one gets cut off
            th = Math.Min(th, avail);
            shown.Insert(0, Tuple.Create(t, newest ? Fg : Dim, th));
            avail -= th;
        }
        foreach (var l in shown)
        {
            TextRenderer.DrawText(g, l.Item1, body, new Rectangle(pad, y, right, l.Item3), l.Item2, flags);
            y += l.Item3;
        }
        if (bar != -1)                                           // problem: no progress line either
        {
            var rc = new Rectangle(pad, bottom, right, Math.Max(3, (int)(5 * k)));
            using (var pen = new Pen(Frame)) g.DrawRectangle(pen, rc);
            using (var fill = new SolidBrush(Fg))
            {
                // Example: bar 500 on a frame 401 pixels wide fills 400 * 500 / 1000 = 200 pixels.
                if (bar >= 0) g.FillRectangle(fill, rc.X + 1, rc.Y + 1, (rc.Width - 1) * bar / 1000, rc.Height - 1);
                else
                {
                    // nothing received yet: a bar floating from side to side, so the player sees something is running
                    int w = rc.Width / 5, x = (tick * (int)(9 * k)) % (rc.Width + w) - w;
                    // x runs from -w up to the frame width, so the block slides in at the left and
                    // out at the right; Intersect clips whatever lies outside the frame.
                    g.FillRectangle(fill, Rectangle.Intersect(new Rectangle(rc.X + x, rc.Y + 1, w, rc.Height - 1), rc));
                }
            }
        }
    }

    /// <summary>
    /// Before the handle exists, the update is dropped. BeginInvoke does not wait for the UI
    /// thread.
    /// </summary>
    void Ui(Action a) { try { if (IsHandleCreated) BeginInvoke(a); } catch { } }     // called from background threads

    /// <summary>Asks the player whether the folder should be set up.</summary>
    public bool AskOwnFolder(string text)
    {
        Func<bool> ask = delegate
        {
            using (var f = new Form { Text = "MxO Revived", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 250), Font = new Font("Segoe UI", 10.5f),
                BackColor = Color.White, TopMost = true, AutoScaleMode = AutoScaleMode.Dpi })
            {
                var lb = new Label { Text = text, Bounds = new Rectangle(16, 14, 528, 160) };
                var y = new Button { Text = "Yes, set it up", Bounds = new Rectangle(16, 190, 200, 44), DialogResult = DialogResult.Yes,
                    BackColor = Color.FromArgb(0, 140, 50), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
                var n = new Button { Text = "Not now", Bounds = new Rectangle(232, 190, 140, 44), DialogResult = DialogResult.No };
                f.Controls.AddRange(new Control[] { lb, y, n });
                f.AcceptButton = y; f.CancelButton = n;
                return f.ShowDialog(IsHandleCreated ? (IWin32Window)this : null) == DialogResult.Yes;
            }
        };
        // From a background thread, Invoke blocks the caller until the player answers; any
        // exception counts as No.
        try { return IsHandleCreated && InvokeRequired ? (bool)Invoke(ask) : ask(); } catch { return false; }
    }

    /// <summary>The music question from the setup.</summary>
    public bool AskYesNo(string text) { return Ask(text, "Yes, music off", "No, keep music"); }

    /// <summary>A yes/no question with the given button texts; Yes is green and the default.</summary>
    public bool Ask(string text, string yesText, string noText)
    {
        Func<bool> ask = delegate
        {
            using (var f = new Form { Text = "MxO Revived", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 290), Font = new Font("Segoe UI", 10.5f),
                BackColor = Color.White, TopMost = true, AutoScaleMode = AutoScaleMode.Dpi })
            {
                var lb = new Label { Text = text, Bounds = new Rectangle(16, 14, 528, 200) };
                var y = new Button { Text = yesText, Bounds = new Rectangle(16, 230, 200, 44), DialogResult = DialogResult.Yes, BackColor = Color.FromArgb(0, 140, 50), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
                var n = new Button { Text = noText, Bounds = new Rectangle(232, 230, 160, 44), DialogResult = DialogResult.No };
                f.Controls.AddRange(new Control[] { lb, y, n });
                f.AcceptButton = y; f.CancelButton = n;
                return f.ShowDialog(IsHandleCreated ? (IWin32Window)this : null) == DialogResult.Yes;
            }
        };
        try { return IsHandleCreated && InvokeRequired ? (bool)Invoke(ask) : ask(); } catch { return false; }
    }

    public void Header(string h) { Ui(delegate { header = h; Invalidate(); }); }

    public void Say(string s, bool problem) { Ui(delegate
    {
        // Any new message removes a pending progress line, so progress never sits between
        // messages.
        if (lastIsProgress) { lines.RemoveAt(lines.Count - 1); lastIsProgress = false; }   // the progress line is in the way from now on
        // Empty lines and a line equal to the one before are skipped; only the eight newest lines
        // are kept.
        foreach (var l in s.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            if (lines.Count == 0 || lines[lines.Count - 1].Key != l) lines.Add(new KeyValuePair<string, bool>(l, problem));
        while (lines.Count > 8) lines.RemoveAt(0);
        // A problem hides the bar in OnPaint.
        if (problem) bar = -1;
        Invalidate();
    }); }

    /// <summary>Replaces the progress line instead of adding a new one for every tick.</summary>
    public void Progress(string label, long done, long total) { Ui(delegate
    {
        // A total of zero or less is ignored, which also keeps the division below from dividing by
        // zero.
        if (total <= 0) return;
        // Copying shows whole MB, downloads one decimal: 1572864 of 3145728 bytes reads "1.5 of
        // 3.0 MB".
        string t = label.StartsWith("copying") ? string.Format("{0}: {1:N0} of {2:N0} MB", label, done / 1048576.0, total / 1048576.0)
                                               : string.Format("downloading {0}: {1:N1} of {2:N1} MB", label, done / 1048576.0, total / 1048576.0);
        if (lastIsProgress) lines[lines.Count - 1] = new KeyValuePair<string, bool>(t, false);
        else { lines.Add(new KeyValuePair<string, bool>(t, false)); lastIsProgress = true; }
        // The value is clamped to 0..1000, for example 3 of 4 bytes gives 750.
        bar = (int)Math.Max(0, Math.Min(1000, done * 1000 / total));
        Invalidate();
    }); }

    /// <summary>
    /// The bar is shown full unless a problem hid it.
    /// </summary>
    public void Closable() { Ui(delegate { allowClose = true; if (bar != -1) bar = 1000; Invalidate(); }); }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only the window's close button; finishing through Done() below closes the window itself and is allowed.
        if (!allowClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;   // keep it until closing is allowed
        base.OnFormClosing(e);
    }
    /// <summary>
    /// Close() from code also reports UserClosing, so allowClose has to be set first or
    /// OnFormClosing would cancel it.
    /// </summary>
    public void Done() { Ui(delegate { allowClose = true; Close(); }); }
}


}
