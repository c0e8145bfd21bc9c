/*
 * Checks the two timed exchanges with the JK database. The 07:30 pass pulls organisations, class
 * head counts and children into the local school, class and student tables. The 07:00 pass writes
 * the previous day's local absences into TBQQ_ChildAbsence. Each test starts from Env.Reset and
 * two local schools, k1 and k2, whose SchoolId points at JK1 and JK2. Student and Child build the
 * local and JK sides of one pupil, tied by report_yqzb_other.OtherUserId equal to
 * JK_ChildInfo.ChildID, so a test can seed matched, unmatched and new children before running
 * passes in a window.
 */
using System;
using System.Linq;
using Xunit;

namespace CompanyServer.Tests
{
    /// <summary>The passes at 07:30 and 07:00 sync with the JK platform's database.</summary>
    public class JkSyncTests
    {
        public JkSyncTests()
        {
            Env.Reset();
            foreach (var (code, jk) in new[] { ("k1", "JK1"), ("k2", "JK2") })
            {
                // The 旧名 names and the 2/1/1 head counts are values the sync must overwrite; k2's
                // count of 2 has to fall to 0 once its only student is removed.
                Env.Insert("report_school", "SchoolCode", code, "SchoolId", jk, "SchoolName", "旧名" + code, "CityName", "上海市", "CountyName", "黄浦区",
                    "SchoolNature", "公立", "SchoolTypeName", "幼儿园", "Contacts", "联系人" + code, "studentpeoples", 2, "malenumber", 1, "femalenumber", 1);
            }
        }

        /// <summary>
        /// Adds a valid local pupil plus the link row that maps its studentcode to a JK ChildID; a
        /// pupil whose ChildID has no JK child is removed by the sync.
        /// </summary>
        private static void Student(string code, string school, string idcard, string gender, string childId)
        {
            Env.Insert("report_student", "studentcode", code, "schoolcode", school, "studentName", "学生" + code, "idcard", idcard, "gender", gender, "IsValid", 1, "grade", "小班", "class", "小一班");
            Env.Insert("report_yqzb_other", "YQZBStudentCode", code, "OtherUserId", childId);
        }

        /// <summary>
        /// Adds a JK child in area A1 本部 with IDCode "id" plus its id and a fixed 2021-01-15
        /// birthday, which the age assertions count from.
        /// </summary>
        private static void Child(string id, string org, string name, string gender, string status)
        {
            Env.ExecJk("insert into JK_ChildInfo (ChildID, OrgID, AreaID, AreaName, ChildName, IDCode, Grade, Class, Gender, Birthday, Status, IsDeleted, CreateTime, UpdateTime) " +
                "values (@p0, @p1, 'A1', '本部', @p2, @p3, '小班', '小一班', @p4, '2021-01-15', @p5, 0, '2026-09-01 08:00:00', '2026-12-01 08:00:00')", id, org, name, "id" + id, gender, status);
        }

