/*
 * Drives MainForm through reflection on its private fields. The tests play a round, let the
 * countdown expire, check that consecutive rounds avoid recent events, and answer the password
 * dialog from a timer. A theory lists accepted and rejected ways of writing times, and each test
 * starts from the reset sample bank.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace HistoryQuiz.Tests
{
    public class QuizTests
    {
        public QuizTests()
        {
            Ui.Isolate();
            Bank.Reset();
        }

        // 全角数字是另一种正确写法
        private static string FullWidth(string t)
        {
            // Shifts ASCII digits by 0xFEE0 into the full-width range; for example, '1' becomes
            // '１'.
            return new string(t.Select(c => c >= '0' && c <= '9' ? (char)(c + 0xFEE0) : c).ToArray());
        }

        [Fact]
        public void PlayRound()
        {
            using (MainForm f = new MainForm())
            {
                f.Show();
                Assert.Equal("当前题库：示例题库，共 90 条", Ui.Field<Label>(f, "lblBank").Text);
                Ui.Field<RoundButton>(f, "btnStart").PerformClick();
                List<TimeCell> cells = Ui.Field<List<TimeCell>>(f, "cells");
                List<QItem> round = Ui.Field<List<QItem>>(f, "round");
                Assert.Equal(10, cells.Count);
                Assert.Equal(10, round.Select(q => q.Event).Distinct().Count());
                // Nine right answers in full-width digits plus one wrong year should give 9 of 10.
                for (int i = 0; i < 9; i++) cells[i].Box.Text = FullWidth(round[i].Time);
                cells[9].Box.Text = "1066";
                Ui.Field<RoundButton>(f, "btnStop").PerformClick();

                Assert.Equal("有填写错误　答对 9 / 10", Ui.Field<Label>(f, "lblStatus").Text);
                // The wrong cell's result label must contain the correct time.
                Assert.Contains(round[9].Time, cells[9].Controls.OfType<Label>().Single().Text);
                Assert.True(Ui.Field<RoundButton>(f, "btnStart").Enabled);
            }
        }

        [Fact]
        public void TimerRunningOutFinishesRound()
        {
            using (MainForm f = new MainForm())
            {
                f.Show();
                Ui.Field<RoundButton>(f, "btnStart").PerformClick();
                // With one second left, the next timer tick ends the round, and the test waits for
                // round to become null.
                f.GetType().GetField("secondsLeft", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 1);
                Ui.Pump(() => Ui.Field<List<QItem>>(f, "round") == null, 5000);
                Assert.Equal("时间到！有填写错误　答对 0 / 10", Ui.Field<Label>(f, "lblStatus").Text);
            }
        }

        [Fact]
        public void RoundsDoNotRepeatRecentEvents()
        {
            using (MainForm f = new MainForm())
            {
                f.Show();
                HashSet<string> seen = new HashSet<string>();
                for (int i = 0; i < 5; i++)
                {
                    Ui.Field<RoundButton>(f, "btnStart").PerformClick();
                    seen.UnionWith(Ui.Field<List<QItem>>(f, "round").Select(q => q.Event));
                    Ui.Field<RoundButton>(f, "btnStop").PerformClick();
                }
                // Fifty distinct events over five rounds of ten means no event repeated across
                // those rounds.
                Assert.Equal(50, seen.Count);
            }
        }

        [Fact]
        public void WrongPasswordKeepsDialogOpenAndCancelEndsIt()
        {
            string shown = null;
            // Ask blocks in a modal loop, so a WinForms timer running inside that loop finds the
            // dialog and clicks it.
            Timer t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                Form d = Application.OpenForms.OfType<PasswordDialog>().FirstOrDefault();
                if (d == null) return;
                t.Stop();
                ((Button)d.AcceptButton).PerformClick();
                // OK with an empty password must keep the dialog visible; the error text is read
                // from the third child of its first control.
                shown = d.Visible ? d.Controls[0].Controls[2].Text : null;
                ((Button)d.CancelButton).PerformClick();
            };
            t.Start();
            Assert.False(PasswordDialog.Ask(null, "题库导入"));
            Assert.Equal("密码错误，请重新输入", shown);
        }

        [Theory]
        [InlineData("1840年", "一八四〇年", true)]
        [InlineData("1919年5月4日", "１９１９年５月４日", true)]
        [InlineData("1840年6月28日", "1840.06.28", true)]
        [InlineData("1840年6月28日", "1840-06-28", true)]
        [InlineData("1840年6月28日", "18400628", true)]
        [InlineData("1915年9月", "1915-09", true)]
        [InlineData("1911年10月10日", "一九一一年十月十日", true)]
        [InlineData("1921年7月23日", "1921年7月二十三日", true)]
        [InlineData("1856—1860年", "1856-1860", true)]
        [InlineData("1856—1860年", "1856年至1860年", true)]
        [InlineData("1948年11月—1949年1月", "1948.11~1949.1", true)]
        [InlineData("19世纪60—90年代", "19世纪60-90", false)]
        [InlineData("1912年1月1日", "公元1912年1月1号", true)]
        [InlineData("1840年", "1841年", false)]
        [InlineData("1840年", "  ", false)]
        public void AnswerRules(string expected, string input, bool right)
        {
            // The cases cover Chinese numerals, full-width digits, dotted, dashed and compact
            // dates, range separators, and the 公元 and 号 forms. The decades case, a wrong year and
            // blank input must all fail.
            Assert.Equal(right, Answer.IsRight(input, expected));
        }
    }
}
