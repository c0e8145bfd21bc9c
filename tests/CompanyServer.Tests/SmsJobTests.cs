/*
 * Checks the text-message jobs a pass runs at set times of day (the city daily report, reminders
 * to school reporters and leaders, district leader summaries) and the alert and closed-loop jobs
 * called directly. The constructor seeds five schools in two counties: s3 has reported and checked
 * in, s4 has reported through an absence and a whole-school suspension, and s1, s2 and s5 have
 * done neither. Three county users hold the qujk role, one without a number. PassOn writes today's
 * teaching calendar row, which selects class-day or holiday templates, before running passes; To
 * lists the numbers that received an exact text.
 */
using System;
using System.Linq;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>
    /// Daily reports, reminders, district and closed-loop messages. Tests with an "At" trait run one pass at that time of day: test.sh runs them under
    /// faketime, today at that time.
    /// </summary>
    public class SmsJobTests
    {
        /// <summary>
        /// Prefix of the reminder templates: month and day padded to two digits, with spaces around
        /// 月 and 日.
        /// </summary>
        private static string Day => DateTime.Now.ToString("MM 月 dd 日");

        public SmsJobTests()
        {
            Env.Reset();
            DateTime today = DateTime.Today;
            Env.School("s1", "黄浦区", "小学", "13900000001", "13700000001");
            Env.School("s2", "黄浦区", "幼儿园", "13900000002", "13700000002");
            Env.School("s3", "黄浦区", "小学", "13900000003", "13700000003");
            Env.School("s4", "徐汇区", "初中", "13900000004", "13700000004");
            // s5's reporter number 123 is not a valid phone number and it has no leader number, so
            // s5 counts as unreported in every tally but is never texted.
            Env.School("s5", "徐汇区", "小学", "123", "");
            // s3 reported on time and checked in; s4 reported late and stopped classes all day.
            Env.Insert("report_noabsence", "NoAbsenceId", "n3", "SchoolCode", "s3", "TianBiaoDate", Env.Today, "WuRenLeiXing", "无人缺课", "CreateDate", today.AddHours(8));
            Env.Insert("Report_NoonSignIn", "SignInCode", "q3", "SchoolCode", "s3", "CreateDate", today.AddHours(11));
            // s4's absence, entered at 10:00, is enough for the school to count as reported.
            Env.Insert("report_student_absence", "AbsenceCode", "x4", "SchoolCode", "s4", "AbsenceDate", Env.Today, "StudentName", "学生x4", "CreateDate", today.AddHours(10));
            Env.Insert("report_suspension", "SuspensionId", "p4", "SchoolCode", "s4", "SuspnDate", Env.Today, "IsClasses", "停课", "SuspensionType", "全校", "CreateDate", today.AddHours(11));
            // 黄浦区 has a 中小学 and a 托幼 user, each with a number; the 徐汇区 user below has none.
            Env.Insert("adf_user", "usercode", "hpzxx", "username", "黄浦区中小学", "CountyName", "黄浦区", "fzcellphone1", "13600000001");
            Env.Insert("adf_user", "usercode", "hpty", "username", "黄浦区托幼", "CountyName", "黄浦区", "fzcellphone1", "13600000002");
            Env.Insert("adf_user", "usercode", "xhzxx", "username", "徐汇区中小学", "CountyName", "徐汇区");
            foreach (string user in new[] { "hpzxx", "hpty", "xhzxx" })
            {
                Env.Insert("adf_userrole", "UserCode", user, "RoleCode", "qujk");
            }
        }

        /// <summary>
        /// Sorted with repeats kept, so a number texted twice shows twice whatever the send order.
        /// </summary>
        private static string[] To(string content) => Env.Texts().Where(t => t.Content == content).Select(t => t.Phone).OrderBy(p => p).ToArray();

        private static void PassOn(string isClasses, int passes = 1)
        {
            // One calendar row for today; 开课 or 休假 switches between the class-day and holiday
            // templates.
            Env.Insert("report_teaching_calendar", "teachingdate", Env.Today, "IsClasses", isClasses);
            using (var window = Env.Window())
            {
                for (int i = 0; i < passes; i++)
                {
                    Env.Pass(window);
                }
            }
        }

        [Fact]
        [Trait("At", "09:55:10")]
        public void ClassDayMorningReportAndReminder()
        {
            PassOn("开课", 2);
            // 徐汇区 lacks only s5 (s4 reported), 黄浦区 lacks s1 and s2: 2 of 5 reported, 3 not.
            string report = "徐汇区未报1所；黄浦区未报2所；\n全市共5所学校，已报2所，未报3所。";
            // Both passes at 09:55 send the city report, whereas the reporter reminder below goes
            // out only on the first.
            Assert.Equal(new[] { "13800000000", "13800000000" }, To(report));
            var header = Env.Rows("select * from Report_PhoneMessage where title like '%短信日报' order by CreateDate").First();
            Assert.Equal(new[] { report, "0" }, new[] { header["message"], header["code"] });
            Assert.Equal("市级日报短信", Env.Rows("select * from Report_PhoneMessage_detail where MessageCode=@p0", header["MessageCode"]).Single()["SendCountyName"]);
            // Each send queues a timed resend to rbldcellphone and texts its cancel link to mrsprphone.
            var queued = Env.Rows("select * from report_timingsend order by CreateDate");
            // One queued resend per report sent, matching the two sends above.
            Assert.Equal(2, queued.Count);
            Assert.Equal(new[] { "13800000001", report, "0" }, new[] { queued[0]["sendphone"], queued[0]["sendmessage"], queued[0]["sendstatus"] });
            Assert.Contains(Env.Texts(), t => t.Phone == "13800000000" && t.Content.Contains("CandleByTiming?timingsendcode=" + queued[0]["timingsendcode"]));

            // The reporters of the unreported schools, once a day; s5's number is not valid.
            Assert.Equal(new[] { "13900000001", "13900000002" }, To(Day + "因病缺课缺勤日报尚未填报，请尽快填报。"));
            // The log lists all three unreported schools and holds one detail row per school, s5
            // included, though only two texts went out.
            var reminder = Env.Rows("select * from Report_PhoneMessage where title like '%催报自动群发(填报人员)'").Single();
            Assert.Equal(new[] { "s1", "s2", "s5" }, reminder["SchoolCodeArr"].ToString().Split(',').OrderBy(c => c));
            Assert.Equal(3, Env.Count("select count(*) from Report_PhoneMessage_detail where MessageCode=@p0", reminder["MessageCode"]));
            // The leader reminder is not part of the morning run.
            Assert.Empty(To(Day + "贵校因病缺课缺勤日报尚未填报，请督促填报。"));
        }

        [Fact]
        [Trait("At", "15:55:10")]
        public void ClassDayAfternoonReportAndNoonReminders()
        {
            PassOn("开课");
            // The check-in sentence counts s3 and s4 as done, since a whole-school 停课 counts, and
            // s1, s2 and s5 as not.
            Assert.Equal(new[] { "13800000000" }, To("徐汇区未报1所；黄浦区未报2所；\n全市共5所学校，已报2所，未报3所。全市午检打卡2所，未打卡3所。"));
            // The report reminder to the leaders, and the check-in reminder to the reporters and leaders of the schools with neither a check-in nor a whole-school 停课.
            Assert.Equal(new[] { "13700000001", "13700000002" }, To(Day + "贵校因病缺课缺勤日报尚未填报，请督促填报。"));
            Assert.Equal(new[] { "13900000001", "13900000002" }, To(Day + "午检打卡尚未完成，请尽快打卡。"));
            Assert.Equal(new[] { "13700000001", "13700000002" }, To(Day + "贵校午检打卡尚未完成，请督促打卡。"));
            // s5 is logged although it has no leader number to text.
            Assert.Equal(new[] { "s1", "s2", "s5" }, Env.Rows("select * from Report_PhoneMessage where title like '%催报自动群发<打卡>(分管校级领导)'").Single()["SchoolCodeArr"].ToString().Split(',').OrderBy(c => c));
        }

        [Fact]
        [Trait("At", "16:00:10")]
        public void ClassDayDistrictLeaders()
        {
            PassOn("开课");
            // 黄浦区's 中小学 and 托幼 users each get the template filled with their schools' counts.
            Assert.Equal(new[] { "13600000001", "13600000002" }, To("黄浦区今日尚有1所学校未报因病缺课缺勤日报，1所学校未午检打卡，请督促。"));
            // The 徐汇区 user has no number: the gateway refuses the empty list, and the row keeps its code.
            var rows = Env.Rows("select * from Report_PhoneMessage where title like '%下午四点自动发送(区领导)' order by message");
            // One log row per county user, the one without a number included.
            Assert.Equal(3, rows.Count);
            Assert.Equal("1", rows.Single(r => ((string)r["message"]).StartsWith("徐汇区"))["code"]);
        }

        [Fact]
        [Trait("At", "16:00:10")]
        public void HolidayDistrictLeaders()
        {
            PassOn("休假");
            // On a holiday the district text names the user and carries no counts.
            Assert.Equal(new[] { "13600000001" }, To("黄浦区中小学今日尚有学校未报因病缺课缺勤日报，请督促。"));
            Assert.Equal(new[] { "13600000002" }, To("黄浦区托幼今日尚有学校未报因病缺课缺勤日报，请督促。"));
            Assert.Equal(3, Env.Count("select count(*) from Report_PhoneMessage where title like '%下午四点自动发送(区领导)'"));
        }

        [Fact]
        [Trait("At", "15:55:10")]
        public void HolidayAfternoonReportAndReminders()
        {
            PassOn("休假");
            // The holiday report leaves out the check-in sentence.
            Assert.Equal(new[] { "13800000000" }, To("徐汇区未报1所；黄浦区未报2所；\n全市共5所学校，已报2所，未报3所。"));
            // DoCLetterAllSent and DoCLetterAllSent2 both text the holiday template, each once a day.
            Assert.Equal(new[] { "13900000001", "13900000001", "13900000002", "13900000002" }, To(Day + "（休假日）因病缺课缺勤日报尚未填报，请尽快填报。"));
            Assert.Empty(To(Day + "午检打卡尚未完成，请尽快打卡。"));
        }

        [Fact]
        public void SchoolLeaderReminderGoesOutOnceADay()
        {
            using (var window = Env.Window())
            {
                // The second call on the same day sends nothing; the type list "小学,幼儿园" takes in
                // the unreported s1, s2 and s5.
                window.DoCLetterAllLeaderSent2(Env.Field<string>(window, "con"), "领导提醒", "小学,幼儿园");
                window.DoCLetterAllLeaderSent2(Env.Field<string>(window, "con"), "领导提醒", "小学,幼儿园");
            }
            Assert.Equal(new[] { "13700000001", "13700000002" }, To("领导提醒"));
            Assert.Equal(new[] { "s1", "s2", "s5" }, Env.Rows("select * from Report_PhoneMessage where title like '%催报自动群发2(分管校级领导)'").Single()["SchoolCodeArr"].ToString().Split(',').OrderBy(c => c));
        }

        [Fact]
        public void DistrictLeaderRemindersGoToTheCountysKindergartenUsers()
        {
            // Only schools with a student in the curgrade grade count: s1, s4 and s5 have one, s2
            // and s3 do not.
            Env.Exec("update adf_datadic set dicvalue='一年级' where diccode='curgrade'");
            Env.Insert("report_student", "studentcode", "st1", "schoolcode", "s1", "grade", "一年级");
            Env.Insert("report_student", "studentcode", "st4", "schoolcode", "s4", "grade", "一年级");
            Env.Insert("report_student", "studentcode", "st5", "schoolcode", "s5", "grade", "一年级");
            // A 徐汇区 托幼 user with a number, so s5's county is texted as well.
            Env.Insert("adf_user", "usercode", "xhty", "username", "徐汇区托幼", "CountyName", "徐汇区", "fzcellphone1", "13600000003");
            Env.Insert("adf_userrole", "UserCode", "xhty", "RoleCode", "qujk");
            using (var window = Env.Window())
            {
                window.DoCLetterAreaLeaderSent(Env.Field<string>(window, "con"), "区报告提醒", "");
                window.DoCLetterAreaLeaderSentK(Env.Field<string>(window, "con"), "区打卡提醒", "");
            }
            // Only s1 and s5 are in a current grade and unreported / not checked in: each county's "ty" user is texted once.
            Assert.Equal(new[] { "13600000002", "13600000003" }, To("区报告提醒"));
            Assert.Equal(new[] { "13600000002", "13600000003" }, To("区打卡提醒"));
            Assert.Equal(new[] { "徐汇区", "黄浦区" }, Env.Rows("select SendCommunityCode from Report_PhoneMessage_detail").Select(r => r["SendCommunityCode"]).Distinct().OrderBy(c => c));
            // Two log rows per method, one per county.
            Assert.Equal(4, Env.Count("select count(*) from Report_PhoneMessage where title like '%(区领导人)'"));
        }

        [Fact]
        public void AGatewayErrorPageIsStoredAsCode400AndTheRunKept()
        {
            Env.Insert("Report_Seedling", "SeedlingCode", "m1", "SchoolCode", "s1", "SchoolName", "s1学校", "SeedlingClaim", "班级腹泻", "CreateDate", DateTime.Now);
            Env.Insert("Report_Seedling", "SeedlingCode", "m2", "SchoolCode", "gone", "SchoolName", "无此学校", "SeedlingClaim", "班级腹泻", "CreateDate", DateTime.Now);
            // a1 is four days old and its school is not flagged (isBlackSchool 0), so the
            // closed-loop job picks it up.
            Env.Insert("report_student_absence", "AbsenceCode", "a1", "SchoolCode", "s1", "AbsenceDate", DateTime.Today.AddDays(-4).ToString("yyyy-MM-dd"), "StudentName", "学生a1");
            Env.Insert("Report_Student_Absence_Management", "AbsenceCode", "a1", "SchoolCode", "s1", "isBlackSchool", 0);
            int requests;
            using (var window = Env.Window())
            {
                string con = Env.Field<string>(window, "con");
                // Every gateway call inside the callback gets this page; the result is checked to
                // be at least one request per job.
                requests = Env.WithErrorPage("<html><body>502 Bad Gateway</body></html>", () =>
                {
                    window.DoSentAllDayReport(con, "13800000000", "日报");
                    window.DoQLetterAllSent(con, "13500000001", "{学校名称}苗头");
                    window.DoCLetterAllLeaderSentK(con, "打卡提醒", "");
                    window.DoClosedLoopTSent(con, "{学校}:{数量}:{名单}");
                });
                // The seedling whose school has no row is passed over; the alert of the other one is not sent again.
                window.DoQLetterAllSent(con, "13500000001", "{学校名称}苗头");
            }
            Assert.True(requests >= 4);
            Assert.Empty(Env.Texts());
            var rows = Env.Rows("select title, code from Report_PhoneMessage");
            foreach (string title in new[] { "短信日报", "预警自动群发<s1学校:班级腹泻>", "催报自动群发<打卡>(分管校级领导)", "提醒闭环(填报人员)" })
            {
                // Each job stores its failure as code 400 under its own title.
                Assert.Equal("400", rows.Single(r => ((string)r["title"]).EndsWith(title))["code"]);
            }
            Assert.Equal(new[] { "m1" }, Env.Rows("select SeedlingCode from Report_QPhoneMessage_detail").Select(r => r["SeedlingCode"]));
        }

        [Fact]
        public void ClosedLoopRemindersListLongAbsences()
        {
            // Days back: a1 4, a2 3, a3 2, a4 15, a5 20; a5's school s2 is flagged with
            // isBlackSchool 1.
            foreach (var (code, school, days) in new[] { ("a1", "s1", 4), ("a2", "s1", 3), ("a3", "s1", 2), ("a4", "s3", 15), ("a5", "s2", 20) })
            {
                Env.Insert("report_student_absence", "AbsenceCode", code, "SchoolCode", school, "AbsenceDate", DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd"), "StudentName", "学生" + code);
                Env.Insert("Report_Student_Absence_Management", "AbsenceCode", code, "SchoolCode", school, "isBlackSchool", school == "s2" ? 1 : 0);
            }
            using (var window = Env.Window())
            {
                // {学校}, {数量} and {名单} become the school name, the number of listed absences and
                // their student names joined by semicolons.
                window.DoClosedLoopTSent(Env.Field<string>(window, "con"), "{学校}:{数量}:{名单}");
                window.DoClosedLoopLSent(Env.Field<string>(window, "con"), "领导 {学校}:{数量}:{名单}");
            }
            // s1 lists a1 and a2 (4 and 3 days) but not a3 at 2 days; a5 is left out with its
            // flagged school.
            Assert.Equal(new[] { "13900000001" }, To("s1学校:2:学生a1;学生a2"));
            Assert.Equal(new[] { "13900000003" }, To("s3学校:1:学生a4"));
            // Only s3's 15-day absence reaches the leader text; s1's shorter ones do not.
            Assert.Equal(new[] { "13700000003" }, To("领导 s3学校:1:学生a4"));
            // Three texts in all: two reporter texts and one leader text.
            Assert.Equal(3, Env.Texts().Count);
        }
    }
}
