/*
 * Scans each rule row in report_standard that sets DiseaseCode2 or DiseaseCode3. For each one it
 * counts absence records whose detail rows match the rule's codes within the last StandardDay
 * days, filtered on Casenature '新发', either per school or per school, grade and class. Where a
 * count reaches StandardPeoples, no seedling for that rule and place exists yet today, and at
 * least one matching record is dated today, it inserts one Report_Seedling row and links the
 * window's matching records in report_seedlingcases. A single MAction serves every query and
 * insert, so each step first calls ResetTable to point it at the next table or SQL text. SqlText
 * escapes each string code spliced into that SQL.
 */
using System;

namespace CompanyServer
{
    public partial class 上海直报 //苗头检测
    {

        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal by doubling every single quote.
        /// For example O'Neil becomes O''Neil, which SQL Server reads back as O'Neil between
        /// quotes.
        /// </summary>
        private static string SqlText(string value)
        {
            // The ?? turns null into "" before Replace runs, so a missing value becomes the empty
            // literal '' instead of throwing.
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Takes no arguments and returns nothing; its only effects are rows inserted into
        /// Report_Seedling and report_seedlingcases. Each rule runs the same chain: window count
        /// query, threshold filter, duplicate check for today, today check, seedling insert, then
        /// one link row per matching record.
        /// </summary>
        public void seleseedling()
        {
            // Every later query and insert in the method goes through this one object, which
            // starts on the rule table; the using block disposes it once all rules are done.
            using (CYQ.Data.MAction maction = new CYQ.Data.MAction("report_standard", con))//研判规则
            {
                // The filter keeps rules where DiseaseCode2 or DiseaseCode3 is non-empty; isnull
                // maps NULL to '', so both NULL and '' are excluded, and a rule with only
                // DiseaseCode set is never checked here. If Select returns null, the ?? supplies
                // an empty table and the loop runs zero times.
                var result = maction.Select(" isnull(DiseaseCode2,'') !='' or isnull(DiseaseCode3,'') !='' ") ?? new CYQ.Data.Table.MDataTable();
                // The loop walks the rule table returned above, while maction itself is re-pointed
                // many times inside each pass.
                foreach (var item in result.Rows)
                {
                    // Get with a default of "" reads a NULL or missing column as an empty string,
                    // which is why later tests use IsNullOrEmpty and == rather than null checks.
                    // Every field is read as a string, including StandardDay and StandardPeoples,
                    // which end up as numbers in the SQL text.
                    var StandardCode = item.Get<string>("StandardCode", "");//编码
                    var StandardName = item.Get<string>("StandardName", "");//疾病名称
                    var DiseaseCode = item.Get<string>("DiseaseCode", "");//疾病编码疾病编码
                    var StandardType = item.Get<string>("StandardType", "");//类别 班级 校级 街道 区县 市级 省级
                    // StandardDay sets the look-back window: the queries keep rows with
                    // DATEDIFF(DAY, AbsenceDate, GETDATE()) <= StandardDay-1, so 1 means today
                    // only and 7 means today plus the six days before.
                    var StandardDay = item.Get<string>("StandardDay", "");//天
                    // StandardPeoples is the minimum count of qualifying absence records per
                    // place. With 3, a school counting 2 is dropped and one counting 3 passes.
                    var StandardPeoples = item.Get<string>("StandardPeoples", "");
                    var StandardTypeName = item.Get<string>("StandardTypeName", "");//类别苗头名称
                    // ThresholdCondition and ThresholdCriteria take no part in the matching; like
                    // sType, StandardOrder and StandardTypeName, they are only copied onto the
                    // seedling row.
                    var ThresholdCondition = item.Get<string>("ThresholdCondition", "");
                    var ThresholdCriteria = item.Get<string>("ThresholdCriteria", "");
                    var sType = item.Get<string>("sType", "");
                    var DiseaseCode2 = item.Get<string>("DiseaseCode2", "");//症状1
                    var DiseaseCode3 = item.Get<string>("DiseaseCode3", "");//症状2
                    var StandardOrder = item.Get<string>("StandardOrder", "");//排序
                    // Only '校级' (grouping per school) and '班级' (grouping per school, grade and
                    // class) are handled; a rule with any other StandardType matches neither
                    // branch and produces nothing.
                    if (StandardType == "校级")
                    {
                        // When both extra codes are set, the three-code variant keeps absence
                        // records with exactly three matching detail rows. Otherwise the two-code
                        // variant below uses exactly two.
                        if (!string.IsNullOrEmpty(DiseaseCode2) && !string.IsNullOrEmpty(DiseaseCode3))
                        {
                            #region 校级 多症状


                            // The inner query groups matching detail rows by absence record and
                            // keeps those with exactly 3 of them; the outer query counts the kept
                            // records per SchoolCode as allcount. Example with codes A, B, C: a
                            // record with rows A, B and C is kept, one with only A and B is not,
                            // and one with four matching rows also fails the = test.
                            var sql = $@"  select SchoolCode,COUNT(1) as 'allcount' from (
select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 --在这区间内最近的几天
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=3
)x001 group by SchoolCode
";
                            // ResetTable points maction at this SQL text, so the next Select
                            // treats the grouped query as a table and filters on its allcount
                            // column.
                            maction.ResetTable(sql);

                            // The where compares allcount with StandardPeoples; if nothing comes
                            // back, the ?? gives an empty table and the loop below is skipped.
                            CYQ.Data.Table.MDataTable result1 = maction.Select($@" allcount >={StandardPeoples}") ?? new CYQ.Data.Table.MDataTable();
                            // There is one pass per school that met the threshold, and each pass
                            // inserts at most one seedling for this rule.
                            foreach (var item1 in result1.Rows)
                            {
                                // allcount is later stored as DiseaseNumber, so the seedling
                                // records the whole window's count, not just today's.
                                int allcount = item1.Get<int>("allcount", 0);
                                string SchoolCode = item1.Get<string>("SchoolCode", "");
                                // The school row is fetched before the duplicate check so that its
                                // number, names, area fields and contacts can be copied onto a new
                                // seedling.
                                maction.ResetTable("Report_School");
                                // Rows[0] takes the first school row without checking, so it
                                // relies on a Report_School row existing for every SchoolCode the
                                // count query returns.
                                var schoolitem = maction.Select($@"SchoolCode='{SqlText(SchoolCode)}'").Rows[0];
                                // A seedling whose CreateDate falls on today by the database
                                // clock, with the same StandardCode and SchoolCode, blocks a new
                                // one. Running the method several times a day therefore gives at
                                // most one seedling per rule and school per calendar day.
                                string sql1 = "select * from dbo.Report_Seedling where  DATEDIFF(DAY,CreateDate,GETDATE())=0 and StandardCode= '" + SqlText(StandardCode) + "' and SchoolCode='" + SqlText(SchoolCode) + "'";
                                maction.ResetTable(sql1);
                                // Only when no such row exists does the chain continue. An
                                // existing seedling for today is left as it is, with the same
                                // count and links, even if more cases arrived since.
                                if (maction.Select().Rows.Count <= 0)//判断没有
                                {
                                    //新增一条苗头信息
                                    string sqlnew = $@"select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and AbsenceDate= CONVERT(varchar(10),GETDATE(),120)  and SchoolCode='{SqlText(SchoolCode)}'
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=3";
                                    // The today query repeats the matching for this school only,
                                    // with AbsenceDate equal to today's date as a yyyy-mm-dd
                                    // string (style 120 cut to 10 characters).
                                    maction.ResetTable(sqlnew);
                                    // A window that meets the threshold from earlier days alone
                                    // raises nothing. Example: StandardDay 3, StandardPeoples 2,
                                    // and qualifying records at DATEDIFF 1 and 2 give allcount 2,
                                    // which passes, but with no record dated today no row is
                                    // inserted.
                                    if (maction.Select().Rows.Count > 0)
                                    {
                                        // SeedlingCode is a fresh GUID string, generated once per
                                        // seedling, and is the key every link row below refers to.
                                        string SeedlingCode = Guid.NewGuid().ToString();//苗头编码

                                        // ResetTable switches maction to the seedling table before
                                        // the Set calls, so these values are written as one
                                        // Report_Seedling row by the Insert below.
                                        maction.ResetTable("Report_Seedling");
                                        maction.Set("SeedlingCode", SeedlingCode);
                                        maction.Set("DiseaseCode", DiseaseCode);
                                        maction.Set("SeedlingClaim", StandardName);
                                        // SeedlingName receives DiseaseCode, the same value stored
                                        // in the DiseaseCode column, while SeedlingClaim takes the
                                        // rule's StandardName.
                                        maction.Set("SeedlingName", DiseaseCode);
                                        maction.Set("StandardTypeName", StandardTypeName);

                                        // School-level seedlings set SchoolCode but no Grade or
                                        // Class, unlike the class branches.
                                        maction.Set("SchoolCode", SchoolCode);
                                        // These values come from the school row fetched earlier; a
                                        // missing column there is written as "".
                                        maction.Set("SchoolNumber", schoolitem.Get<string>("SchoolNumber", ""));
                                        maction.Set("SchoolName", schoolitem.Get<string>("SchoolName", ""));
                                        maction.Set("CityName", schoolitem.Get<string>("CityName", ""));
                                        maction.Set("CountyName", schoolitem.Get<string>("CountyName", ""));
                                        maction.Set("CommunityName", schoolitem.Get<string>("CommunityName", ""));
                                        // The rule's fields are copied as read, as strings, so the
                                        // seedling keeps the settings the rule had when it fired.
                                        maction.Set("StandardType", StandardType);
                                        maction.Set("StandardDay", StandardDay);
                                        maction.Set("StandardPeoples", StandardPeoples);
                                        maction.Set("StandardOrder", StandardOrder);
                                        maction.Set("ThresholdCondition", ThresholdCondition);
                                        maction.Set("ThresholdCriteria", ThresholdCriteria);

                                        maction.Set("Contacts", schoolitem.Get<string>("Contacts", ""));
                                        maction.Set("ContactsPhone", schoolitem.Get<string>("ContactsPhone", ""));

                                        maction.Set("DiseaseNumber", allcount);
                                        // The duplicate check on later runs compares this
                                        // CreateDate with GETDATE, so this value drives the
                                        // one-per-day rule.
                                        maction.Set("CreateDate", DateTime.Now);
                                        // Every new seedling starts with ResultStatues "0" and a
                                        // fixed IsAccord value; nothing in this method changes
                                        // them afterwards.
                                        maction.Set("ResultStatues", "0");
                                        maction.Set("IsAccord", "是");
                                        // StandardCode links the seedling back to its rule and is
                                        // part of the duplicate-check key.
                                        maction.Set("StandardCode", StandardCode);
                                        maction.Set("sType", sType);
                                        maction.Set("DiseaseCode2", DiseaseCode2);
                                        maction.Set("DiseaseCode3", DiseaseCode3);
                                        // The seedling is inserted before any link rows, so their
                                        // SeedlingCode always names a row that has already been
                                        // written.
                                        maction.Insert();

                                        //插入病人到关系表
                                        string casessql = $@"select b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode,COUNT(1)alcount 
from report_absencedetail a inner join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 and SchoolCode='{SqlText(SchoolCode)}' and Casenature='新发' --在这区间内最近的几天
group by b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode
having COUNT(1)=3";
                                        // This window is the counted one, <= StandardDay-1. With
                                        // StandardDay 3 it takes DATEDIFF 0 to 2, which is today
                                        // and two earlier days. The inner join and the same
                                        // HAVING count select the absence records that carry all
                                        // three codes, and these become the linked cases.
                                        maction.ResetTable(casessql);
                                        // The query groups by every copied column, so each
                                        // qualifying absence record in this school comes back
                                        // once, carrying all the fields the link row needs. It
                                        // covers the whole window, so it can return more records
                                        // than the today query found.
                                        var result2 = maction.Select() ?? new CYQ.Data.Table.MDataTable();
                                        // One link row is written per returned record; if none
                                        // come back, the seedling stays without links.
                                        foreach (var item2 in result2.Rows)
                                        {
                                            // ResetTable runs on every pass, pointing maction back
                                            // at report_seedlingcases after the previous Insert,
                                            // so each case row is built and inserted separately.
                                            maction.ResetTable("report_seedlingcases");
                                            // Each link gets its own GUID, while SeedlingCode
                                            // repeats the parent's key for every case of this
                                            // seedling.
                                            maction.Set("SeedlingCasesCode", Guid.NewGuid().ToString());
                                            maction.Set("SeedlingCode", SeedlingCode);//苗头编码
                                            maction.Set("AbsenceCode", item2.Get<string>("AbsenceCode", ""));//缺勤编码
                                            maction.Set("SchoolCode", item2.Get<string>("SchoolCode", ""));//学校编码
                                            // Every copied value, dates included, is read with
                                            // Get<string>, so it is written in its string form.
                                            maction.Set("AbsenceDate", item2.Get<string>("AbsenceDate", ""));//缺勤日期
                                            maction.Set("Grade", item2.Get<string>("Grade", ""));//年级
                                            maction.Set("Class", item2.Get<string>("Class", ""));//班级
                                            maction.Set("OtherGrade", item2.Get<string>("OtherGrade", ""));//其他年级
                                            maction.Set("Gender", item2.Get<string>("Gender", ""));//性别
                                            maction.Set("StudentName", item2.Get<string>("StudentName", ""));//学生姓名
                                            maction.Set("Age", item2.Get<string>("Age", ""));//年龄
                                            maction.Set("Casenature", item2.Get<string>("Casenature", ""));//病例属性
                                            maction.Set("CaseStatus", item2.Get<string>("CaseStatus", ""));//病例状态
                                            maction.Set("Remark", item2.Get<string>("Remark", ""));//备注
                                            maction.Set("AbsenceNumber", item2.Get<string>("AbsenceNumber", ""));//缺勤人数
                                            maction.Set("Disease", item2.Get<string>("Disease", ""));//疾病
                                            // Three target columns are spelled OrthrDisease,
                                            // OrtherSymptom and OrtherHurt, while the source
                                            // columns are OtherDisease, OtherSymptom and
                                            // OtherHurt; renaming either side means keeping these
                                            // pairs matched.
                                            maction.Set("OrthrDisease", item2.Get<string>("OtherDisease", ""));//其他疾病
                                            maction.Set("Symptom", item2.Get<string>("Symptom", ""));//症状
                                            maction.Set("OrtherSymptom", item2.Get<string>("OtherSymptom", ""));//其他症状
                                            maction.Set("Hurt", item2.Get<string>("Hurt", ""));//伤害
                                            maction.Set("OrtherHurt", item2.Get<string>("OtherHurt", ""));//其他伤害
                                            maction.Set("Degree", item2.Get<string>("Degree", ""));//程度
                                            maction.Set("ReprotCode", item2.Get<string>("ReprotCode", ""));//上报编码
                                            // This CreateDate is the absence record's own creation
                                            // time from the query, not the time of linking.
                                            maction.Set("CreateDate", item2.Get<string>("CreateDate", ""));//创建日期
                                            maction.Set("CreateUserCode", item2.Get<string>("CreateUserCode", ""));//创建人编码
                                            maction.Set("ModifyDate", item2.Get<string>("ModifyDate", ""));//修改日期
                                            maction.Set("ModifyUserCode", item2.Get<string>("ModifyUserCode", ""));//修改人编码

                                            maction.Insert();
                                        }

                                    }
                                }


                            }
                            #endregion
                        }
                        else
                        {

                            #region 校级 单症状


                            // Same grouping as the three-code school query, but HAVING keeps
                            // records with exactly two matching detail rows. With codes A and B, a
                            // record holding one A row and one B row counts, while a record with
                            // only an A row has count 1 and is excluded.
                            var sql = $@"  select SchoolCode,COUNT(1) as 'allcount' from (
select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 --在这区间内最近的几天
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=2
)x001 group by SchoolCode
";
                            maction.ResetTable(sql);

                            // The threshold works as in the three-code branch: only schools whose
                            // two-code record count is at least StandardPeoples reach the loop.
                            CYQ.Data.Table.MDataTable result1 = maction.Select($@" allcount >={StandardPeoples}") ?? new CYQ.Data.Table.MDataTable();
                            foreach (var item1 in result1.Rows)
                            {
                                int allcount = item1.Get<int>("allcount", 0);
                                string SchoolCode = item1.Get<string>("SchoolCode", "");
                                maction.ResetTable("Report_School");
                                // Rows[0] again relies on a Report_School row existing for the
                                // SchoolCode.
                                var schoolitem = maction.Select($@"SchoolCode='{SqlText(SchoolCode)}'").Rows[0];
                                // The duplicate key is the rule and school only, the same as in
                                // the three-code school branch.
                                string sql1 = "select * from dbo.Report_Seedling where  DATEDIFF(DAY,CreateDate,GETDATE())=0 and StandardCode= '" + SqlText(StandardCode) + "' and SchoolCode='" + SqlText(SchoolCode) + "'";
                                maction.ResetTable(sql1);
                                if (maction.Select().Rows.Count <= 0)//判断没有
                                {
                                    // The today check for this school also requires exactly two
                                    // matching rows on a record dated today before any seedling is
                                    // created.
                                    string sqlnew = $@"select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and AbsenceDate= CONVERT(varchar(10),GETDATE(),120)  and SchoolCode='{SqlText(SchoolCode)}'
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=2";
                                    maction.ResetTable(sqlnew);
                                    if (maction.Select().Rows.Count > 0)
                                    {//新增一条苗头信息
                                        // The new GUID is shared by the seedling row and every
                                        // link row inserted below it.
                                        string SeedlingCode = Guid.NewGuid().ToString();//苗头编码

                                        maction.ResetTable("Report_Seedling");
                                        maction.Set("SeedlingCode", SeedlingCode);
                                        maction.Set("DiseaseCode", DiseaseCode);
                                        maction.Set("SeedlingClaim", StandardName);
                                        maction.Set("SeedlingName", DiseaseCode);
                                        maction.Set("StandardTypeName", StandardTypeName);

                                        maction.Set("SchoolCode", SchoolCode);
                                        maction.Set("SchoolNumber", schoolitem.Get<string>("SchoolNumber", ""));
                                        maction.Set("SchoolName", schoolitem.Get<string>("SchoolName", ""));
                                        maction.Set("CityName", schoolitem.Get<string>("CityName", ""));
                                        maction.Set("CountyName", schoolitem.Get<string>("CountyName", ""));
                                        maction.Set("CommunityName", schoolitem.Get<string>("CommunityName", ""));
                                        maction.Set("StandardType", StandardType);
                                        maction.Set("StandardDay", StandardDay);
                                        maction.Set("StandardPeoples", StandardPeoples);
                                        maction.Set("StandardOrder", StandardOrder);
                                        maction.Set("ThresholdCondition", ThresholdCondition);
                                        maction.Set("ThresholdCriteria", ThresholdCriteria);

                                        maction.Set("Contacts", schoolitem.Get<string>("Contacts", ""));
                                        maction.Set("ContactsPhone", schoolitem.Get<string>("ContactsPhone", ""));

                                        // DiseaseNumber again holds the window count of two-code
                                        // records for the school.
                                        maction.Set("DiseaseNumber", allcount);
                                        maction.Set("CreateDate", DateTime.Now);
                                        maction.Set("ResultStatues", "0");
                                        maction.Set("IsAccord", "是");
                                        maction.Set("StandardCode", StandardCode);
                                        maction.Set("sType", sType);
                                        maction.Set("DiseaseCode2", DiseaseCode2);
                                        maction.Set("DiseaseCode3", DiseaseCode3);
                                        // This Insert writes the seedling; the links follow, each
                                        // pointing at SeedlingCode.
                                        maction.Insert();
                                        //插入病人到关系表
                                        string casessql = $@"select b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode,COUNT(1)alcount 
from report_absencedetail a inner join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 and SchoolCode='{SqlText(SchoolCode)}' and Casenature='新发' --在这区间内最近的几天
group by b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode
having COUNT(1)=2";
                                        // This window is <= StandardDay-1. With 3 it takes DATEDIFF
                                        // 0 to 2, and each linked record carries exactly two
                                        // matching codes.
                                        maction.ResetTable(casessql);
                                        // The link query repeats the two-code match over the full
                                        // window for this school, so the links list every counted
                                        // record.
                                        var result2 = maction.Select() ?? new CYQ.Data.Table.MDataTable();
                                        foreach (var item2 in result2.Rows)
                                        {
                                            // Re-pointing on every pass makes each link its own
                                            // insert into report_seedlingcases.
                                            maction.ResetTable("report_seedlingcases");
                                            maction.Set("SeedlingCasesCode", Guid.NewGuid().ToString());
                                            maction.Set("SeedlingCode", SeedlingCode);//苗头编码
                                            maction.Set("AbsenceCode", item2.Get<string>("AbsenceCode", ""));//缺勤编码
                                            maction.Set("SchoolCode", item2.Get<string>("SchoolCode", ""));//学校编码
                                            maction.Set("AbsenceDate", item2.Get<string>("AbsenceDate", ""));//缺勤日期
                                            maction.Set("Grade", item2.Get<string>("Grade", ""));//年级
                                            maction.Set("Class", item2.Get<string>("Class", ""));//班级
                                            maction.Set("OtherGrade", item2.Get<string>("OtherGrade", ""));//其他年级
                                            maction.Set("Gender", item2.Get<string>("Gender", ""));//性别
                                            maction.Set("StudentName", item2.Get<string>("StudentName", ""));//学生姓名
                                            maction.Set("Age", item2.Get<string>("Age", ""));//年龄
                                            maction.Set("Casenature", item2.Get<string>("Casenature", ""));//病例属性
                                            maction.Set("CaseStatus", item2.Get<string>("CaseStatus", ""));//病例状态
                                            maction.Set("Remark", item2.Get<string>("Remark", ""));//备注
                                            maction.Set("AbsenceNumber", item2.Get<string>("AbsenceNumber", ""));//缺勤人数
                                            maction.Set("Disease", item2.Get<string>("Disease", ""));//疾病
                                            // The same three renamed target columns apply here as
                                            // in the three-code school branch.
                                            maction.Set("OrthrDisease", item2.Get<string>("OtherDisease", ""));//其他疾病
                                            maction.Set("Symptom", item2.Get<string>("Symptom", ""));//症状
                                            maction.Set("OrtherSymptom", item2.Get<string>("OtherSymptom", ""));//其他症状
                                            maction.Set("Hurt", item2.Get<string>("Hurt", ""));//伤害
                                            maction.Set("OrtherHurt", item2.Get<string>("OtherHurt", ""));//其他伤害
                                            maction.Set("Degree", item2.Get<string>("Degree", ""));//程度
                                            maction.Set("ReprotCode", item2.Get<string>("ReprotCode", ""));//上报编码
                                            maction.Set("CreateDate", item2.Get<string>("CreateDate", ""));//创建日期
                                            maction.Set("CreateUserCode", item2.Get<string>("CreateUserCode", ""));//创建人编码
                                            maction.Set("ModifyDate", item2.Get<string>("ModifyDate", ""));//修改日期
                                            maction.Set("ModifyUserCode", item2.Get<string>("ModifyUserCode", ""));//修改人编码

                                            maction.Insert();
                                        }


                                    }
                                }


                            }
                            #endregion
                        }
                    }
                    else if (StandardType == "班级")
                    {
                        if (!string.IsNullOrEmpty(DiseaseCode2) && !string.IsNullOrEmpty(DiseaseCode3))
                        {
                            #region 班级 多症状


                            // Grouping by SchoolCode, Grade and Class gives one count per class,
                            // so one school can return several threshold rows. Example with
                            // StandardPeoples 2: a class with 2 three-code records passes, while
                            // another class in the same school with 1 is dropped.
                            var sql = $@"  select SchoolCode,Grade,Class,COUNT(1) as 'allcount' from (
select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 --在这区间内最近的几天
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=3
)x001 group by SchoolCode,Grade,Class
";
                            maction.ResetTable(sql);

                            CYQ.Data.Table.MDataTable result1 = maction.Select($@" allcount >={StandardPeoples}") ?? new CYQ.Data.Table.MDataTable();
                            foreach (var item1 in result1.Rows)
                            {
                                int allcount = item1.Get<int>("allcount", 0);
                                string SchoolCode = item1.Get<string>("SchoolCode", "");
                                // Grade and Class come from the absence records and become part of
                                // the seedling's key below.
                                string Grade = item1.Get<string>("Grade", "");
                                string Class = item1.Get<string>("Class", "");
                                maction.ResetTable("Report_School");
                                // The school lookup still uses SchoolCode only, because the area
                                // and contact fields are kept per school.
                                var schoolitem = maction.Select($@"SchoolCode='{SqlText(SchoolCode)}'").Rows[0];

                                // Adding Grade and Class to the key lets two classes in one school
                                // each get a seedling for the same rule on the same day.
                                string sql1 = "select * from dbo.Report_Seedling where  DATEDIFF(DAY,CreateDate,GETDATE())=0 and StandardCode= '" + SqlText(StandardCode) + "' and SchoolCode='" + SqlText(SchoolCode) + "'" +
                                    " and Grade='" + SqlText(Grade) + "' and Class='" + SqlText(Class) + "'";
                                maction.ResetTable(sql1);
                                if (maction.Select().Rows.Count <= 0)//判断没有
                                {
                                    //新增一条苗头信息
                                    string sqlnew = $@"select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and AbsenceDate= CONVERT(varchar(10),GETDATE(),120)  and SchoolCode='{SqlText(SchoolCode)}' and Grade='{SqlText(Grade)}' and Class='{SqlText(Class)}'
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=3";
                                    // The today query is limited to this grade and class, so a
                                    // case dated today elsewhere in the school does not trigger
                                    // this class.
                                    maction.ResetTable(sqlnew);
                                    // A seedling is created only if this class has at least one
                                    // three-code record dated today.
                                    if (maction.Select().Rows.Count > 0)
                                    {
                                        string SeedlingCode = Guid.NewGuid().ToString();//苗头编码

                                        maction.ResetTable("Report_Seedling");
                                        maction.Set("SeedlingCode", SeedlingCode);
                                        maction.Set("DiseaseCode", DiseaseCode);
                                        maction.Set("SeedlingClaim", StandardName);
                                        maction.Set("SeedlingName", DiseaseCode);
                                        maction.Set("StandardTypeName", StandardTypeName);

                                        maction.Set("SchoolCode", SchoolCode);
                                        // Class seedlings carry Grade and Class, which is what the
                                        // duplicate check on a later run matches against.
                                        maction.Set("Grade", Grade);
                                        maction.Set("Class", Class);
                                        maction.Set("SchoolNumber", schoolitem.Get<string>("SchoolNumber", ""));
                                        maction.Set("SchoolName", schoolitem.Get<string>("SchoolName", ""));
                                        maction.Set("CityName", schoolitem.Get<string>("CityName", ""));
                                        maction.Set("CountyName", schoolitem.Get<string>("CountyName", ""));
                                        maction.Set("CommunityName", schoolitem.Get<string>("CommunityName", ""));
                                        maction.Set("StandardType", StandardType);
                                        maction.Set("StandardDay", StandardDay);
                                        maction.Set("StandardPeoples", StandardPeoples);
                                        maction.Set("StandardOrder", StandardOrder);
                                        maction.Set("ThresholdCondition", ThresholdCondition);
                                        maction.Set("ThresholdCriteria", ThresholdCriteria);

                                        maction.Set("Contacts", schoolitem.Get<string>("Contacts", ""));
                                        maction.Set("ContactsPhone", schoolitem.Get<string>("ContactsPhone", ""));

                                        // DiseaseNumber is this class's window count, not the
                                        // school total.
                                        maction.Set("DiseaseNumber", allcount);
                                        maction.Set("CreateDate", DateTime.Now);
                                        maction.Set("ResultStatues", "0");
                                        maction.Set("IsAccord", "是");
                                        maction.Set("StandardCode", StandardCode);
                                        maction.Set("sType", sType);
                                        maction.Set("DiseaseCode2", DiseaseCode2);
                                        maction.Set("DiseaseCode3", DiseaseCode3);
                                        maction.Insert();

                                        //插入病人到关系表
                                        string casessql = $@"select b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode,COUNT(1)alcount 
from report_absencedetail a inner join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 and Casenature='新发' and SchoolCode='{SqlText(SchoolCode)}'and Grade='{SqlText(Grade)}' and Class='{SqlText(Class)}' --在这区间内最近的几天
group by b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode
having COUNT(1)=3";
                                        // The linked cases are limited to this grade and class.
                                        // The window is <= StandardDay-1, which for 3 means
                                        // DATEDIFF 0 to 2.
                                        maction.ResetTable(casessql);
                                        var result2 = maction.Select() ?? new CYQ.Data.Table.MDataTable();
                                        // One link row is written per three-code record returned
                                        // for the class.
                                        foreach (var item2 in result2.Rows)
                                        {
                                            // Each pass re-points maction at the link table before
                                            // setting the fields of that row.
                                            maction.ResetTable("report_seedlingcases");
                                            maction.Set("SeedlingCasesCode", Guid.NewGuid().ToString());
                                            maction.Set("SeedlingCode", SeedlingCode);//苗头编码
                                            maction.Set("AbsenceCode", item2.Get<string>("AbsenceCode", ""));//缺勤编码
                                            maction.Set("SchoolCode", item2.Get<string>("SchoolCode", ""));//学校编码
                                            maction.Set("AbsenceDate", item2.Get<string>("AbsenceDate", ""));//缺勤日期
                                            maction.Set("Grade", item2.Get<string>("Grade", ""));//年级
                                            maction.Set("Class", item2.Get<string>("Class", ""));//班级
                                            maction.Set("OtherGrade", item2.Get<string>("OtherGrade", ""));//其他年级
                                            maction.Set("Gender", item2.Get<string>("Gender", ""));//性别
                                            maction.Set("StudentName", item2.Get<string>("StudentName", ""));//学生姓名
                                            maction.Set("Age", item2.Get<string>("Age", ""));//年龄
                                            maction.Set("Casenature", item2.Get<string>("Casenature", ""));//病例属性
                                            maction.Set("CaseStatus", item2.Get<string>("CaseStatus", ""));//病例状态
                                            maction.Set("Remark", item2.Get<string>("Remark", ""));//备注
                                            maction.Set("AbsenceNumber", item2.Get<string>("AbsenceNumber", ""));//缺勤人数
                                            maction.Set("Disease", item2.Get<string>("Disease", ""));//疾病
                                            maction.Set("OrthrDisease", item2.Get<string>("OtherDisease", ""));//其他疾病
                                            maction.Set("Symptom", item2.Get<string>("Symptom", ""));//症状
                                            maction.Set("OrtherSymptom", item2.Get<string>("OtherSymptom", ""));//其他症状
                                            maction.Set("Hurt", item2.Get<string>("Hurt", ""));//伤害
                                            maction.Set("OrtherHurt", item2.Get<string>("OtherHurt", ""));//其他伤害
                                            maction.Set("Degree", item2.Get<string>("Degree", ""));//程度
                                            maction.Set("ReprotCode", item2.Get<string>("ReprotCode", ""));//上报编码
                                            maction.Set("CreateDate", item2.Get<string>("CreateDate", ""));//创建日期
                                            maction.Set("CreateUserCode", item2.Get<string>("CreateUserCode", ""));//创建人编码
                                            maction.Set("ModifyDate", item2.Get<string>("ModifyDate", ""));//修改日期
                                            maction.Set("ModifyUserCode", item2.Get<string>("ModifyUserCode", ""));//修改人编码

                                            maction.Insert();
                                        }
                                    }
                                }


                            }
                            #endregion
                        }
                        else
                        {
                            #region 班级 单症状


                            // Two-code matching grouped per class: a record counts when it has
                            // exactly two matching detail rows, and each class is compared with
                            // StandardPeoples on its own.
                            var sql = $@"  select SchoolCode,Grade,Class,COUNT(1) as 'allcount' from (
select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 --在这区间内最近的几天
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=2
)x001 group by SchoolCode,Grade,Class
";
                            maction.ResetTable(sql);

                            // Only classes whose count is at least StandardPeoples reach the loop.
                            CYQ.Data.Table.MDataTable result1 = maction.Select($@" allcount >={StandardPeoples}") ?? new CYQ.Data.Table.MDataTable();
                            foreach (var item1 in result1.Rows)
                            {
                                int allcount = item1.Get<int>("allcount", 0);
                                string SchoolCode = item1.Get<string>("SchoolCode", "");
                                string Grade = item1.Get<string>("Grade", "");
                                string Class = item1.Get<string>("Class", "");
                                maction.ResetTable("Report_School");
                                var schoolitem = maction.Select($@"SchoolCode='{SqlText(SchoolCode)}'").Rows[0];

                                // The duplicate key again includes Grade and Class, so the
                                // one-per-day limit applies per class.
                                string sql1 = "select * from dbo.Report_Seedling where  DATEDIFF(DAY,CreateDate,GETDATE())=0 and StandardCode= '" + SqlText(StandardCode) + "' and SchoolCode='" + SqlText(SchoolCode) + "' and Grade='" + SqlText(Grade) + "' and Class='" + SqlText(Class) + "'";
                                maction.ResetTable(sql1);
                                if (maction.Select().Rows.Count <= 0)//判断没有
                                {
                                    //新增一条苗头信息
                                    string sqlnew = $@"select b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName,COUNT(1)alcount from report_absencedetail a 
left join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  Casenature='新发' and (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and AbsenceDate= CONVERT(varchar(10),GETDATE(),120)  and SchoolCode='{SqlText(SchoolCode)}' and Grade='{SqlText(Grade)}' and Class='{SqlText(Class)}'
group by b.AbsenceCode,b.SchoolCode,b.Grade,b.Class,b.StudentName
having COUNT(1)=2";
                                    // The class must have a two-code record dated today before a
                                    // seedling is made.
                                    maction.ResetTable(sqlnew);
                                    if (maction.Select().Rows.Count > 0)
                                    {//新增一条苗头信息
                                        // The GUID made here is the key shared by this seedling
                                        // and its links.
                                        string SeedlingCode = Guid.NewGuid().ToString();//苗头编码

                                        maction.ResetTable("Report_Seedling");
                                        maction.Set("SeedlingCode", SeedlingCode);
                                        maction.Set("DiseaseCode", DiseaseCode);
                                        maction.Set("SeedlingClaim", StandardName);
                                        maction.Set("SeedlingName", DiseaseCode);
                                        maction.Set("StandardTypeName", StandardTypeName);

                                        maction.Set("SchoolCode", SchoolCode);
                                        // Grade and Class are written so that later runs can find
                                        // this seedling in their duplicate check.
                                        maction.Set("Grade", Grade);
                                        maction.Set("Class", Class);
                                        maction.Set("SchoolNumber", schoolitem.Get<string>("SchoolNumber", ""));
                                        maction.Set("SchoolName", schoolitem.Get<string>("SchoolName", ""));
                                        maction.Set("CityName", schoolitem.Get<string>("CityName", ""));
                                        maction.Set("CountyName", schoolitem.Get<string>("CountyName", ""));
                                        maction.Set("CommunityName", schoolitem.Get<string>("CommunityName", ""));
                                        maction.Set("StandardType", StandardType);
                                        maction.Set("StandardDay", StandardDay);
                                        maction.Set("StandardPeoples", StandardPeoples);
                                        maction.Set("StandardOrder", StandardOrder);
                                        maction.Set("ThresholdCondition", ThresholdCondition);
                                        maction.Set("ThresholdCriteria", ThresholdCriteria);

                                        maction.Set("Contacts", schoolitem.Get<string>("Contacts", ""));
                                        maction.Set("ContactsPhone", schoolitem.Get<string>("ContactsPhone", ""));

                                        maction.Set("DiseaseNumber", allcount);
                                        maction.Set("CreateDate", DateTime.Now);
                                        maction.Set("ResultStatues", "0");
                                        maction.Set("IsAccord", "是");
                                        maction.Set("StandardCode", StandardCode);
                                        maction.Set("sType", sType);
                                        maction.Set("DiseaseCode2", DiseaseCode2);
                                        maction.Set("DiseaseCode3", DiseaseCode3);
                                        // The seedling row is written before its case links, as in
                                        // the other branches.
                                        maction.Insert();
                                        //插入病人到关系表
                                        string casessql = $@"select b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode,COUNT(1)alcount 
from report_absencedetail a inner join Report_Student_Absence b on a.AbsenceCode=b.AbsenceCode
where  (a.DiseaseCode='{SqlText(DiseaseCode)}' or a.DiseaseCode='{SqlText(DiseaseCode2)}' or a.DiseaseCode='{SqlText(DiseaseCode3)}') 
and DATEDIFF(DAY,AbsenceDate,GETDATE())<={StandardDay}-1 and Casenature='新发' and SchoolCode='{SqlText(SchoolCode)}'and Grade='{SqlText(Grade)}' and Class='{SqlText(Class)}' --在这区间内最近的几天
group by b.AbsenceCode,SchoolCode,AbsenceDate,Grade,Class,OtherGrade,Gender,StudentName,Age,Casenature,CaseStatus,Remark,AbsenceNumber,Disease,OtherDisease,Symptom,OtherSymptom,Hurt,OtherHurt,Degree,ReprotCode,CreateDate,CreateUserCode,ModifyDate,ModifyUserCode
having COUNT(1)=2";
                                        // The linked two-code cases come from this class only,
                                        // over DATEDIFF 0 to StandardDay-1.
                                        maction.ResetTable(casessql);
                                        // The link query covers the whole window for this class,
                                        // with exactly two matching rows per record.
                                        var result2 = maction.Select() ?? new CYQ.Data.Table.MDataTable();
                                        foreach (var item2 in result2.Rows)
                                        {
                                            // Each returned record becomes one row in
                                            // report_seedlingcases under this seedling's code.
                                            maction.ResetTable("report_seedlingcases");
                                            maction.Set("SeedlingCasesCode", Guid.NewGuid().ToString());
                                            maction.Set("SeedlingCode", SeedlingCode);//苗头编码
                                            maction.Set("AbsenceCode", item2.Get<string>("AbsenceCode", ""));//缺勤编码
                                            maction.Set("SchoolCode", item2.Get<string>("SchoolCode", ""));//学校编码
                                            maction.Set("AbsenceDate", item2.Get<string>("AbsenceDate", ""));//缺勤日期
                                            maction.Set("Grade", item2.Get<string>("Grade", ""));//年级
                                            maction.Set("Class", item2.Get<string>("Class", ""));//班级
                                            maction.Set("OtherGrade", item2.Get<string>("OtherGrade", ""));//其他年级
                                            maction.Set("Gender", item2.Get<string>("Gender", ""));//性别
                                            maction.Set("StudentName", item2.Get<string>("StudentName", ""));//学生姓名
                                            maction.Set("Age", item2.Get<string>("Age", ""));//年龄
                                            maction.Set("Casenature", item2.Get<string>("Casenature", ""));//病例属性
                                            maction.Set("CaseStatus", item2.Get<string>("CaseStatus", ""));//病例状态
                                            maction.Set("Remark", item2.Get<string>("Remark", ""));//备注
                                            maction.Set("AbsenceNumber", item2.Get<string>("AbsenceNumber", ""));//缺勤人数
                                            maction.Set("Disease", item2.Get<string>("Disease", ""));//疾病
                                            // The renamed target column OrthrDisease, and the two
                                            // that follow, keep the same mapping from their Other
                                            // source columns.
                                            maction.Set("OrthrDisease", item2.Get<string>("OtherDisease", ""));//其他疾病
                                            maction.Set("Symptom", item2.Get<string>("Symptom", ""));//症状
                                            maction.Set("OrtherSymptom", item2.Get<string>("OtherSymptom", ""));//其他症状
                                            maction.Set("Hurt", item2.Get<string>("Hurt", ""));//伤害
                                            maction.Set("OrtherHurt", item2.Get<string>("OtherHurt", ""));//其他伤害
                                            maction.Set("Degree", item2.Get<string>("Degree", ""));//程度
                                            maction.Set("ReprotCode", item2.Get<string>("ReprotCode", ""));//上报编码
                                            maction.Set("CreateDate", item2.Get<string>("CreateDate", ""));//创建日期
                                            maction.Set("CreateUserCode", item2.Get<string>("CreateUserCode", ""));//创建人编码
                                            maction.Set("ModifyDate", item2.Get<string>("ModifyDate", ""));//修改日期
                                            maction.Set("ModifyUserCode", item2.Get<string>("ModifyUserCode", ""));//修改人编码

                                            // After the last link row, the loop moves to the next
                                            // class that met the threshold.
                                            maction.Insert();
                                        }
                                    }
                                }


                            }
                            #endregion
                        }

                    }
                }
            }

        }

    }
}