        [Fact]
        [Trait("At", "07:30:10")]
        public void BasicsSyncAddsUpdatesAndRemoves()
        {
            // The SchoolID of each org is what ties O1 to k1 and O2 to k2, and the org supplies
            // the school's new name.
            Env.ExecJk("insert into JK_OrgInfo (OrgID, SchoolID, OrgName, AreaID, AreaName, IsDeleted) values ('O1', 'JK1', '第一幼儿园', 'A1', '本部', 0), ('O2', 'JK2', '第二幼儿园', 'A1', '本部', 0)");
            Env.ExecJk("insert into JK_ClassInfo (SchoolID, ClassName, Boy, Girl) values ('JK1', '小一班', 10, 12), ('JK1', '小二班', 8, 9)");
            // An existing 小一班 row with 1/1 counts shows a class is updated in place, while 小二班 has
            // to be inserted.
            Env.Insert("report_schoolclass", "SchoolClassCode", "old", "SchoolCode", "k1", "SchoolClassName", "小一班", "FemaleNumber", 1, "MaleNumber", 1);
            Student("st1", "k1", "id1", "男", "c1");
            // st2 and st3 link to c9 and c8, which JK lacks, so both are removed; st1 links to c1
            // and takes its new name.
            Student("st2", "k1", "id2", "女", "c9");
            Student("st3", "k2", "id3", "男", "c8");
            Child("c1", "O1", "新名字", "男", "在园");
            Child("c2", "O1", "新同学", "女", "在园");
            Child("c3", "O1", "离园的", "女", "离园");
            using (var window = Env.Window())
            {
                Env.Pass(window);
                var schools = Env.Rows("select * from report_school order by SchoolCode");
                // The name is CityName + CountyName + OrgName + AreaName, e.g. 上海市 + 黄浦区 + 第一幼儿园 +
                // 本部; studentpeoples becomes 2 for k1 (c1, c2) and 0 for k2 after st3 goes.
                Assert.Equal(new[] { "k1 上海市黄浦区第一幼儿园本部 联系人k1 2", "k2 上海市黄浦区第二幼儿园本部 联系人k2 0" },
                    schools.Select(s => s["SchoolCode"] + " " + s["SchoolName"] + " " + s["Contacts"] + " " + s["studentpeoples"]));
                Assert.Equal(new[] { "1", "1" }, new[] { schools[0]["malenumber"], schools[0]["femalenumber"] });
                // Girl feeds FemaleNumber and Boy feeds MaleNumber, so 小一班 goes from 1/1 to 12
                // female and 10 male.
                Assert.Equal(new[] { "小一班 12 10", "小二班 9 8" }, Env.Rows("select * from report_schoolclass where SchoolCode='k1' order by SchoolClassName")
                    .Select(c => c["SchoolClassName"] + " " + c["FemaleNumber"] + " " + c["MaleNumber"]));
                var students = Env.Rows("select s.*, o.OtherUserId from report_student s join report_yqzb_other o on o.YQZBStudentCode=s.studentcode order by o.OtherUserId");
                Assert.Equal(new[] { "c1 新名字 k1", "c2 新同学 k1" }, students.Select(s => s["OtherUserId"] + " " + s["studentName"] + " " + s["schoolcode"]));
                // The birth year itself counts as one, so a child born in 2021 is 1 during 2021
                // and 2 the year after; the value follows the clock the pass ran under.
                int age = DateTime.Now.Year - 2021 + 1;
                Assert.Equal(age.ToString(), students[0]["age"]);
                Assert.Equal(2, Env.Count("select count(*) from report_student"));
                // The pass clears GetDataStatus when it ends, otherwise every later run would
                // skip.
                Assert.Equal("0", Env.Rows("select GetDataStatus from report_JKService_Config").Single()["GetDataStatus"]);

                // While another run holds the flag, nothing is synced.
                Env.Exec("update report_JKService_Config set GetDataStatus=1");
                // A normal pass would add c4, so an unchanged count of 2 shows the pass did
                // nothing.
                Child("c4", "O1", "又一个", "男", "在园");
                Env.Pass(window);
                Assert.Equal(2, Env.Count("select count(*) from report_student"));
            }
        }

        [Fact]
        [Trait("At", "07:30:10")]
        public void OrgsWithoutASchoolAndUnreadableBirthdaysDoNotStopTheSync()
        {
            Env.ExecJk("insert into JK_OrgInfo (OrgID, SchoolID, OrgName, AreaID, AreaName, IsDeleted) values ('O1', 'JK1', '第一幼儿园', 'A1', '本部', 0), ('O3', 'JK3', '无对应', 'A1', '本部', 0)");
            Student("st1", "k1", "id1", "男", "c1");
            Child("c1", "O1", "学生st1", "男", "在园");
            Child("c2", "O1", "新同学", "女", "在园");
            Child("c3", "O3", "别处的", "女", "在园");
            // 不详 cannot be read as a date; the sync still runs and leaves age empty, hence the
            // trailing space after k1 in the expected rows.
            Env.ExecJk("update JK_ChildInfo set Birthday='不详' where ChildID in ('c1', 'c2')");
            using (var window = Env.Window())
            {
                Env.Pass(window);
                // The second pass must neither duplicate c2 nor be blocked, which also shows the
                // first run released GetDataStatus.
                Env.Pass(window);
            }
            // JK3 has no local school: its child is not added under an empty school code.
            Assert.Equal(new[] { "c1 k1 ", "c2 k1 " }, Env.Rows("select s.*, o.OtherUserId from report_student s join report_yqzb_other o on o.YQZBStudentCode=s.studentcode order by o.OtherUserId")
                .Select(s => s["OtherUserId"] + " " + s["schoolcode"] + " " + s["age"]));
            Assert.Equal("0", Env.Rows("select GetDataStatus from report_JKService_Config").Single()["GetDataStatus"]);
        }

