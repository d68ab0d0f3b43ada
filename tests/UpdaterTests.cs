/*
 * Serves the app's own version from a local HttpListener on a free port and points the updater at
 * it through HISTORYQUIZ_UPDATE_BASE. It checks that a manual check first reports up to date, then
 * reports failure once the server answers 500.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace HistoryQuiz.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void ManualCheckReportsInStatusLine()
        {
            Ui.Isolate();
            // Port 0 lets the OS pick a free port, which is released again for HttpListener to
            // use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string site = "http://127.0.0.1:" + port + "/";
            Environment.SetEnvironmentVariable("HISTORYQUIZ_UPDATE_BASE", site);

            using (HttpListener server = new HttpListener())
            using (MainForm f = new MainForm())
            {
                int status = 200;
                server.Prefixes.Add(site);
                server.Start();
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext c;
                        // GetContext throws once the listener is stopped on dispose, and that ends
                        // the loop.
                        try { c = server.GetContext(); } catch { return; }
                        byte[] body = Encoding.UTF8.GetBytes(AppInfo.Version);
                        c.Response.StatusCode = status;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
                f.Show();
                Label lbl = Ui.Field<Label>(f, "lblStatus");

                Updater.CheckAsync(f, true);
                Ui.Pump(() => lbl.Text != "");
                Assert.Equal("已是最新版本 1.0.1", lbl.Text);

                // The server lambda captures status, so the next request gets a 500.
                status = 500;
                Updater.CheckAsync(f, true);
                Ui.Pump(() => lbl.Text.StartsWith("检查更新失败"));
                Assert.StartsWith("检查更新失败：", lbl.Text);
            }
        }
    }
}
