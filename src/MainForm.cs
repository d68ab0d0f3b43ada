/*
 * Runs the quiz window: each round draws pairs of events from the loaded bank, shows one pair per
 * row with a time box on each outer side, and counts down from AppInfo.Seconds. A round is active
 * exactly while round is non-null. StartRound sets it, and Finish grades every box against round
 * and then clears it. Start, reset and import all return early while a round is active. The cells
 * list and round share one index, so cell i holds the answer for round[i]. Importing or resetting
 * the bank clears the recent history that PickEvents uses to avoid repeats.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HistoryQuiz
{
    public class MainForm : Form
    {
        /// <summary>
        /// Scale from 96-dpi layout units to real pixels. Every size goes through Px, so at 144 dpi
        /// scale is 1.5 and Px(104) gives 156.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Rounds to the nearest whole pixel, so at scale 1.25 Px(10) is 12.5, which Math.Round
        /// turns into the even value 12.
        /// </summary>
        private int Px(double v) { return (int)Math.Round(v * scale); }

        /// <summary>
        /// Created once in the constructor with one shared face; the grid's cells and labels reuse
        /// them for every round.
        /// </summary>
        private readonly Font fontEvent, fontInput, fontSmall, fontTimer, fontButton, fontStatus, fontUi;

        /// <summary>
        /// Only one of the two is enabled at a time: StartRound disables start and enables stop,
        /// and Finish reverses that.
        /// </summary>
        private readonly RoundButton btnStart = new RoundButton(), btnStop = new RoundButton();
        private readonly Label lblTime = new Label(), lblStatus = new Label(), lblBank = new Label(), lblHint = new Label();
        private readonly Panel gridHost = new Panel();
        private readonly TableLayoutPanel grid = new TableLayoutPanel();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Replaced as a whole on import or reset rather than edited in place; bankSource is the
        /// name shown next to its count in lblBank.
        /// </summary>
        private List<QItem> bank;
        private string bankSource;
        /// <summary>
        /// One set per past round, oldest first; PickEvents appends the newest and trims the list
        /// to four entries.
        /// </summary>
        private readonly List<HashSet<string>> recent = new List<HashSet<string>>();   // 最近轮次使用过的事件
        private readonly Random rnd = new Random();

        /// <summary>
        /// Null whenever no round is running, and every handler tests that.
        /// </summary>
        private List<QItem> round;                 // 本轮题目（事件顺序即显示顺序）
        /// <summary>
        /// Two cells per row, left then right, so row r uses indexes 2r and 2r+1, the same as
        /// round.
        /// </summary>
        private readonly List<TimeCell> cells = new List<TimeCell>();
        /// <summary>
        /// One left/right label pair per row; LayoutGrid measures these to size each row.
        /// </summary>
        private readonly List<Label[]> eventLabels = new List<Label[]>();
        private int secondsLeft;

        public MainForm()
        {
            // The scale must be read before BuildLayout, because every size set there depends on
            // scale.
            using (Graphics g = this.CreateGraphics()) scale = g.DpiX / 96f;
            const string face = "Microsoft YaHei UI";
            fontUi = new Font(face, 10.5f);
            fontEvent = new Font(face, 14f);
            fontInput = new Font(face, 14f);
            fontSmall = new Font(face, 9f);
            fontTimer = new Font(face, 30f, FontStyle.Bold);
            fontButton = new Font(face, 16f, FontStyle.Bold);
            fontStatus = new Font(face, 13f);

            Text = "历史填空";
            Font = fontUi;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Px(1040), Px(720));
            MinimumSize = new Size(Px(760), Px(560));
            // If the icon can't be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildLayout();

            timer.Interval = 1000;
            // Ticks once a second; when the count reaches zero, Finish(true) grades the round and
            // stops the timer.
            timer.Tick += (s, e) =>
            {
                secondsLeft--;
                ShowTime();
                if (secondsLeft <= 0) Finish(true);
            };

            // The out parameter gives the source name shown in the bank label.
            bank = Bank.Load(out bankSource);
            ShowBankInfo();
            // Hides the empty grid and shows the hint until the first round starts.
            ShowIdle();

            // Runs the update check only after the window is visible, passing false; the version
            // link passes true.
            Shown += (s, e) => Updater.CheckAsync(this, false);
        }

        private void BuildLayout()
        {
            // Rows are buttons, status, grid and bottom bar; the 100% row gives the grid all
            // remaining height.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.White,
                Padding = new Padding(Px(20), Px(18), Px(20), Px(10)),
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // ---- 顶部：开始 | 倒计时 | 结束
            TableLayoutPanel top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            // The two 50% edge columns soak up spare width, which centres the three auto-sized
            // middle columns.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            foreach (RoundButton b in new[] { btnStart, btnStop })
            {
                b.Size = new Size(Px(104), Px(104)); b.Font = fontButton;
                b.Margin = new Padding(Px(10));
            }
            btnStart.Text = "开始"; btnStart.Fill = Color.FromArgb(43, 178, 76);
            btnStop.Text = "结束"; btnStop.Fill = Color.FromArgb(224, 60, 60);
            // Enabled only while a round runs.
            btnStop.Enabled = false;
            btnStart.Click += (s, e) => StartRound();
            btnStop.Click += (s, e) => Finish(false);

            lblTime.Font = fontTimer;
            lblTime.TextAlign = ContentAlignment.MiddleCenter;
            lblTime.Size = new Size(Px(150), Px(104));
            lblTime.Margin = new Padding(Px(16), Px(10), Px(16), Px(10));

            top.Controls.Add(btnStart, 1, 0);
            top.Controls.Add(lblTime, 2, 0);
            top.Controls.Add(btnStop, 3, 0);
            root.Controls.Add(top, 0, 0);

            // ---- 提示信息
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.Font = fontStatus;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Height = Px(36);
            lblStatus.Margin = new Padding(0, 0, 0, Px(6));
            root.Controls.Add(lblStatus, 0, 1);

            // ---- 题目表格
            gridHost.Dock = DockStyle.Fill;
            // The grid isn't docked; LayoutGrid sets its width and height by hand, so tall rows
            // make the host scroll.
            gridHost.AutoScroll = true;
            gridHost.BackColor = Color.White;

            grid.ColumnCount = 4;
            grid.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            grid.BackColor = Color.White;
            // Outer columns hold the time boxes, inner ones the events; LayoutGrid's 0.29 factor
            // has to match the event column width if these change.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21));
            gridHost.Controls.Add(grid);

            lblHint.Text = "点击“开始”出题，40 秒内填写左右两列的时间";
            lblHint.ForeColor = Color.DarkGray;
            lblHint.Font = fontStatus;
            lblHint.TextAlign = ContentAlignment.MiddleCenter;
            lblHint.Dock = DockStyle.Fill;
            // The hint and the grid share the host; ShowIdle and StartRound toggle which one is
            // visible.
            gridHost.Controls.Add(lblHint);

            // Row heights depend on wrap width, so they are recomputed whenever the host is
            // resized.
            gridHost.SizeChanged += (s, e) => LayoutGrid();
            root.Controls.Add(gridHost, 0, 2);

            // ---- 底部状态栏
            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, Px(14), 0, 0),
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            Button import = MakeButton("题库导入", true);
            Button reset = MakeButton("恢复示例题库", false);
            import.Click += (s, e) => ImportBank();
            reset.Click += (s, e) =>
            {
                // Ignored during a round without any message, unlike import.
                if (round != null) return;
                if (!PasswordDialog.Ask(this, "恢复示例题库")) return;
                Bank.Reset();
                bank = Bank.Sample();
                bankSource = "示例题库";
                // Cleared because PickEvents looks up recent events in the bank, and the old
                // bank's events may not exist in the new one.
                recent.Clear();
                ShowBankInfo();
                SetStatus("已恢复示例题库", Color.FromArgb(31, 154, 62));
            };
            lblBank.AutoSize = true;
            lblBank.ForeColor = Color.DimGray;
            lblBank.Anchor = AnchorStyles.Left;
            lblBank.Margin = new Padding(Px(8), 0, 0, 0);

            bottom.Controls.Add(import, 1, 0);
            bottom.Controls.Add(reset, 2, 0);
            bottom.Controls.Add(lblBank, 3, 0);

            LinkLabel update = new LinkLabel
            {
                Text = "版本 " + AppInfo.Version + " · 检查更新", AutoSize = true,
                Font = fontSmall, LinkColor = Color.FromArgb(150, 170, 190), ActiveLinkColor = Color.SteelBlue,
                Anchor = AnchorStyles.None, Margin = new Padding(0, Px(10), 0, 0),
            };
            // The last four characters are the check-update text, so only that part is clickable,
            // not the version number.
            update.LinkArea = new LinkArea(update.Text.Length - 4, 4);
            update.LinkClicked += (s, e) => Updater.CheckAsync(this, true);
            bottom.Controls.Add(update, 1, 1);
            // Spans the three middle columns, so the link sits centred under the buttons.
            bottom.SetColumnSpan(update, 3);

            root.Controls.Add(bottom, 0, 3);
        }

        private Button MakeButton(string text, bool primary)
        {
            // The primary button is filled with the accent and has white text; the secondary is
            // white with accent text and the same border.
            Color accent = Color.FromArgb(74, 168, 232);
            Button b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                BackColor = primary ? accent : Color.White, ForeColor = primary ? Color.White : accent,
                Padding = new Padding(Px(14), Px(4), Px(14), Px(4)),
                Margin = new Padding(Px(6), 0, Px(6), 0), UseVisualStyleBackColor = false,
            };
            b.FlatAppearance.BorderColor = accent;
            return b;
        }

        // ------------------------------------------------------------------ 出题
        private void StartRound()
        {
            if (round != null) return;
            // One row needs two events.
            if (bank.Count < 2)
            {
                SetStatus("题库为空，请先导入", Color.FromArgb(210, 48, 48));
                return;
            }

            // With 12 events, rows is min(5, 6) = 5 and 10 events are drawn; with 7 events, rows
            // is 3, so 6 are drawn and one is left out.
            int rows = Math.Min(AppInfo.Rows, bank.Count / 2);
            round = PickEvents(rows * 2);   // [0],[1] 同一行，[2],[3] 同一行……

            grid.SuspendLayout();
            // The last round's cells and labels are disposed with their handles.
            for (int i = grid.Controls.Count - 1; i >= 0; i--) grid.Controls[i].Dispose();
            grid.Controls.Clear();
            grid.RowStyles.Clear();
            cells.Clear();
            eventLabels.Clear();
            grid.RowCount = rows;
            for (int r = 0; r < rows; r++)
            {
                // Every row starts at Px(60); LayoutGrid then resizes it to fit the event text.
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(60)));
                TimeCell tl = NewCell(), tr = NewCell();
                Label el = NewEvent(round[r * 2].Event, ContentAlignment.MiddleRight);
                Label er = NewEvent(round[r * 2 + 1].Event, ContentAlignment.MiddleLeft);
                grid.Controls.Add(tl, 0, r); grid.Controls.Add(el, 1, r);
                grid.Controls.Add(er, 2, r); grid.Controls.Add(tr, 3, r);
                // Left cell first, then right, matching round[r*2] and round[r*2+1] so Finish can
                // pair them by index.
                cells.Add(tl); cells.Add(tr);
                eventLabels.Add(new Label[] { el, er });
            }
            grid.ResumeLayout();

            lblHint.Visible = false;
            grid.Visible = true;
            // Must come after the loop because it measures eventLabels and reads cells[0].
            LayoutGrid();

            secondsLeft = AppInfo.Seconds;
            ShowTime();
            SetStatus("", Color.DimGray);
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            // Typing starts in the top-left box.
            cells[0].Box.Focus();
            timer.Start();
        }

        private TimeCell NewCell()
        {
            TimeCell c = new TimeCell(fontInput, fontSmall, scale)
            {
                Dock = DockStyle.Fill, Margin = new Padding(Px(4), Px(6), Px(4), Px(6)),
            };
            // i is looked up at key time; the modulo wraps the last box back to the first.
            c.Box.KeyDown += (s, e) =>
            {
                // 回车键顺序确认：跳到下一个输入框
                if (e.KeyCode != Keys.Return) return;
                // Keeps the Enter key from reaching the text box.
                e.SuppressKeyPress = true;
                int i = cells.IndexOf(c);
                cells[(i + 1) % cells.Count].Box.Focus();
            };
            return c;
        }

        private Label NewEvent(string text, ContentAlignment align)
        {
            // Font.Height is already in pixels, so gap is added without going through Px.
            int gap = fontSmall.Height + 4;   // 让事件与输入框相对表格整体垂直居中
            // UseMnemonic false shows an '&' in event text literally instead of as an access-key
            // marker.
            return new Label
            {
                Text = text, Font = fontEvent, AutoSize = false, Dock = DockStyle.Fill,
                TextAlign = align, UseMnemonic = false,
                Margin = new Padding(Px(10), Px(6), Px(10), Px(6) + gap),
            };
        }

        // 给每一行设定合适的高度，保证长事件不会被截断
        private void LayoutGrid()
        {
            // Before the first round there are no rows, and returning here also keeps cells[0]
            // from being read on an empty list.
            if (eventLabels.Count == 0) return;
            // When the scrollbar isn't shown yet, its width is set aside in advance, so a bar that
            // later appears doesn't push the grid into horizontal overflow.
            int scroll = gridHost.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth;
            grid.Width = Math.Max(Px(400), gridHost.ClientSize.Width - scroll);
            // 29% is the event column share, less Px(24) for the label's side margins. Example: a
            // 1000-pixel grid at 96 dpi gives 290 - 24 = 266.
            int innerW = (int)(grid.Width * 0.29) - Px(24);
            // Every row is at least tall enough for a time cell plus its top and bottom margins.
            int min = cells[0].PreferredHeight + Px(12);
            int total = 0;
            grid.SuspendLayout();
            for (int r = 0; r < eventLabels.Count; r++)
            {
                int h = min;
                foreach (Label l in eventLabels[r])
                {
                    // A height of 0 leaves height unbounded, so the text wraps at innerW (never
                    // below 50) and the result is the full wrapped height.
                    Size s = TextRenderer.MeasureText(l.Text, l.Font,
                        new Size(Math.Max(50, innerW), 0), TextFormatFlags.WordBreak);
                    h = Math.Max(h, s.Height + Px(16));
                }
                // Replaces the style at index r; StartRound created exactly one per row, so the
                // indexes line up.
                grid.RowStyles[r] = new RowStyle(SizeType.Absolute, h);
                total += h;
            }
            // The grid height is the sum of the rows, which lets the host's AutoScroll show a
            // vertical bar when rows exceed the visible area.
            grid.Height = total;
            grid.ResumeLayout();
        }

        // 随机取 n 条事件：先用“没出现过”的，不够再用最近的补足
        private List<QItem> PickEvents(int n)
        {
            // Any event used in the kept recent rounds is excluded first.
            HashSet<string> banned = new HashSet<string>();
            foreach (HashSet<string> r in recent) banned.UnionWith(r);
            // Random sort keys shuffle the unused events.
            List<QItem> pool = bank.Where(q => !banned.Contains(q.Event)).OrderBy(q => rnd.Next()).ToList();
            // Fills the shortfall from recent rounds, oldest first, and picked prevents
            // duplicates. Example: with 12 events and 10 per round, the second round finds 2
            // unused events and takes 8 from recent.
            if (pool.Count < n)
            {
                HashSet<string> picked = new HashSet<string>(pool.Select(q => q.Event));
                foreach (HashSet<string> r in recent)
                    foreach (string ev in r)
                        if (pool.Count < n && picked.Add(ev))
                            pool.Add(bank.First(q => q.Event == ev));
            }
            List<QItem> res = pool.Take(n).ToList();
            // The current pick counts as recent too, so the next round avoids it.
            recent.Add(new HashSet<string>(res.Select(q => q.Event)));
            while (recent.Count > 4) recent.RemoveAt(0);
            return res;
        }

        // ------------------------------------------------------------------ 结算
        private void Finish(bool timeout)
        {
            // A second call, such as a timer tick after stop, does nothing.
            if (round == null) return;
            // Stopped first so no tick can call Finish again while grading.
            timer.Stop();

            int right = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                // cells[i] pairs with round[i] by construction in StartRound.
                bool ok = Answer.IsRight(cells[i].Box.Text, round[i].Time);
                cells[i].ShowResult(ok, round[i].Time);
                if (ok) right++;
            }

            int total = round.Count;
            // Clearing round re-enables start, import and reset; the graded grid stays on screen
            // until the next round.
            round = null;
            string msg = (timeout ? "时间到！" : "") + (right == total ? "全部正确！" : "有填写错误") +
                         "　答对 " + right + " / " + total;
            SetStatus(msg, right == total ? Color.FromArgb(31, 154, 62) : Color.FromArgb(210, 48, 48));
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            btnStart.Focus();
        }

        /// <summary>
        /// Called only at startup; after a round, the grid keeps its results until the next
        /// StartRound.
        /// </summary>
        private void ShowIdle()
        {
            secondsLeft = AppInfo.Seconds;
            ShowTime();
            grid.Visible = false;
            lblHint.Visible = true;
        }

        private void ShowTime()
        {
            lblTime.Text = secondsLeft.ToString();
            // Turns red in the last ten seconds, but only while a round is running.
            lblTime.ForeColor = (secondsLeft <= 10 && round != null) ? Color.FromArgb(224, 60, 60) : Color.FromArgb(34, 34, 34);
        }

        public void SetStatus(string text, Color color)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        private void ShowBankInfo()
        {
            lblBank.Text = "当前题库：" + bankSource + "，共 " + bank.Count + " 条";
        }

        // ------------------------------------------------------------------ 题库导入
        private void ImportBank()
        {
            // The bank can't change mid-round because Finish grades against round while cells
            // still show the old events.
            if (round != null) { SetStatus("请先结束本轮再导入", Color.FromArgb(210, 48, 48)); return; }
            if (!PasswordDialog.Ask(this, "题库导入")) return;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择题库 Excel";
                dlg.Filter = "Excel / CSV|*.xlsx;*.xlsm;*.xls;*.csv;*.txt|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                List<string> errors = new List<string>();
                List<QItem> parsed = null;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // Validate adds its problems to errors, and read failures are caught below;
                    // either way the import is rejected.
                    parsed = Bank.Validate(Importer.Read(dlg.FileName), errors);
                }
                catch (System.IO.InvalidDataException)
                {
                    errors.Add("文件已损坏，或者不是 Excel（.xlsx）文件");
                }
                catch (System.Xml.XmlException)
                {
                    errors.Add("文件内容无法识别，请确认是 Excel 保存的 .xlsx 文件");
                }
                catch (System.IO.IOException ex)
                {
                    errors.Add("文件被占用或无法读取：" + ex.Message);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
                finally
                {
                    // Restores the cursor whether reading succeeded or threw.
                    Cursor = Cursors.Default;
                }

                // Nothing is saved if any error exists, so bank and bankSource keep their old
                // values.
                if (errors.Count > 0)
                {
                    // 任何问题都一条都不保存；当前题库原样保留
                    SetStatus("导入失败：题库格式不正确，原题库未改动", Color.FromArgb(210, 48, 48));
                    MessageBox.Show(this,
                        "“" + System.IO.Path.GetFileName(dlg.FileName) + "”未导入，发现以下问题：\n\n" +
                        string.Join("\n", errors) +
                        "\n\n格式要求：第一列为时间、第二列为事件，第一行可以是“时间 / 事件”表头；至少 " +
                        Bank.MinItems + " 条，事件不能重复。",
                        "题库格式错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The file name without its extension becomes the bank's display name.
                string name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                Bank.Save(parsed, name);
                bank = parsed;
                bankSource = name;
                // Cleared so PickEvents doesn't look for old events in the new bank.
                recent.Clear();
                ShowBankInfo();
                SetStatus("导入成功：" + parsed.Count + " 条", Color.FromArgb(31, 154, 62));
            }
        }
    }
}
