/*
 * Builds the dialog shown when the .NET 10 Desktop Runtime is not found, offering the download
 * page or a start without it. The constructor lays out a two-row table: an icon beside a column of
 * texts and a checkbox, above a bar of two buttons. Each button and the link store a word in
 * Answer and close the form. Ask shows the form modally and returns that word with the checkbox
 * state, and Render saves the same form as a PNG without showing it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MiveLia
{
    /// <summary>The box shown when the .NET 10 Desktop Runtime is missing. Link to the
    /// free Microsoft page and let the player continue the regular way.</summary>
    internal class DotnetBox : Form
    {
        public const string Heading = "The new MxO Revived launcher needs a free Microsoft download";
        public static readonly string Body =
            "The new launcher runs on Microsoft's free .NET 10 Desktop Runtime, which is not on this PC yet." + "\r\n\r\n" +
            "Get it here (choose \".NET Desktop Runtime\", Windows x64), then start MxO Revived again:";
        public const string After = "Or play the regular way, just like before.";
        private static readonly Color Bg = Color.FromArgb(11, 18, 20);
        private static readonly Color Panel = Color.FromArgb(16, 28, 31);
        private static readonly Color TextColor = Color.FromArgb(214, 228, 230);
        private static readonly Color Cyan = Color.FromArgb(79, 240, 238);
        private static readonly Color Teal = Color.FromArgb(0, 190, 192);
        private static readonly Color Steel = Color.FromArgb(58, 72, 76);

        /// <summary>
        /// Answer ends as "open", "play" or this default "cancel", which is what remains when the
        /// form is closed with the title-bar close.
        /// </summary>
        public string Answer = "cancel";
        private readonly CheckBox noAsk;
        public DotnetBox()
        {
            Text = "MxO Revived"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true; StartPosition = FormStartPosition.CenterScreen; BackColor = Bg; ForeColor = TextColor;
            Font = new Font("Segoe UI", 9.75f); AutoScaleMode = AutoScaleMode.None;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // All spacing is measured in em, the font's line height in pixels, and
            // AutoScaleMode.None stops rescaling; if Font.Height were 17, wrap would be 510 pixels
            // and em / 2 would be 8.
            int em = Font.Height;
            int wrap = em * 30;

            // A missing resource or an unreadable icon is swallowed, and the form keeps its
            // default icon.
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanveTro.ico")) if (s != null) Icon = new Icon(s); } catch { }

            var icon = new PictureBox { Size = new Size(em * 3, em * 3), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Bg,
                                        Margin = new Padding(0, 2, em, 0) };
            // A second stream is opened because the first was disposed; the frame nearest 256
            // pixels is taken and Zoom fits it into the 3-em square.
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanveTro.ico"))
                  if (s != null) icon.Image = new Icon(s, 256, 256).ToBitmap(); } catch { }

            var rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Margin = Padding.Empty, BackColor = Bg };
            // Height 0 in MaximumSize leaves the height free, so an AutoSize label wraps at wrap
            // pixels and grows downward; a null font falls back to the form's Font.
            Label L(string t, Font fnt, Color c, int bottom) =>
                new Label { Text = t, AutoSize = true, MaximumSize = new Size(wrap, 0), Font = fnt ?? Font, ForeColor = c, Margin = new Padding(0, 0, 0, bottom) };
            rows.Controls.Add(L(Heading, new Font("Segoe UI Semibold", 12f), Cyan, em / 2));
            rows.Controls.Add(L(Body, null, TextColor, em / 3));
            var link = new LinkLabel { Text = "https://dotnet.microsoft.com/download/dotnet/10.0", AutoSize = true, LinkColor = Cyan,
                ActiveLinkColor = Color.White, VisitedLinkColor = Cyan, Margin = new Padding(0, 0, 0, em * 2 / 3) };
            // The link counts the same as the primary button: it only sets "open", and
            // LauncherOpen.Try opens the page after the box closes.
            link.LinkClicked += (s, e) => { Answer = "open"; Close(); };
            rows.Controls.Add(link);
            rows.Controls.Add(L(After, null, TextColor, em / 2));
            // LauncherOpen.Try keeps this choice only together with "play".
            noAsk = new CheckBox { Text = "Don't ask again for this game folder", AutoSize = true, ForeColor = TextColor, Margin = new Padding(0, 0, 0, 0) };
            rows.Controls.Add(noAsk);

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                Padding = new Padding(em + 4, em + 4, em + 4, em), BackColor = Bg, Margin = Padding.Empty };
            body.Controls.Add(icon); body.Controls.Add(rows);

            var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                Padding = new Padding(em + 4, em * 2 / 3, em, em * 2 / 3), BackColor = Panel, Margin = Padding.Empty, Dock = DockStyle.Bottom };
            // Buttons join the bar in call order, so the primary one sits leftmost; a click stores
            // a in Answer and closes the form.
            Button B(string t, bool primary, string a)
            {
                var b = new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                     Padding = new Padding(em * 2 / 3, em / 4, em * 2 / 3, em / 4),
                                     FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(0, 110, 112) : Bg,
                                     ForeColor = primary ? Color.White : TextColor, Cursor = Cursors.Hand, Margin = new Padding(0, 0, em * 2 / 3, 0) };
                b.FlatAppearance.BorderColor = primary ? Teal : Steel; b.FlatAppearance.BorderSize = 1;
                b.Click += (s, e) => { Answer = a; Close(); };
                bar.Controls.Add(b); return b;
            }
            var open = B("Open download page", true, "open");
            B("Play the regular way", false, "play");
            AcceptButton = open;

            var panelPack = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Bg };
            // Replaces the bottom dock set above, so the bar fills its table cell and its colour
            // spans the width set by the body row.
            bar.Dock = DockStyle.Fill; bar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panelPack.Controls.Add(body, 0, 0); panelPack.Controls.Add(bar, 0, 1);
            Controls.Add(panelPack);
        }

        public static string Ask(out bool dontAsk)
        {
            // The checkbox is read inside the using block, before the form is disposed.
            using (var f = new DotnetBox()) { f.ShowDialog(); dontAsk = f.noAsk.Checked; return f.Answer; }
        }

        /// <summary>Render the box offscreen to a PNG. Handles are created and each control is painted
        /// over the snapshot so the buttons actually show.</summary>
        public static int Render(string png)
        {
            // The form only gets a window handle and is never shown; it is also moved far
            // offscreen with no taskbar entry.
            using (var f = new DotnetBox())
            {
                f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-32000, -32000);
                f.ShowInTaskbar = false;
                _ = f.Handle;
                using (var bmp = new Bitmap(f.Width, f.Height))
                {
                    // Offscreen bitmaps leave this box's buttons unpainted: paint each control over
                    // the snapshot in screen coordinates.
                    void Draw(Control c, int x, int y)
                    {
                        // Children are walked depth first and painted at their parent's offset
                        // plus their own Left and Top; containers are descended into, while
                        // buttons, checkboxes and labels (LinkLabel included) are drawn whole.
                        foreach (Control ch in c.Controls)
                        {
                            _ = ch.Handle;
                            // Math.Max keeps the bitmap at least 1 by 1, because Bitmap rejects a
                            // zero width or height.
                            using (var b = new Bitmap(Math.Max(1, ch.Width), Math.Max(1, ch.Height)))
                            {
                                ch.DrawToBitmap(b, new Rectangle(0, 0, ch.Width, ch.Height));
                                using (var g = Graphics.FromImage(bmp)) g.DrawImage(b, x + ch.Left, y + ch.Top);
                            }
                            if (!(ch is Button) && !(ch is CheckBox) && !(ch is Label)) Draw(ch, x + ch.Left, y + ch.Top);
                        }
                    }
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    // Child positions are relative to the client area, while the snapshot starts
                    // at the window's outer corner; with the client origin at (-31992,-31969) and
                    // the window at (-32000,-32000), ox is 8 and oy is 31.
                    var o = f.PointToScreen(System.Drawing.Point.Empty);
                    var w = f.Bounds.Location; int ox = o.X - w.X, oy = o.Y - w.Y;
                    Draw(f, ox, oy);
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
    }
}
