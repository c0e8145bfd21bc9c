/*
 * Covers the work done on every pass whatever the hour: timed sends that fall due in the current
 * minute, outbreak signals raised from recent absences by the rules in report_standard, and the
 * texts announcing each new signal. Each PassTests fact starts from Env.Reset, and Outbreak seeds
 * one scenario of rules, four schools and absences chosen to hit or miss each rule. Passes run
 * twice so the assertions also prove a second pass in the same minute or day adds nothing.
 * SqlServerFormsTests instead calls GetNotTimelyList directly with the window's con field.
 */
using System;
using System.Linq;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>Timed sends, outbreak signals and their alerts: what every pass of the window does.</summary>
    public class PassTests
    {
        public PassTests()
        {
            Env.Reset();
        }

        [Fact]
        public void TimedSendGoesOutInItsMinuteOnce()
        {
            // t1 is due this minute and its reminder time has passed: the first pass sends it and
            // sets sendstatus to 1, the second finds it already sent.
            Env.Insert("report_timingsend", "timingsendcode", "t1", "sendmessage", "日报内容", "sendphone", "13900000001", "sendstatus", 0,
                "sendappointmenttime", DateTime.Now, "remindertime", DateTime.Now.AddMinutes(-2));
            // t2 falls due two minutes later and its reminder time is now, so it draws the
            // reminder notice but is not sent.
            Env.Insert("report_timingsend", "timingsendcode", "t2", "sendmessage", "稍后", "sendphone", "13900000002", "sendstatus", 0,
                "sendappointmenttime", DateTime.Now.AddMinutes(2), "remindertime", DateTime.Now);
            using (var window = Env.Window())
            {
                Env.Pass(window);
                Env.Pass(window);
            }
            // t2 is in its reminder minute: the notice goes to mrsprphone on each pass of that minute.
            Assert.Equal(new[] { ("13800000000", "短信即将在2分钟后发送"), ("13900000001", "\n日报内容"), ("13800000000", "短信发送成功"), ("13800000000", "短信即将在2分钟后发送") }
                .OrderBy(t => t), Env.Texts().OrderBy(t => t));
            // Only t1's real send is logged; the reminder and success notices add no row, and code
            // 0 comes with the successful send.
            var message = Env.Rows("select * from Report_PhoneMessage").Single();
            Assert.Equal("0", message["code"]);
            Assert.Equal("日报内容", message["message"]);
            Assert.Equal("13900000001", Env.Rows("select * from Report_PhoneMessage_detail where MessageCode=@p0", message["MessageCode"]).Single()["PhoneNumber"]);
            Assert.Equal(new[] { "1", "0" }, Env.Rows("select sendstatus from report_timingsend order by timingsendcode").Select(r => r["sendstatus"]));
        }

        /// <summary>A 校级 rule of two codes and a 班级 rule of three, each needing 2 students within 3 days.</summary>
        private static void Outbreak()
        {
            Env.Insert("report_standard", "StandardCode", "A", "StandardName", "校级发热", "StandardType", "校级", "DiseaseCode", "D1", "DiseaseCode2", "S1",
                "StandardDay", 3, "StandardPeoples", 2);
            Env.Insert("report_standard", "StandardCode", "B", "StandardName", "班级腹泻", "StandardType", "班级", "DiseaseCode", "D2", "DiseaseCode2", "S2", "DiseaseCode3", "S3",
                "StandardDay", 3, "StandardPeoples", 2);
            foreach (string school in new[] { "s1", "s2", "s3", "s4" })
            {
                // Numbers are built from the school's digit, e.g. s1 gets 13900000001 and
                // 13700000001, which the alert assertions expect among the recipients.
                Env.School(school, "黄浦区", "小学", "1390000000" + school.Substring(1), "1370000000" + school.Substring(1));
            }
            // A three-day window covers today and the two days before: a2 and d2 at -2 count, e1
            // at -3 does not, and s4 reaches two cases without one from today, so it raises
            // nothing.
            DateTime today = DateTime.Today.AddHours(8);
            Env.Absence("a1", "s1", today, "一年级", "1", "D1", "S1");
            Env.Absence("a2", "s1", today.AddDays(-2), "二年级", "1", "D1", "S1");
            Env.Absence("a3", "s1", today, "二年级", "2", "D1");                 // one code only
            // b1 and b2 share 一年级 class 1, which is what lets the 班级 rule fire for that class with
            // 2 cases.
            Env.Absence("b1", "s2", today, "一年级", "1", "D2", "S2", "S3");
            Env.Absence("b2", "s2", today.AddDays(-1), "一年级", "1", "D2", "S2", "S3");
            Env.Absence("b3", "s2", today, "一年级", "2", "D2", "S2", "S3");      // alone in its class
            Env.Absence("c1", "s3", today, "一年级", "1", "D1", "S1");           // too few
            Env.Absence("d1", "s4", today.AddDays(-1), "一年级", "1", "D1", "S1"); // none today
            Env.Absence("d2", "s4", today.AddDays(-2), "一年级", "1", "D1", "S1");
            Env.Absence("e1", "s4", today.AddDays(-3), "一年级", "1", "D1", "S1"); // outside the window
            // A county official holding the qujk role; fzcellphone1 is texted for the 发热 signal,
            // while "123" in fzcellphone2 is not a valid number and is not texted.
            Env.Insert("adf_user", "usercode", "hpzxx", "username", "黄浦区中小学", "CountyName", "黄浦区", "fzcellphone1", "13600000001", "fzcellphone2", "123");
            Env.Insert("adf_userrole", "UserCode", "hpzxx", "RoleCode", "qujk");
        }

        [Fact]
        public void OutbreakSignalsAreRaisedOncePerSchoolOrClassAndDay()
        {
            Outbreak();
            using (var window = Env.Window())
            {
                Env.Pass(window);
                // The second pass finds the same matches on the same day and must add no signal or
                // case.
                Env.Pass(window);
            }
            var signals = Env.Rows("select * from Report_Seedling order by StandardCode");
            // A 校级 signal leaves Grade and Class empty, hence the blanks in "A s1   2";
            // DiseaseNumber is the count of matching absences.
            Assert.Equal(new[] { "A s1   2", "B s2 一年级 1 2" }, signals.Select(s => s["StandardCode"] + " " + s["SchoolCode"] + " " + s["Grade"] + " " + s["Class"] + " " + s["DiseaseNumber"]));
            Assert.Equal("s1学校", signals[0]["SchoolName"]);
            var cases = Env.Rows("select * from report_seedlingcases where SeedlingCode=@p0 order by AbsenceCode", signals[0]["SeedlingCode"]);
            // The cases of a signal are exactly the absences that met its rule: a1 and a2 here, b1
            // and b2 for the class signal.
            Assert.Equal(new[] { "a1", "a2" }, cases.Select(c => c["AbsenceCode"]));
            Assert.Equal("其他a1", cases[0]["OrthrDisease"]);
            Assert.Equal(new[] { "b1", "b2" }, Env.Rows("select AbsenceCode from report_seedlingcases where SeedlingCode=@p0 order by AbsenceCode", signals[1]["SeedlingCode"]).Select(c => c["AbsenceCode"]));
        }

        [Fact]
        public void EachNewSignalIsTextedOnce()
        {
            Outbreak();
            // curphone supplies the caller's number, which appears below as 13500000001.
            Env.Exec("update adf_datadic set dicvalue='13500000001' where diccode='curphone'");
            // A signal already on record from 31 days ago must not be texted, so only today's two
            // new signals reach the texts.
            Env.Insert("Report_Seedling", "SeedlingCode", "old", "SchoolCode", "s3", "SchoolName", "s3学校", "SeedlingClaim", "校级发热", "CreateDate", DateTime.Now.AddDays(-31));
            using (var window = Env.Window())
            {
                Env.Pass(window);
                Env.Pass(window);
            }
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            // 校级 drops the caller's numbers; 发热 adds the county's officials; then the school's leader and contact.
            Assert.Equal(new[] { "13600000001", "13700000001", "13900000001" }, Env.Texts().Where(t => t.Content == "s1学校于" + date + "出现校级发热苗头，请及时处置。").Select(t => t.Phone));
            // A claim with neither 校级/区级 nor 市级/区级/发热 keeps the caller's numbers and adds no officials.
            Assert.Equal(new[] { "13500000001", "13700000002", "13900000002" }, Env.Texts().Where(t => t.Content == "s2学校于" + date + "出现班级腹泻苗头，请及时处置。").Select(t => t.Phone));
            // Three recipients per new signal, three for s1 and three for s2; the second pass
            // resends none.
            Assert.Equal(6, Env.Texts().Count);
            var details = Env.Rows("select * from Report_QPhoneMessage_detail order by SchoolCode");
            Assert.Equal(new[] { "s1", "s2" }, details.Select(d => d["SchoolCode"]));
            // The detail row keeps the recipients comma-joined in the order they were texted.
            Assert.Equal("13600000001,13700000001,13900000001", details[0]["QPhoneNumber"]);
            var message = Env.Rows("select * from Report_PhoneMessage where MessageCode=@p0", details[0]["MessageCode"]).Single();
            Assert.Equal(new[] { "1", "0" }, new[] { message["lettertype"], message["code"] });
        }
    }

    /// <summary>The SQL Server forms of the program's SQL, run on SQLite through the stand-in.</summary>
    public class SqlServerFormsTests
    {
        /// <summary>
        /// GetNotTimelyList takes the connection string, the date, a county filter, the page number
        /// and size, and two refs that receive the row and page counts; the staff form adds "0" as
        /// a last argument.
        /// </summary>
        [Fact]
        public void NotTimelyListComputesStatusesAndPages()
        {
            Env.Reset();
            // The deadline is 09:00 today: n1 at exactly 09:00 is 已报 and p2 at 09:00:01 is 未及时报告,
            // while e3 at 08:00 counts as 已报 and e4 from yesterday leaves s4 未报.
            DateTime deadline = DateTime.Today.AddHours(9);
            Env.School("s1", "黄浦区", "小学", "13900000001", "");
            Env.School("s2", "黄浦区", "小学", "13900000002", "");
            Env.School("s3", "徐汇区", "小学", "13900000003", "");
            Env.School("s4", "徐汇区", "小学", "13900000004", "");
            // On the deadline counts as on time, one second later as late; an emergency counts by its date.
            Env.Insert("report_noabsence", "NoAbsenceId", "n1", "SchoolCode", "s1", "TianBiaoDate", Env.Today, "WuRenLeiXing", "无人缺课", "CreateDate", deadline);
            Env.Insert("report_suspension", "SuspensionId", "p2", "SchoolCode", "s2", "SuspnDate", Env.Today, "IsClasses", "停课", "CreateDate", deadline.AddSeconds(1));
            Env.Insert("report_emergency", "EmergencyId", "e3", "SchoolCode", "s3", "CreateDate", deadline.AddHours(-1));
            Env.Insert("report_emergency", "EmergencyId", "e4", "SchoolCode", "s4", "CreateDate", deadline.AddDays(-1));
            using (var window = Env.Window())
            {
                int count = 0, pages = 0;
                var all = window.GetNotTimelyList(Env.Field<string>(window, "con"), Env.Today, "", "", 1, 10, "", ref count, ref pages);
                Assert.Equal(new[] { "s3 已报", "s4 未报", "s1 已报", "s2 未及时报告" }, all.Rows.Select(r => r.Get<string>("SchoolCode") + " " + r.Get<string>("ReportStatus")));
                // "黄浦" matches part of 黄浦区, leaving s1 and s2; with one row per page, page 2 holds
                // s2, and count and pages are both 2.
                var page = window.GetNotTimelyList(Env.Field<string>(window, "con"), Env.Today, "黄浦", "", 2, 1, "", ref count, ref pages);
                Assert.Equal(new[] { "s2" }, page.Rows.Select(r => r.Get<string>("SchoolCode")));
                Assert.Equal(new[] { 2, 2 }, new[] { count, pages });
                // The staff list ("0") has one row per school, however many of its tables hold a record of the day.
                Env.Insert("report_noabsence", "NoAbsenceId", "n5", "SchoolCode", "s1", "TianBiaoDate", Env.Today, "WuRenLeiXing", "无人缺勤", "CreateDate", deadline);
                // s1 now has two more records, one of them a teacher absence after the deadline,
                // yet the list keeps four rows and s1 stays 已报.
                Env.Insert("report_teacher_absence", "AbsenceCode", "t1", "SchoolCode", "s1", "AbsenceDate", Env.Today, "CreateDate", deadline.AddHours(1));
                var staff = window.GetNotTimelyList(Env.Field<string>(window, "con"), Env.Today, "", "", 1, 10, "", ref count, ref pages, "0");
                Assert.Equal(new[] { "s3 已报", "s4 未报", "s1 已报", "s2 未及时报告" }, staff.Rows.Select(r => r.Get<string>("SchoolCode") + " " + r.Get<string>("ReportStatus")));
                Assert.Equal(4, count);
            }
        }
    }
}
