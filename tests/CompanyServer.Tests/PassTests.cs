using System;
using System.Linq;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>J4–J6: what every pass of the window does.</summary>
    public class PassTests
    {
        public PassTests()
        {
            Env.Reset();
        }

        [Fact]
        public void TimedSendGoesOutInItsMinuteOnce()
        {
            Env.Insert("report_timingsend", "timingsendcode", "t1", "sendmessage", "日报内容", "sendphone", "13900000001", "sendstatus", 0,
                "sendappointmenttime", DateTime.Now, "remindertime", DateTime.Now.AddMinutes(-2));
            using (var window = Env.Window())
            {
                Env.Pass(window);
                Env.Pass(window);
            }
            Assert.Equal(new[] { ("13900000001", "\n日报内容"), ("13800000000", "短信发送成功") }, Env.Texts());
            var message = Env.Rows("select * from Report_PhoneMessage").Single();
            Assert.Equal("0", message["code"]);
            Assert.Equal("日报内容", message["message"]);
            Assert.Equal("13900000001", Env.Rows("select * from Report_PhoneMessage_detail where MessageCode=@p0", message["MessageCode"]).Single()["PhoneNumber"]);
            Assert.Equal(1, Env.Count("select sendstatus from report_timingsend"));
        }
    }
}
