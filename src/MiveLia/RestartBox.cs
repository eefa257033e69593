/*
 * Builds a small always-on-top dialog that tells the player the game was updated and offers one
 * Restart button; it can also save that dialog as a PNG. The layout repeats the .NET runtime box:
 * an icon beside two labels, above a coloured button bar, all in a two-row table sized from the
 * font's line height.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MiveLia
{
    /// <summary>"MxO Revived has been updated / Please restart." - one Restart button.
    /// Renderable offscreen to a PNG.</summary>
    internal class RestartBox : Form
    {
        public const string Heading = "MxO Revived has been updated.";
        public const string Body = "Please restart.";
        /// <summary>
        /// Set only by the Restart button's click.
        /// </summary>
        public bool Restart;
        public const string WelcomeMarker = "lanvetro-launcher-welcome.txt";
        private static readonly Color Bg = Color.FromArgb(11, 18, 20);
        private static readonly Color Panel = Color.FromArgb(16, 28, 31);
        private static readonly Color TextColor = Color.FromArgb(214, 228, 230);
        private static readonly Color Cyan = Color.FromArgb(79, 240, 238);
        private static readonly Color Teal = Color.FromArgb(0, 190, 192);

        public RestartBox()
        {
            Text = "MxO Revived"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            // TopMost keeps the notice above non-topmost windows while it is open.
            ShowInTaskbar = true; TopMost = true; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg; ForeColor = TextColor; Font = new Font("Segoe UI", 10.5f); AutoScaleMode = AutoScaleMode.None;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            int em = Font.Height;

            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanveTro.ico")) if (s != null) Icon = new Icon(s); } catch { }

            var icon = new PictureBox { Size = new Size(em * 3, em * 3), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Bg,
                                        Margin = new Padding(0, 2, em, 0) };
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanveTro.ico"))
                  if (s != null) icon.Image = new Icon(s, 256, 256).ToBitmap(); } catch { }

            var rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Margin = Padding.Empty, BackColor = Bg };
            rows.Controls.Add(new Label { Text = Heading, AutoSize = true, Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Cyan, Margin = new Padding(0, 0, 0, em / 2) });
            // The 4-em right margin widens the text column, so the box does not shrink tight
            // around the two short texts.
            rows.Controls.Add(new Label { Text = Body, AutoSize = true, ForeColor = TextColor, Margin = new Padding(0, 0, em * 4, 0) });

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                Padding = new Padding(em + 4, em + 4, em + 4, em), BackColor = Bg, Margin = Padding.Empty };
            body.Controls.Add(icon); body.Controls.Add(rows);

            // Unlike the runtime box, this bar is docked Fill from the start, filling its table
            // cell under the body row.
            var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                Padding = new Padding(em + 4, em * 2 / 3, em, em * 2 / 3), BackColor = Panel, Margin = Padding.Empty, Dock = DockStyle.Fill };
            var btn = new Button { Text = "Restart", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                   Padding = new Padding(em, em / 4, em, em / 4), FlatStyle = FlatStyle.Flat,
                                   BackColor = Color.FromArgb(0, 110, 112), ForeColor = Color.White, Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderColor = Teal;
            // The click sets Restart before closing, and Enter does the same through AcceptButton.
            btn.Click += (s, e) => { Restart = true; Close(); };
            bar.Controls.Add(btn); AcceptButton = btn;

            // Plain two-row stack: body, then buttons.
            var panelPack = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Bg };
            panelPack.Controls.Add(body, 0, 0); panelPack.Controls.Add(bar, 0, 1);
            Controls.Add(panelPack);
        }

        public static bool Ask()
        {
            // Shows the dialog modally and returns true once it closes, whether by the button or
            // the title-bar close.
            using (var f = new RestartBox()) { f.ShowDialog(); return true; }
        }

        public static int Render(string png)
        {
            using (var f = new RestartBox())
            {
                // Unlike DotnetBox.Render, this form is really shown, fully transparent and far
                // offscreen, and DoEvents runs the pending layout and paint messages so
                // DrawToBitmap captures the finished controls in one pass.
                f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-32000, -32000);
                f.ShowInTaskbar = false; f.Opacity = 0;
                f.Show(); Application.DoEvents();
                using (var bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height)); bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
                // Closing ends the shown window before disposal, and the method returns 0 after
                // the PNG is saved.
                f.Close();
            }
            return 0;
        }
    }
}
