/*
 * Stacks an answer text box over a result label inside a panel, and centers the pair vertically on
 * each layout. ShowResult colors both green or red and fills in the label text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HistoryQuiz
{
    // 一个答题格：上面是输入框，下面一行小字显示判题结果
    public class TimeCell : Panel
    {
        public readonly TextBox Box = new TextBox();
        private readonly Label line = new Label();

        public TimeCell(Font input, Font small, float scale)
        {
            Box.Font = input;
            Box.BorderStyle = BorderStyle.FixedSingle;
            Box.TextAlign = HorizontalAlignment.Center;
            line.Font = small;
            line.AutoSize = false;
            // 与 MainForm.NewEvent 给事件留出的下边距同高
            line.Height = small.Height + 4;
            line.TextAlign = ContentAlignment.MiddleCenter;
            // Side padding follows the display scale; for example, a scale of 1.5 gives 3 pixels
            // on each side.
            line.Padding = new Padding((int)(2 * scale), 0, (int)(2 * scale), 0);
            Controls.Add(Box);
            Controls.Add(line);
        }

        public int PreferredHeight
        {
            get { return Box.Height + line.Height; }
        }

        // 输入框与结果行作为一个整体垂直居中，输入框便与事件对齐
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Math.Max keeps the box at the top when the panel is shorter than PreferredHeight, so
            // it is never pushed above the visible area.
            int top = Math.Max(0, (ClientSize.Height - PreferredHeight) / 2);
            Box.SetBounds(0, top, ClientSize.Width, Box.Height);
            line.SetBounds(0, Box.Bottom, ClientSize.Width, line.Height);
        }

        public void ShowResult(bool ok, string time)
        {
            Color c = ok ? Color.FromArgb(31, 154, 62) : Color.FromArgb(210, 48, 48);
            Box.ForeColor = line.ForeColor = c;
            Box.BackColor = ok ? Color.FromArgb(232, 246, 236) : Color.FromArgb(252, 234, 234);
            // The correct time is written only when the answer is wrong.
            line.Text = ok ? "✓ 正确" : "✗ 正确答案：" + time;
        }
    }
}
