/*
 * Shows a modal password prompt and reports whether the typed text matches a stored SHA-256
 * digest; MainForm calls Ask before bank import and bank reset. Ask reads the screen DPI, builds a
 * font and the private dialog, and disposes both when the dialog closes. The OK button closes the
 * dialog only after Check succeeds; wrong input keeps it open with a message.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace HistoryQuiz
{
    // 管理密码：以 SHA256 哈希保存，源码里不出现密码明文
    public class PasswordDialog : Form
    {
        /// <summary>
        /// Stored as 64 lowercase hex characters, the same format Check produces.
        /// </summary>
        private const string Hash = "e33840648c2e63d0b64ce5a44dcc4987cc5e8fb12af5bd103e3def09c0fa6251";

        /// <summary>
        /// Hashes the UTF-8 bytes of the input, turns them into hex with BitConverter, then removes
        /// the dashes and lowercases so the string matches Hash exactly.
        /// </summary>
        public static bool Check(string pwd)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(pwd));
                return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant() == Hash;
            }
        }

        private readonly TextBox box = new TextBox();
        private readonly Label msg = new Label();

        /// <summary>
        /// s is the DPI scale; each size is multiplied by it and truncated to whole pixels.
        /// </summary>
        private PasswordDialog(string title, Font font, float s)
        {
            Text = title;
            Font = font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4,
                Padding = new Padding((int)(18 * s)), AutoSize = true,
            };
            // Two equal columns, with OK anchored right and Cancel anchored left, so the two
            // buttons meet at the centre.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            Label lbl = new Label { Text = "请输入管理密码：", AutoSize = true, Margin = new Padding(0, 0, 0, (int)(6 * s)) };
            box.UseSystemPasswordChar = true;
            box.Width = (int)(260 * s);
            box.Dock = DockStyle.Fill;
            // Clears the error message as soon as the user types again.
            box.TextChanged += (o, e) => msg.Text = "";
            msg.ForeColor = Color.FromArgb(210, 48, 48);
            msg.AutoSize = true;
            msg.Margin = new Padding(0, (int)(4 * s), 0, (int)(8 * s));

            Button ok = new Button { Text = "确定", AutoSize = true, Anchor = AnchorStyles.Right };
            // Cancel sets DialogResult.Cancel, and closing the window has the same effect, so Ask
            // returns false in both cases.
            Button cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Left };
            // OK has no DialogResult of its own, so the modal dialog closes only when Check passes
            // and sets one.
            ok.Click += (o, e) =>
            {
                if (Check(box.Text)) { DialogResult = DialogResult.OK; }
                else { msg.Text = "密码错误，请重新输入"; box.SelectAll(); box.Focus(); }
            };

            root.Controls.Add(lbl, 0, 0); root.SetColumnSpan(lbl, 2);
            root.Controls.Add(box, 0, 1); root.SetColumnSpan(box, 2);
            root.Controls.Add(msg, 0, 2); root.SetColumnSpan(msg, 2);
            root.Controls.Add(ok, 0, 3);
            root.Controls.Add(cancel, 1, 3);
            Controls.Add(root);
            // Enter runs the same check as clicking OK; Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public static bool Ask(IWin32Window owner, string title)
        {
            float s;
            // Reads DPI from the desktop because no dialog window exists yet.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s = g.DpiX / 96f;
            // The using blocks wrap ShowDialog, so the font and dialog are disposed only after the
            // dialog closes.
            using (Font f = new Font("Microsoft YaHei UI", 10.5f))
            using (PasswordDialog d = new PasswordDialog(title, f, s))
                return d.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