        [Fact]
        [Trait("At", "07:00:10")]
        public void YesterdaysAbsencesAreSentBack()
        {
            Student("st1", "k1", "id1", "男", "c1");
            // Two trees of disease types: hx under jbxx (疾病信息) and fr under zzxx (症状信息); the
            // assertions expect hx's detail in Disease and fr's top-level code in Symptom.
            Env.Insert("report_diseasetype", "DiseaseTypeCode", "jbxx", "DiseaseTypeName", "疾病信息", "ParentCode", "0");
            Env.Insert("report_diseasetype", "DiseaseTypeCode", "hx", "DiseaseTypeName", "呼吸道", "ParentCode", "jbxx");
            Env.Insert("report_diseasetype", "DiseaseTypeCode", "zzxx", "DiseaseTypeName", "症状信息", "ParentCode", "0");
            Env.Insert("report_diseasetype", "DiseaseTypeCode", "fr", "DiseaseTypeName", "发热", "ParentCode", "zzxx");
            DateTime yesterday = DateTime.Today.AddDays(-1);
            // ab1 was created yesterday at 09:00 with isOlations 1, which JK receives as 是; its
            // id1 leads through st1's link row to ChildID c1.
            Env.Insert("report_student_absence", "AbsenceCode", "ab1", "SchoolCode", "k1", "IdCard", "id1", "StudentName", "学生st1", "AbsenceDate", yesterday.ToString("yyyy-MM-dd"),
                "isOlations", "1", "CreateDate", yesterday.AddHours(9));
            Env.Insert("report_absencedetail", "AbsenceCode", "ab1", "DiseaseTypeCode", "hx", "DiseaseName", "流感");
            Env.Insert("report_absencedetail", "AbsenceCode", "ab1", "DiseaseTypeCode", "fr", "DiseaseName", "发热");
            // ab2 dates from two days ago but was modified yesterday, so it is sent; JK already
            // holds a row for that child and date, which is updated rather than duplicated,
            // keeping the total at 2.
            Env.Insert("report_student_absence", "AbsenceCode", "ab2", "SchoolCode", "k1", "IdCard", "id1", "StudentName", "学生st1", "AbsenceDate", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"),
                "Remark", "已改", "CreateDate", DateTime.Today.AddDays(-2), "ModifyDate", yesterday.AddHours(9));
            Env.ExecJk("insert into TBQQ_ChildAbsence (ChildID, AbsenceDate, Remark, IsDeleted) values ('c1', @p0, '原来', 0)", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"));
            using (var window = Env.Window())
            {
                Env.Pass(window);
            }
            // Ordering by AbsenceDate puts ab2's older row first and ab1's second.
            var sent = Env.JkRows("select * from TBQQ_ChildAbsence order by AbsenceDate");
            Assert.Equal(2, sent.Count);
            Assert.Equal(new[] { "c1", "已改" }, new[] { sent[0]["ChildID"], sent[0]["Remark"] });
            Assert.Equal(new[] { "c1", "学生st1", "是" }, new[] { sent[1]["ChildID"], sent[1]["ChildName"], sent[1]["isOlations"] });
            Assert.Contains("\"DiseaseName\":\"流感\"", (string)sent[1]["Disease"]);
            Assert.Contains("\"PrimaryDiseaseCode\":\"zzxx\"", (string)sent[1]["Symptom"]);
            Assert.Null(sent[1]["Hurt"]);
            // The send flag is cleared when the run ends.
            Assert.Equal("0", Env.Rows("select SendDataStatus from report_JKService_Config").Single()["SendDataStatus"]);
        }
    }
}
