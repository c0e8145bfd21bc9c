/*
 * Drives GetListData, which renders a report of the given type and posts it to each room in a
 * comma-separated list, and GetDayList, which returns the per-county table behind those reports.
 * Posts are read back from rooms.jsonl under Env.Records, one JSON object per post carrying room,
 * type and fileName, with the files themselves under rooms/<room>. The first fact checks that
 * empty data posts nothing and that seeded data yields the expected files; the second checks the
 * counts each list type computes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>Report images (and for type 10 the workbook) posted to each chat room.</summary>
    public class ReportImageTests
    {
        public ReportImageTests()
        {
            Env.Reset();
        }

        private static JObject[] Posted()
        {
            string file = Path.Combine(Env.Records, "rooms.jsonl");
            // With no post yet the file does not exist, which gives an empty array.
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToArray() : new JObject[0];
        }

        [Fact]
        public void EachReportTypeIsPostedToEveryRoom()
        {
            using (var window = Env.Window())
            {
                // Nothing to report: no school is unreported and no signal is open.
                window.GetListData(1, "r1,r2");
                window.GetListData(6, "r1,r2");
                Assert.Empty(Posted());

                Env.School("s1", "黄浦区", "小学", "13900000001", "13700000001");
                Env.School("s2", "徐汇区", "幼儿园", "13900000002", "13700000002");
                Env.Insert("Report_NoonSignIn", "SignInCode", "q1", "SchoolCode", "s1", "CreateDate", DateTime.Now);
                // ResultStatues 0 keeps m1 open, so the signal reports have a row to show.
                Env.Insert("Report_Seedling", "SeedlingCode", "m1", "SchoolCode", "s1", "SchoolName", "s1学校", "CountyName", "黄浦区", "SeedlingClaim", "校级发热",
                    "DiseaseNumber", 3, "ResultStatues", "0", "CreateDate", DateTime.Now);
                // Each call posts to both r1 and r2, so every room receives the same series.
                foreach (int type in new[] { 1, 3, 6, 8, 9, 10 })
                {
                    window.GetListData(type, "r1,r2");
                }
            }
            var posted = Posted();
            foreach (string room in new[] { "r1", "r2" })
            {
                // One image each for 1, 3, 6, 8 and 9; for 10 the summary, the detail and the workbook.
                Assert.Equal(new[] { "jpg", "jpg", "jpg", "jpg", "jpg", "jpg", "jpg", "xls" }, posted.Where(p => (string)p["room"] == room).Select(p => (string)p["type"]));
                // The last post in each room is type 10's workbook, whose name starts with this
                // title.
                Assert.StartsWith("发热处置闭环情况(日报)", (string)posted.Last(p => (string)p["room"] == room)["fileName"]);
            }
            // The morning image lists the unreported school s2 (and s1) by name.
            string morning = Directory.GetFiles(Path.Combine(Env.Records, "rooms", "r1"), "晨报表*.png").Single();
            using (var image = System.Drawing.Image.FromFile(morning))
            {
                // Only a lower bound on the image size is checked; its pixels are not read back.
                Assert.True(image.Width > 200 && image.Height > 60);
            }
            var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(Directory.GetFiles(Path.Combine(Env.Records, "rooms", "r1"), "*.xlsx").Single());
            Assert.Equal(2, workbook.NumberOfSheets);
            // The second sheet, row 1, cell 2, holds m1's SeedlingClaim.
            Assert.Equal("校级发热", workbook.GetSheetAt(1).GetRow(1).GetCell(2).StringCellValue);
        }
    
        [Fact]
        public void DayListsCountSchoolsAndSignalsPerCounty()
        {
            Env.School("s1", "黄浦区", "小学", "13900000001", "");
            Env.School("s2", "黄浦区", "幼儿园", "13900000002", "");
            Env.School("s3", "徐汇区", "小学", "13900000003", "");
            Env.Insert("Report_NoonSignIn", "SignInCode", "q1", "SchoolCode", "s1", "CreateDate", DateTime.Now);
            Env.Insert("report_noabsence", "NoAbsenceId", "n2", "SchoolCode", "s2", "TianBiaoDate", Env.Today, "WuRenLeiXing", "无人缺课", "CreateDate", DateTime.Today);
            // m1 is closed and three days old, m2 and m3 are open and from today; all three belong
            // to 黄浦区.
            Env.Insert("Report_Seedling", "SeedlingCode", "m1", "CountyName", "黄浦区", "SeedlingClaim", "校级发热", "ResultStatues", "1", "CreateDate", DateTime.Now.AddDays(-3));
            Env.Insert("Report_Seedling", "SeedlingCode", "m2", "CountyName", "黄浦区", "SeedlingClaim", "班级发热", "ResultStatues", "0", "CreateDate", DateTime.Now);
            Env.Insert("Report_Seedling", "SeedlingCode", "m3", "CountyName", "黄浦区", "SeedlingClaim", "班级腹泻", "ResultStatues", "0", "CreateDate", DateTime.Now);
            using (var window = Env.Window())
            {
                string con = Env.Field<string>(window, "con");
                Func<int, string[]> rows = type =>
                {
                    var table = window.GetDayList(con, type);
                    // Each row becomes its cells joined by spaces in column order, county first.
                    return table.Rows.Select(r => string.Join(" ", table.Columns.Select(c => r.Get<string>(c)))).ToArray();
                };
                // The second column matches each county's school count: one in 徐汇区, two in 黄浦区.
                Assert.Equal(new[] { "徐汇区 1 0 1", "黄浦区 2 1 1" }, rows(8));
                Assert.Equal(new[] { "徐汇区 1 0 0 1", "黄浦区 2 1 0 1" }, rows(9));
                Assert.Equal(new[] { "徐汇区 1 0 1 0 上海市 徐汇区 徐汇区", "黄浦区 1 0 0 1 上海市 黄浦区 黄浦区" }, rows(13));
                // Only 黄浦区 has signals, so type 10 returns one row for it.
                Assert.Equal(new[] { "黄浦区 2 1 1" }, rows(10));
                Assert.Single(rows(6));
                Assert.Empty(rows(2));
            }
        }
    }
}
