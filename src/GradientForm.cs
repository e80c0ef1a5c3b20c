using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace SolteVan
{
    /// <summary>Farben aller Fenster.</summary>
    internal static class Theme
    {
        public static readonly Color Top = Hex("#0f2440");
        public static readonly Color Light = Hex("#f4f6f9");
        public static readonly Color Soft = Hex("#c9d7ea");
        public static readonly Color Muted = Hex("#6b7785");
        public static readonly Color Link = Hex("#1a5fb4");
        public static readonly Color Navy = Hex("#1f3a5f");
        public static readonly Color Ok = Hex("#1e7b34");
        public static readonly Color Err = Hex("#b3261e");
        public static readonly Color MainCol = Hex("#2b5c8f");
        /// <summary>The main window stays dark down to just above its status frame.</summary>
        public const int MainPos = 384;

        public static Color Hex(string rgb)
        {
            return Color.FromArgb(int.Parse(rgb.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture) | unchecked((int)0xFF000000));
        }
    }

    /// <summary>Beschrifteter Rahmen, den GradientForm zeichnet.</summary>
    internal class Frame
    {
        public readonly Rectangle Bounds;
        public string Caption;
        public readonly bool Bold;

        public Frame(int x, int y, int w, int h, string caption, bool bold)
        {
            Bounds = new Rectangle(x, y, w, h);
            Caption = caption;
            Bold = bold;
        }
    }

    /// <summary>
    /// Base of every window: a dark header that fades to StopCol at StopPos, light below. Texts
    /// added above StopPos are light, those below dark, so each is readable where it stands.
    /// </summary>
    internal class GradientForm : Form
    {
        public string HeaderTitle = "", HeaderSub = "";
        public bool BigHeader;
        public int StopPos = 118;
        public Color StopCol = Theme.Hex("#24507f");
        public readonly List<Frame> Frames = new List<Frame>();

        public GradientForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Light;
            DoubleBuffered = true;
        }

        private bool Dark(int y) { return y < StopPos; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = ClientSize.Width;
            g.Clear(Theme.Light);
            if (StopPos > 0)
                using (var b = new LinearGradientBrush(new Rectangle(0, 0, w, StopPos), Theme.Top, StopCol, LinearGradientMode.Vertical))
                    g.FillRectangle(b, 0, 0, w, StopPos);
            using (var title = new Font(Font.FontFamily, BigHeader ? 17f : 13f, FontStyle.Bold))
            using (var sub = new Font(Font.FontFamily, 9f))
            {
                TextRenderer.DrawText(g, HeaderTitle, title, new Point(18, BigHeader ? 10 : 12), Color.White);
                TextRenderer.DrawText(g, HeaderSub, sub, new Point(20, BigHeader ? 40 : 36), Theme.Soft);
            }
            foreach (Frame f in Frames) DrawFrame(g, f);
        }

        private void DrawFrame(Graphics g, Frame f)
        {
            bool dark = Dark(f.Bounds.Y);
            Rectangle r = f.Bounds;
            using (var font = new Font(Font, f.Bold ? FontStyle.Bold : FontStyle.Regular))
            using (var pen = new Pen(dark ? Color.FromArgb(120, 255, 255, 255) : Theme.Hex("#c3ccd6")))
            {
                Size text = TextRenderer.MeasureText(g, f.Caption, font);
                int top = r.Y + text.Height / 2;
                // The top line leaves a gap for the caption.
                g.DrawLine(pen, r.X, top, r.X + 8, top);
                g.DrawLine(pen, Math.Min(r.Right, r.X + 12 + text.Width), top, r.Right, top);
                g.DrawLine(pen, r.X, top, r.X, r.Bottom);
                g.DrawLine(pen, r.Right, top, r.Right, r.Bottom);
                g.DrawLine(pen, r.X, r.Bottom, r.Right, r.Bottom);
                TextRenderer.DrawText(g, f.Caption, font, new Point(r.X + 10, r.Y), dark ? Color.White : Theme.Navy);
            }
        }

        public Label AddLabel(string text, int x, int y)
        {
            Label l = AddLabel(text, x, y, 0, 0);
            l.AutoSize = true;
            return l;
        }

        public Label AddLabel(string text, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.BackColor = Color.Transparent;
            l.ForeColor = Dark(y) ? Color.White : Theme.Navy;
            l.SetBounds(x, y, w, h);
            Controls.Add(l);
            // In front, so that a neighbour drawn wider than its text (an auto-sized radio button
            // under Mono) does not hide the label's start.
            l.BringToFront();
            return l;
        }

        public TextBox AddText(int x, int y, int w, bool password)
        {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 24);
            t.UseSystemPasswordChar = password;
            Controls.Add(t);
            return t;
        }

        public CheckBox AddCheck(string text, int x, int y, int w)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.BackColor = Color.Transparent;
            c.ForeColor = Dark(y) ? Color.White : Theme.Navy;
            c.SetBounds(x, y, w, 20);
            Controls.Add(c);
            return c;
        }

        public Button AddButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text;
            b.BackColor = SystemColors.Control;
            b.ForeColor = SystemColors.ControlText;
            b.UseVisualStyleBackColor = true;
            b.SetBounds(x, y, w, h);
            Controls.Add(b);
            return b;
        }

        /// <summary>Runs work on a worker thread, then done(error or null) on the UI thread.</summary>
        public void RunBackground(Action work, Action<Exception> done)
        {
            var t = new Thread(delegate()
            {
                Exception error = null;
                try { work(); }
                catch (Exception ex) { error = ex; }
                try { BeginInvoke(done, error); }
                catch (InvalidOperationException) { }   // window already closed
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Info(string text)
        {
            MessageBox.Show(this, text, "soltevan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void Error(string text)
        {
            MessageBox.Show(this, text, "soltevan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public bool Ask(string text)
        {
            return MessageBox.Show(this, text, "soltevan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }

    /// <summary>Fragt einen Wert ab (OK/Abbrechen).</summary>
    internal class PromptForm : GradientForm
    {
        private readonly TextBox box;
        public string Value { get { return box.Text; } }

        public PromptForm(string title, string sub, string text, bool secret)
        {
            HeaderTitle = title;
            HeaderSub = sub;
            Text = "soltevan – " + title;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 220);
            SuspendLayout();
            AddLabel(text, 20, 66, 380, 48);
            box = AddText(20, 128, 380, secret);
            Button ok = AddButton("OK", 214, 172, 90, 30);
            ok.DialogResult = DialogResult.OK;
            Button cancel = AddButton("Abbrechen", 310, 172, 90, 30);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            ResumeLayout(false);
        }
    }
}
