/*
 * Draws a flat, borderless button as an anti-aliased filled ellipse with centered white text. It
 * uses Fill when enabled and light grey when disabled, and it repaints when Fill or Enabled
 * changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HistoryQuiz
{
    // 圆形按钮：以 Fill 填充，白字；不可用时显示为灰色
    public class RoundButton : Button
    {
        private Color fill = Color.SteelBlue;

        public Color Fill
        {
            get { return fill; }
            set { fill = value; Invalidate(); }
        }

        public RoundButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's background lets the corners outside the ellipse blend into
            // the form.
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Insetting one pixel and shrinking by three keeps the anti-aliased edge inside the
            // control bounds.
            using (SolidBrush b = new SolidBrush(Enabled ? fill : Color.FromArgb(200, 200, 200)))
                g.FillEllipse(b, 1, 1, Width - 3, Height - 3);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }
    }
}
