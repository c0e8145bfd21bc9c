/*
 * These xUnit tests build the 上海直报 window through Env.Window, read and write its private fields by
 * name through Env.Field and reflection, and compare what Env.Click returns for a button with the
 * message expected. The start test queues rows in report_timingsend, then pumps window events
 * through Events until the private nextDatetime moves or backgroundWorker1 changes state. It then
 * checks the phones recorded by Env.Texts, the timer state and the next due time.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>Start, 测试连接 and 开启/停止: the window as Program creates it.</summary>
    public class WindowTests
    {
        public WindowTests()
        {
            // xUnit creates a new WindowTests for every [Fact], so Env is reset before each test.
            Env.Reset();
        }

        [Fact]
        public void StartShowsTheSavedConnectionString()
        {
            using (var window = Env.Window())
            {
                Assert.Equal("上海直报", window.Text);
                Assert.Equal("Data Source=|DataDirectory|yqzb.db", Env.Field<TextBox>(window, "textBox2").Text);
            }
        }

        [Fact]
        public void TestConnectionAnswersForTheSavedString()
        {
            using (var window = Env.Window())
            {
                var button = Env.Field<Button>(window, "测试连接");
                Assert.Equal("连接成功!", Env.Click(button));
                // This writes the private con field by reflection rather than textBox2. The test
                // requires only a non-empty message other than success for this path.
                typeof(上海直报).GetField("con", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, "Data Source=/nonexistent/yqzb.db");
                string error = Env.Click(button);
                Assert.NotEqual("", error);
                Assert.NotEqual("连接成功!", error);
                // An empty con must give the fill-in prompt instead of an attempted connection.
                typeof(上海直报).GetField("con", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, "");
                Assert.Equal("请填写连接池信息", Env.Click(button));
            }
        }

        [Fact]
        public void StartChecksItsInputsThenRunsPassesUntilStopped()
        {
            using (var window = Env.Window())
            {
                var start = Env.Field<Button>(window, "开启");
                var seconds = Env.Field<TextBox>(window, "执行时间");
                Assert.Equal("请填写执行时间!", Env.Click(start));
                seconds.Text = "x";
                Assert.Equal("执行时间请填写正整数!", Env.Click(start));
                seconds.Text = "1";
                Env.Field<TextBox>(window, "textBox2").Text = "";
                Assert.Equal("请填写连接池信息", Env.Click(start));
                Env.Field<TextBox>(window, "textBox2").Text = "Data Source=|DataDirectory|yqzb.db";
                // This row has sendstatus 0 and a remindertime two minutes back. The test expects
                // its phone in Env.Texts after the first pass.
                Env.Insert("report_timingsend", "timingsendcode", "t1", "sendmessage", "日报", "sendphone", "13900000001", "sendstatus", 0,
                    "sendappointmenttime", DateTime.Now, "remindertime", DateTime.Now.AddMinutes(-2));

                Assert.Equal("", Env.Click(start));
                Assert.Equal("停止", start.Text);
                DateTime due = Env.Field<DateTime>(window, "nextDatetime");
                // Pumps events while nextDatetime still equals the due time read after starting,
                // which means until a pass has moved it.
                Events(() => Env.Field<DateTime>(window, "nextDatetime") == due);
                // One pass ran (the queued text went out), the next is due one interval later and the timer is back on.
                Assert.Equal(due.AddSeconds(1), Env.Field<DateTime>(window, "nextDatetime"));
                Assert.Contains(Env.Texts(), t => t.Phone == "13900000001");
                Assert.True(Env.Field<System.Windows.Forms.Timer>(window, "timer1").Enabled);

                // The next pass waits on the gateway; 停止 is pressed while it runs.
                Env.Insert("report_timingsend", "timingsendcode", "t2", "sendmessage", "日报", "sendphone", "13900000002", "sendstatus", 0,
                    "sendappointmenttime", DateTime.Now, "remindertime", DateTime.Now.AddMinutes(-2));
                var worker = Env.Field<System.ComponentModel.BackgroundWorker>(window, "backgroundWorker1");
                // Holding the server keeps the next pass's worker busy, so 停止 is clicked mid-pass.
                // The finally releases it even if an assertion fails.
                Env.PauseServer(true);
                try
                {
                    // Waits up to 20 seconds for the timer to start that pass.
                    Events(() => !worker.IsBusy);
                    Assert.True(worker.IsBusy);
                    Env.Click(start);
                    Assert.Equal("开启", start.Text);
                }
                finally
                {
                    Env.PauseServer(false);
                }
                // That pass ends (its text went out) and no pass follows it.
                Events(() => Env.Field<DateTime>(window, "nextDatetime") == due.AddSeconds(1));
                Assert.Contains(Env.Texts(), t => t.Phone == "13900000002");
                Assert.False(Env.Field<System.Windows.Forms.Timer>(window, "timer1").Enabled);
                // 60 steps of 50 ms is a 3-second wait.
                Events(() => !worker.IsBusy, 60);
                Assert.False(worker.IsBusy);
                // The stopped pass moved nextDatetime once, from due+1s to due+2s, and no later
                // pass moved it again.
                Assert.Equal(due.AddSeconds(2), Env.Field<DateTime>(window, "nextDatetime"));
            }
        }

        /// <summary>Lets the window handle its events while the condition holds, for at most 20 seconds (or the given steps of 50 ms).</summary>
        private static void Events(Func<bool> condition, int steps = 400)
        {
            // The condition is checked before each step, and the loop ends without an error when
            // the steps run out. Callers assert the outcome themselves.
            for (int i = 0; i < steps && condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
