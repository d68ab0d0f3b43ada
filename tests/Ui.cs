/*
 * Provides shared test helpers. A static constructor points XDG_CONFIG_HOME at a fresh temp
 * folder, Field reads private instance fields by reflection, and Pump processes window messages
 * until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 窗体测试共用一个 X 显示，不并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HistoryQuiz.Tests
{
    static class Ui
    {
        // 题库存在 ApplicationData（Mono 下即 XDG_CONFIG_HOME）：测试用临时目录，不碰用户的题库
        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "historyquiz-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// The body is empty; calling it makes sure the static constructor has run.
        /// </summary>
        public static void Isolate() { }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // 处理窗口消息，直到条件成立或超时
        public static void Pump(Func<bool> done, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // On timeout Pump just returns, which leaves the caller's assertion to report the
            // failure.
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
