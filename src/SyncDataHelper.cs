/*
 * Keeps a local school, class and student store in step with the JK platform, and pushes local
 * absence records back to it. GetJKBasicsAndUpdateYQZBBasic reads organisations, classes and
 * in-school children over the JK read connection. It then updates, inserts or deletes the matching
 * report_school, report_schoolclass, report_student and report_yqzb_other rows; the last table
 * links each local studentcode to a JK ChildID. SendJKBasicAbsenceData writes yesterday's new
 * absences to TBQQ_ChildAbsence over the JK send connection, then re-sends recent edits as
 * updates, attaching the disease tree built by GetSchoolDiseaseInfos. Each sync method guards
 * itself with its own status column on the report_JKService_Config row for Platform 'JKPlatform':
 * it runs only when that column reads 0, sets it to 1 while working and writes 0 back at the end.
 */
using Adf.Core.Db;
using Adf.Core.Util;
using CompanyServer.CustomModel;
using CYQ.Data;
using CYQ.Data.Cache;
using CYQ.Data.Table;
using CYQ.Data.Tool;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CompanyServer
{
	/// <summary>
	/// A single shared instance, created once by the static constructor and reached through
	/// Instance; the private constructor blocks any other instance, and all state apart from the
	/// cache field is static.
	/// </summary>
	public class SyncDataHelper
	{
		/// <summary>
		/// The process-wide CYQ cache instance, which SendJKBasicAbsenceData empties before it
		/// reads any absences.
		/// </summary>
		public CacheManage cache = CacheManage.Instance;

		/// <summary>
		/// Connection string for reading JK organisations, classes and children, loaded once from
		/// the JKGetConnection entry.
		/// </summary>
		private static readonly string jkGetConnection;

		/// <summary>
		/// Connection string for writing absences into TBQQ_ChildAbsence, loaded once from the
		/// JKSendConnection entry.
		/// </summary>
		private static readonly string jkSendConnection;

		private static readonly SyncDataHelper instance;

		/// <summary>
		/// Folder passed to every LogHelper.WriteLog call: the application startup folder plus a
		/// log subfolder, ending in a backslash.
		/// </summary>
		private static string logpath;
		/// <summary>
		/// Local schools filtered by the county, nature and type values written into the query. The
		/// {0} is appended after those filters, so a caller passes either empty text or a clause
		/// that starts with AND, as the per-org lookup does with SchoolId.
		/// </summary>
		private const string BasicSqlForYQZB = " SELECT   * FROM   report_school WHERE  report_school.CountyName='黄浦区' AND  SchoolNature='公立' AND SchoolTypeName='幼儿园' {0}  ";
        /// <summary>
        /// Every JK organisation not flagged as deleted; each row drives one pass of the sync loop.
        /// </summary>
        private const string BasicSqlForJKOrg = " SELECT  * from  JK_OrgInfo WHERE  JK_OrgInfo.IsDeleted=0";
		/// <summary>
		/// Children of one JK school, joined to their organisation on OrgID, AreaID and AreaName.
		/// {0} is the SchoolID, {1} the IsDeleted value required on both org and child, and {2} the
		/// child status; the sync passes 0 and the in-school status text.
		/// </summary>
		private const string BasicSqlForJKChildren = @" SELECT
	                                                * 
                                                FROM
	                                                (
	                                                SELECT
		                                                JK_OrgInfo.SchoolID,
		                                                JK_OrgInfo.SchoolName,
		                                                JK_ChildInfo.* 
	                                                FROM
		                                                JK_OrgInfo
		                                                JOIN JK_ChildInfo ON JK_OrgInfo.OrgID = JK_ChildInfo.OrgID 
		                                                AND JK_OrgInfo.AreaID = JK_ChildInfo.AreaID 
		                                                AND JK_OrgInfo.AreaName= JK_ChildInfo.AreaName 
	                                                WHERE
		                                                JK_OrgInfo.SchoolID= '{0}' 
		                                                AND JK_OrgInfo.IsDeleted= {1} 
	                                                AND JK_ChildInfo.IsDeleted={1} 
                                                    AND JK_ChildInfo.Status='{2}'
	                                                ) TEMP";

		/// <summary>
		/// Local students of one school ({0} is schoolcode) that have an id card, IsValid=1 and a
		/// report_yqzb_other row. Each comes back with that row's OtherUserId and the school's
		/// SchoolId, so it can be matched to a JK child by ChildID and SchoolID. A student without
		/// a link row is not returned, so the sync never updates or deletes it.
		/// </summary>
		private const string BasicSqlForQQStudent = @"SELECT
	                                            studentTemp.*,
	                                            report_yqzb_other.OtherUserId 
                                            FROM
	                                            (
	                                            SELECT  report_student.studentcode  studentcode,
		                                            report_student.createdate  createdate,
		                                             report_student.schoolcode  schoolcode,
													report_school.SchoolId SchoolID
	                                            FROM
		                                            report_student
		                                            JOIN report_school ON report_student.SchoolCode = report_school.schoolcode 
	                                            WHERE
		                                            report_school.CountyName= '黄浦区' 
		                                            AND SchoolNature = '公立' 
		                                            AND SchoolTypeName = '幼儿园' 
		                                            AND  report_student.idcard!= '' 
	                                                AND report_school.schoolcode='{0}'
                                                     AND report_student.IsValid=1
	                                            ) studentTemp
	                                            JOIN report_yqzb_other ON studentTemp.studentcode= report_yqzb_other.YQZBStudentCode ";

		/// <summary>
		/// Absences whose CreateDate falls on the day in {0}, given as yyyy-MM-dd; CONVERT style 23
		/// yields that same form, so the two compare as text. Only absences of the filtered schools
		/// whose id card matches a local student with a link row are returned, each carrying the
		/// linked OtherUserId.
		/// </summary>
		private const string BasicSendJKAbsenceSql = @"
                                            SELECT
	                                            report_student_absence.*,
	                                            report_yqzb_other.OtherUserId 
                                            FROM
	                                            report_student_absence
	                                            JOIN ( SELECT * FROM report_school WHERE report_school.CountyName= '黄浦区' AND SchoolNature = '公立' AND SchoolTypeName = '幼儿园' ) school ON report_student_absence.SchoolCode= school.SchoolCode 
	                                            AND CONVERT(VARCHAR(32),report_student_absence.CreateDate,23) ='{0}'
	                                            JOIN report_student ON report_student_absence.IdCard= report_student.idcard
	                                            JOIN report_yqzb_other ON report_yqzb_other.YQZBStudentCode= report_student.studentcode
                                            ";

		/// <summary>
		/// Same joins as above, but it selects absences modified on the day in {0} whose
		/// AbsenceDate is the day in {1} or in {2}; the caller passes yesterday, two days ago and
		/// three days ago.
		/// </summary>
		private const string BasicSendJKAbsenceSqlTwoDayAgo = @"
                                            SELECT
	                                            report_student_absence.*,
	                                            report_yqzb_other.OtherUserId 
                                            FROM
	                                            report_student_absence
	                                            JOIN ( SELECT * FROM report_school WHERE report_school.CountyName= '黄浦区' AND SchoolNature = '公立' AND SchoolTypeName = '幼儿园' ) school ON report_student_absence.SchoolCode= school.SchoolCode 
	                                            AND CONVERT(VARCHAR(32),report_student_absence.ModifyDate,23) ='{0}'
	                                            JOIN report_student ON report_student_absence.IdCard= report_student.idcard
	                                            JOIN report_yqzb_other ON report_yqzb_other.YQZBStudentCode= report_student.studentcode
                                                WHERE CONVERT(VARCHAR(32),report_student_absence.AbsenceDate,23)='{1}' OR CONVERT(VARCHAR(32),report_student_absence.AbsenceDate,23)='{2}'
                                            ";

		/// <summary>
		/// Class name and boy and girl counts for one JK school, where {0} is its SchoolID.
		/// </summary>
		private const string BasicClassInfoForJKSql = "SELECT  JK_ClassInfo.ClassName,JK_ClassInfo.Boy,JK_ClassInfo.Girl FROM  JK_ClassInfo WHERE  JK_ClassInfo.SchoolID='{0}'";

		/// <summary>
		/// Local classes of one school by SchoolCode ({0}); they are matched to JK classes by name
		/// only.
		/// </summary>
		private const string BasicClassInfoForYQZBSql = "SELECT  *FROM  report_schoolclass WHERE  report_schoolclass.SchoolCode ='{0}' ";

        /// <summary>
        /// Disease details of one absence ({0} is AbsenceCode). Each detail's type is the secondary
        /// level and that type's parent is the primary level. The inner joins drop any detail whose
        /// type is missing or has no parent type row.
        /// </summary>
        private const string DiseaseInfosForYQZBSql = @"  
                                                SELECT   report_absencedetail.AbsenceCode
                                                ,report_absencedetail.DiseaseName  
                                                ,report_absencedetail.OtherDiseaseName 
                                                ,report_diseasetype.DiseaseTypeCode SecondaryDiseaseCode
                                                ,report_diseasetype.DiseaseTypeName SecondaryDiseaseName
                                                ,diseaseroot.DiseaseTypeCode PrimaryDiseaseCode
                                                ,diseaseroot.DiseaseTypeName PrimaryDiseaseName
                                                FROM    report_absencedetail 
                                                 JOIN report_diseasetype on report_absencedetail.DiseaseTypeCode=report_diseasetype.DiseaseTypeCode AND report_absencedetail.AbsenceCode='{0}'
                                                 JOIN report_diseasetype diseaseroot  ON diseaseroot.DiseaseTypeCode =report_diseasetype.ParentCode   
                                                ";
		/// <summary>
		/// Runs once before first use. A missing connection-string entry makes the
		/// ConnectionStrings lookup return null, so reading ConnectionString throws and the type
		/// fails to initialise.
		/// </summary>
		static SyncDataHelper()
		{
			jkGetConnection = System.Configuration.ConfigurationManager.ConnectionStrings["JKGetConnection"].ConnectionString;
			jkSendConnection = System.Configuration.ConfigurationManager.ConnectionStrings["JKSendConnection"].ConnectionString;
			instance = new SyncDataHelper();
			SyncDataHelper.logpath = System.Windows.Forms.Application.StartupPath + "\\log\\";
		}


		public static SyncDataHelper Instance
		{
			get
			{
				return SyncDataHelper.instance;
			}
		}

		private SyncDataHelper()
		{
		}

		/// <summary>
		/// Doubles each single quote so a value can sit inside a quoted SQL literal; a'b becomes
		/// a''b. Null becomes empty text, and any other object is turned into text with ToString
		/// first.
		/// </summary>
		private static string EscapeSql(object value)
		{
			return value == null ? "" : value.ToString().Replace("'", "''");
		}

		/// <summary>
		/// 获取JK平台学校、班级、幼儿基础数据，处理新增、更新、删除
		/// </summary>
		public void GetJKBasicsAndUpdateYQZBBasic(string yqzbConn)
		{
			// The one JK read action serves the org query, then through ResetTable each school's
			// class and child queries, so its SQL text changes on every pass. Nothing happens when
			// JK returns no orgs.
			using (MAction jkAction = new MAction(SyncDataHelper.BasicSqlForJKOrg,jkGetConnection))
			{
			        MDataTable jkOrgs = jkAction.Select();
                    if (jkOrgs != null && jkOrgs.Rows.Count > 0)
                    {
                        // Run guard: the sync goes ahead only when GetDataStatus reads 0, and a
                        // missing value counts as 0. It is set to 1 and committed before any
                        // school is touched, so an overlapping call sees 1 and does nothing. If
                        // that write fails, the method logs and returns with no data changed.
                        MDataRow config = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
                        if (config != null && config.Get<string>("GetDataStatus", "0") == "0")
                        {
                            MDataTable jkChildInfos = new MDataTable();
                            using (MAction configAction = new MAction("report_JKService_Config", yqzbConn))
                            {
                                config.Set("GetDataStatus", 1);
                                configAction.BeginTransation();
                                configAction.Data.LoadFrom(config);
                                if (!configAction.Update(" Platform='JKPlatform' "))
                                {
                                    LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", logpath);
                                    configAction.RollBack();
                                    configAction.EndTransation();
                                    return;
                                }
                                configAction.EndTransation();

                                // For each JK org: rename and update the local school, update or
                                // insert its classes, then update, insert or delete its students.
                                // A new report_school action is made for every org.
                                foreach (MDataRow row in jkOrgs.Rows)
                                {
                                    using (MAction yqzbMAction = new MAction("report_school", yqzbConn))
                                    {
                                        // An org with no local school is passed over, so no
                                        // class or student is written under an empty school code.
                                        MDataRow school = DbService.GetOne(string.Format(SyncDataHelper.BasicSqlForYQZB, " AND report_school.SchoolId='" + EscapeSql(row["SchoolID"]) + "'"), "", "", false);
                                        if (school == null) continue;
                                        try
                                        {
                                            // New school name = city and county from the local row
                                            // (or the literal defaults when absent), followed by
                                            // the JK OrgName and AreaName. For example, prefix P,
                                            // org A and area B give PAB.
                                            string namePrefix = school.Get<string>("CityName", "上海市") + school.Get<string>("CountyName", "黄浦区");
                                            school.Set("SchoolName", namePrefix + row["OrgName"] + row["AreaName"]);
                                            school.Set("ModifyDate", DateTime.Now);
                                            yqzbMAction.BeginTransation();
                                            yqzbMAction.Data.LoadFrom(school);
                                            // The update is keyed by the JK SchoolID held in the
                                            // local SchoolId column. A failed update is rolled
                                            // back without a log entry, and the class sync still
                                            // runs.
                                            if (!yqzbMAction.Update(" SchoolId='" + EscapeSql(row["SchoolID"]) + "' "))
                                            {
                                                yqzbMAction.RollBack();
                                            }
                                            yqzbMAction.EndTransation();
                                            // JK classes of this school; a null result becomes an
                                            // empty table, so the lists below are empty rather
                                            // than failing.
                                            jkAction.ResetTable(string.Format(SyncDataHelper.BasicClassInfoForJKSql, EscapeSql(row["SchoolID"])));
                                            MDataTable jkClasses = jkAction.Select() ?? new MDataTable();
                                            List<MDataRow> jkClassInfosRow = jkClasses.Rows.ToList<MDataRow>();
                                            MDataTable yqzbClasses = DbService.GetTable(string.Format(SyncDataHelper.BasicClassInfoForYQZBSql, EscapeSql(school.Get<string>("SchoolCode", ""))), 0, "", "", false) ?? new MDataTable();
                                            List<MDataRow> yqzbClassInfosRow = yqzbClasses.Rows.ToList<MDataRow>();
                                            // JK classes whose name already exists locally for
                                            // this school. With JK classes A, B and C and local
                                            // classes A and B, A and B are updated and C is
                                            // inserted below; a local class missing from JK is
                                            // left as it is.
                                            IEnumerable<MDataRow> classesToUpdate = from o in jkClassInfosRow
                                                                               where yqzbClassInfosRow.Any((MDataRow g) => g.Get<string>("SchoolClassName", "") == o.Get<string>("ClassName", ""))
                                                                               select o;
                                            // Switches the action to the class table; each Set
                                            // below stages a column value for the next Update or
                                            // Insert.
                                            yqzbMAction.ResetTable("report_schoolclass");
                                            foreach (MDataRow jkClass in classesToUpdate)
                                            {
                                                yqzbMAction.BeginTransation();
                                                yqzbMAction.Set("SchoolCode", school.Get<string>("SchoolCode", ""));
                                                yqzbMAction.Set("SchoolClassName", jkClass.Get<string>("ClassName", ""));
                                                yqzbMAction.Set("FemaleNumber", jkClass.Get<string>("Girl", "0"));
                                                yqzbMAction.Set("MaleNumber", jkClass.Get<string>("Boy", "0"));
                                                // Matches on class name and school code together, so
                                                // same-named classes in other schools are untouched.
                                                // Each class update runs in its own transaction.
                                                if (!yqzbMAction.Update(" report_schoolclass.SchoolClassName='" + EscapeSql(jkClass.Get<string>("ClassName", "")) + "'  and  report_schoolclass.SchoolCode='" + EscapeSql(school.Get<string>("SchoolCode", "")) + "' "))
                                                {
                                                    LogHelper.WriteLog("更新学校班级数据:失败" + school.Get<string>("SchoolCode", ""), logpath);
                                                    yqzbMAction.RollBack();
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                            // Every JK class not matched by name. The lazy query
                                            // above is re-run for each Contains and gives the same
                                            // rows, because neither list changes here.
                                            IEnumerable<MDataRow> classesToAdd = from d in jkClassInfosRow
                                                                                where !classesToUpdate.Contains(d)
                                                                                select d;
                                            foreach (MDataRow jkClass in classesToAdd)
                                            {
                                                yqzbMAction.BeginTransation();
                                                // A new class gets a fresh GUID as its code.
                                                yqzbMAction.Set("SchoolClassCode", Guid.NewGuid().ToString());
                                                yqzbMAction.Set("SchoolCode", school.Get<string>("SchoolCode", ""));
                                                yqzbMAction.Set("SchoolClassName", jkClass.Get<string>("ClassName", ""));
                                                yqzbMAction.Set("FemaleNumber", jkClass.Get<string>("Girl", "0"));
                                                yqzbMAction.Set("MaleNumber", jkClass.Get<string>("Boy", "0"));
                                                if (!yqzbMAction.Insert(InsertOp.None))
                                                {
                                                    LogHelper.WriteLog("新增学校班级数据:失败" + school.Get<string>("SchoolCode", ""), logpath);
                                                    yqzbMAction.RollBack();
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogHelper.WriteLog("更新学校基本数据:" + ex.Message, logpath);
                                            yqzbMAction.EndTransation();
                                        }
                                        // In-school JK children of this org, fetched through the
                                        // same JK action.
                                        jkAction.ResetTable(string.Format(SyncDataHelper.BasicSqlForJKChildren, EscapeSql(row["SchoolID"]), 0, "在园"));
                                        jkChildInfos = jkAction.Select();
                                        List<MDataRow> childList = jkChildInfos.Rows.ToList<MDataRow>();
                                        // Locally linked students of the same school, each
                                        // carrying the JK ChildID in OtherUserId and the JK
                                        // SchoolID.
                                        MDataTable linkedStudents = DbService.GetTable(string.Format(SyncDataHelper.BasicSqlForQQStudent, EscapeSql(school.Get<string>("SchoolCode", ""))), 0, "", "", false) ?? new MDataTable();
                                        List<MDataRow> QQChildrenList = linkedStudents.Rows.ToList<MDataRow>();

                                        // A JK child goes to the update list only when exactly one
                                        // linked student has its ChildID and SchoolID. A child
                                        // with no match, or with two or more, falls into listAdd
                                        // and is inserted as a new student.
                                        IEnumerable<MDataRow> listUpdate = from o in childList
                                                                           where QQChildrenList.Count((MDataRow g) => g.Get<string>("OtherUserId", "") == o.Get<string>("ChildID", "") && g.Get<string>("SchoolID", "") == o.Get<string>("SchoolID", "")) == 1
                                                                           select o;
                                        IEnumerable<MDataRow> listAdd = from d in childList
                                                                        where !listUpdate.Contains(d)
                                                                        select d;
                                        // Walks the linked students, not the JK children. Each one
                                        // found in listUpdate has its fields overwritten from JK;
                                        // one with no such child is only logged here and is
                                        // handled by the delete step further down.
                                        foreach (MDataRow mDatas in QQChildrenList)
                                        {
                                            yqzbMAction.ResetTable("report_student");
                                            yqzbMAction.BeginTransation();
                                            MDataRow jkChildInfosRow = listUpdate.FirstOrDefault((MDataRow o) => o.Get<string>("ChildID", "") == mDatas.Get<string>("OtherUserId", "") && o.Get<string>("SchoolID", "") == mDatas.Get<string>("SchoolID", ""));
                                            if (jkChildInfosRow == null)
                                            {
                                                LogHelper.WriteLog("OtherUserId:" + mDatas.Get<string>("OtherUserId", "") + "|schoolcode:" + school.Get<string>("SchoolCode", "") + "|SchoolID:" + row["SchoolID"], logpath);
                                                yqzbMAction.EndTransation();
                                            }
                                            else
                                            {
                                                // Copies the JK child's name, id card, grade, class,
                                                // gender and creation time onto the staged student
                                                // values.
                                                yqzbMAction.Set("studentName", jkChildInfosRow.Get<string>("ChildName", ""));
                                                yqzbMAction.Set("idcard", jkChildInfosRow.Get<string>("IDCode", ""));
                                                yqzbMAction.Set("grade", jkChildInfosRow.Get<string>("Grade", ""));
                                                yqzbMAction.Set("class", jkChildInfosRow.Get<string>("Class", ""));
                                                yqzbMAction.Set("gender", jkChildInfosRow.Get<string>("Gender", ""));
                                                yqzbMAction.Set("createdate", jkChildInfosRow.Get<string>("CreateTime", ""));
                                                string birthday = jkChildInfosRow.Get<string>("Birthday", "");
                                                if (DateTime.TryParse(birthday, out DateTime dateTime))
                                                {
                                                    // Age = year difference, plus 1 when the current
                                                    // month is at or past the birth month. Born 2019-03
                                                    // and run in 2024-05 gives 5 + 1 = 6. Run in
                                                    // 2024-02, it gives 5. An empty or unparsable
                                                    // birthday leaves the age as it is.
                                                    int age = DateTime.Now.Year - dateTime.Year;
                                                    int months = DateTime.Now.Month - dateTime.Month;
                                                    if (months >= 0)
                                                    {
                                                        age++;
                                                    }
                                                    yqzbMAction.Set("age", age);
                                                }
                                                yqzbMAction.Set("modifydate", jkChildInfosRow.Get<string>("UpdateTime", ""));
                                                yqzbMAction.Data.LoadFrom(mDatas);
                                                // The update is keyed by the linked row's local
                                                // studentcode. A failure is logged and rolled back,
                                                // and the loop moves on to the next student.
                                                if (!yqzbMAction.Update(" studentcode='" + EscapeSql(mDatas.Get<string>("studentcode", "")) + "' "))
                                                {
                                                    LogHelper.WriteLog("更新学生基本数据:" + mDatas.Get<string>("studentcode", "") + "失败!", logpath);
                                                    yqzbMAction.RollBack();
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                        }
                                        // Local school code used by every counting query in the
                                        // insert loop.
                                        string yqzbSchoolCode = school.Get<string>("schoolcode", "");
                                        // Each new JK child becomes a local student with a fresh
                                        // GUID studentcode and admin as its creator.
                                        foreach (MDataRow mDatas in listAdd)
                                        {
                                            string studentcode = Guid.NewGuid().ToString();
                                            yqzbMAction.ResetTable("report_student");
                                            yqzbMAction.Set("studentcode", studentcode);
                                            yqzbMAction.Set("schoolcode", school.Get<string>("schoolcode", ""));
                                            yqzbMAction.Set("studentName", mDatas.Get<string>("ChildName", ""));
                                            yqzbMAction.Set("idcard", mDatas.Get<string>("IDCode", ""));
                                            yqzbMAction.Set("grade", mDatas.Get<string>("Grade", ""));
                                            yqzbMAction.Set("class", mDatas.Get<string>("Class", ""));
                                            yqzbMAction.Set("gender", mDatas.Get<string>("Gender", ""));
                                            yqzbMAction.Set("createdate", mDatas.Get<string>("CreateTime", ""));
                                            yqzbMAction.Set("createusercode", "admin");
                                            yqzbMAction.Set("modifydate", mDatas.Get<string>("UpdateTime", ""));
                                            string birthday = mDatas.Get<string>("Birthday", "");
                                            // Same age rule as in the update loop above.
                                            if (DateTime.TryParse(birthday, out DateTime dateTime))
                                            {
                                                int age = DateTime.Now.Year - dateTime.Year;
                                                int months = DateTime.Now.Month - dateTime.Month;
                                                if (months >= 0)
                                                {
                                                    age++;
                                                }
                                                yqzbMAction.Set("age", age);
                                            }
                                            // School totals are computed before the insert, so
                                            // each count adds 1 for the student about to be
                                            // written. With 40 students already stored the total
                                            // becomes 41; with 12 stored girls, a new girl gives
                                            // femalenumber 13.
                                            string gender = mDatas.Get<string>("Gender", "");
                                            string sql = "select count(*) as studentpeoples from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true);
                                            // An empty row with the report_school columns; it
                                            // carries only the totals set below.
                                            MDataRow schoolTotals = new MDataRow(DBTool.GetColumns("report_school"));
                                            int value = DbService.GetOne(sql, "", "", false).Get<int>("studentpeoples", 0) + 1;
                                            schoolTotals.Set("studentpeoples", value);
                                            sql = "select count(*) as num from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " and gender=" + DbService.SetQuotesValue(gender, true);
                                            int genderCount = DbService.GetOne(sql, "", "", false).Get<int>("num", 0) + 1;
                                            // Only the two gender values tested here update a
                                            // gender total; any other value leaves both totals
                                            // untouched.
                                            if (gender == "女")
                                            {
                                                schoolTotals.Set("femalenumber", genderCount);
                                            }
                                            if (gender == "男")
                                            {
                                                schoolTotals.Set("malenumber", genderCount);
                                            }
                                            // Counts the distinct grade and class values among
                                            // students already stored for the school; the new
                                            // student's row is not yet in the table.
                                            int gradeCount = DbService.GetTable("select grade from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " group by grade", 0, "", "", false).Rows.Count;
                                            schoolTotals.Set("GradeNumber", gradeCount);
                                            int classCount = DbService.GetTable("select class from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " group by class", 0, "", "", false).Rows.Count;
                                            schoolTotals.Set("ClassNumber", classCount);
                                            try
                                            {
                                                yqzbMAction.BeginTransation();
                                                // The student insert, the school total update and
                                                // the link insert run in one transaction, which is
                                                // ended whether or not the insert succeeds.
                                                if (yqzbMAction.Insert(InsertOp.None))
                                                {
                                                    // Runs only after the student insert succeeded. It
                                                    // writes the totals to the school row by schoolcode,
                                                    // then adds the link row tying the new studentcode
                                                    // to the JK ChildID. A failed link insert rolls back
                                                    // the whole transaction, student included.
                                                    yqzbMAction.ResetTable("report_school");
                                                    string sql2 = "schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true);
                                                    yqzbMAction.Data.LoadFrom(schoolTotals);
                                                    yqzbMAction.Update(sql2);
                                                    yqzbMAction.ResetTable("report_yqzb_other");
                                                    yqzbMAction.Set("YQZBStudentCode", studentcode);
                                                    yqzbMAction.Set("OtherUserId", mDatas.Get<string>("ChildID", ""));
                                                    if (!yqzbMAction.Insert())
                                                    {
                                                        LogHelper.WriteLog("新增学生ID关联表错误:" + studentcode + "|" + mDatas.Get<string>("ChildID", ""), logpath);
                                                        yqzbMAction.RollBack();
                                                    }
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                            catch (Exception)
                                            {
                                                yqzbMAction.RollBack();
                                                LogHelper.WriteLog("定时更新基础数据->插入新增的学生信息:" + studentcode + "失败", logpath);
                                            }
                                        }

                                        // Linked students that still match an in-school JK child
                                        // by ChildID and SchoolID.
                                        List<MDataRow> studentsInJk = (from o in QQChildrenList
                                                               where childList.Any((MDataRow g) => g.Get<string>("ChildID", "") == o.Get<string>("OtherUserId", "") && g.Get<string>("SchoolID", "") == o.Get<string>("SchoolID", ""))
                                                               select o).ToList();
                                        // The remaining linked students are those whose JK child
                                        // is absent from the in-school list; each is removed
                                        // locally together with its link row.
                                        List<MDataRow> studentsGone = (from o in QQChildrenList
                                                                where !studentsInJk.Contains(o)
                                                                select o).ToList();

                                        if (studentsGone != null && studentsGone.Count() > 0)
                                        {
                                            foreach (MDataRow gone in studentsGone)
                                            {
                                                try
                                                {
                                                    string condition = " studentcode=" + DbService.SetQuotesValue(gone.Get<string>("studentcode", ""), true);
                                                    // The student is looked up again by studentcode, so
                                                    // the totals come from that student's own school and
                                                    // gender. The school row written below holds only
                                                    // those totals.
                                                    MDataRow student = DbService.GetOne("report_student", condition, "", false);
                                                    // Nothing is changed when the student row can no
                                                    // longer be found by its studentcode.
                                                    if (student == null)
                                                    {
                                                        LogHelper.WriteLog("更新基础信息失败:" + condition + " 不存在", logpath);
                                                    }
                                                    else
                                                    {
                                                        string schoolcode = student.Get<string>("schoolcode", "");
                                                        string gender = student.Get<string>("gender", "");
                                                        string sql = "select count(*) as studentpeoples from report_student where schoolcode=" + DbService.SetQuotesValue(schoolcode, true);
                                                        MDataRow schoolTotals = new MDataRow(DBTool.GetColumns("report_school"));
                                                        // Totals drop by 1 for the student being removed, so
                                                        // 41 stored gives 40. A result below 0 happens only
                                                        // when the count is 0; then nothing is deleted. The
                                                        // gender count is checked the same way.
                                                        int value = DbService.GetOne(sql, "", "", false).Get<int>("studentpeoples", 0) - 1;
                                                        if (value < 0)
                                                        {
                                                            LogHelper.WriteLog(schoolcode + "人员数量为空，无法继续删除", logpath);
                                                        }
                                                        else
                                                        {
                                                            schoolTotals.Set("studentpeoples", value);
                                                            sql = "select count(*) as num from report_student where schoolcode=" + DbService.SetQuotesValue(schoolcode, true) + " and gender=" + DbService.SetQuotesValue(gender, true);
                                                            int genderCount = DbService.GetOne(sql, "", "", false).Get<int>("num", 0) - 1;
                                                            if (genderCount < 0)
                                                            {
                                                                LogHelper.WriteLog(schoolcode + " |" + gender + "人员数量为空，无法继续删除", logpath);
                                                            }
                                                            else
                                                            {
                                                                if (gender.Equals("女"))
                                                                {
                                                                    schoolTotals.Set("femalenumber", genderCount);
                                                                }
                                                                if (gender.Equals("男"))
                                                                {
                                                                    schoolTotals.Set("malenumber", genderCount);
                                                                }
                                                                yqzbMAction.ResetTable("report_student");
                                                                // The totals update, the student delete and the link
                                                                // delete share one transaction; an exception rolls
                                                                // all three back.
                                                                yqzbMAction.BeginTransation();
                                                                try
                                                                {
                                                                    yqzbMAction.ResetTable("report_school");
                                                                    condition = "schoolcode=" + DbService.SetQuotesValue(schoolcode, true);
                                                                    yqzbMAction.Data.LoadFrom(schoolTotals);
                                                                    yqzbMAction.Update(condition);
                                                                    yqzbMAction.ResetTable("report_student");
                                                                    condition = " studentcode=" + DbService.SetQuotesValue(gone.Get<string>("studentcode", ""), true);
                                                                    yqzbMAction.Data.LoadFrom(schoolTotals);
                                                                    yqzbMAction.Delete(condition);
                                                                    yqzbMAction.ResetTable("report_yqzb_other");
                                                                    string sql2 = " YQZBStudentCode=" + DbService.SetQuotesValue(gone.Get<string>("studentcode", ""), true);
                                                                    yqzbMAction.Delete(sql2);
                                                                    yqzbMAction.EndTransation();
                                                                }
                                                                catch (Exception ex2)
                                                                {
                                                                    LogHelper.WriteLog("更新基础信息失败+" + ex2.Message, logpath);
                                                                    yqzbMAction.RollBack();
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex3)
                                                {
                                                    // Catches failures of the lookup and counting
                                                    // queries, so one student's failure does not stop
                                                    // the loop over the others.
                                                    LogHelper.WriteLog("更新基础信息失败+" + ex3.Message, logpath);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Clears the run guard after every org is done so the next call
                                // can proceed; a failed write is logged and the method returns.
                                config.Set("GetDataStatus", 0);
                                configAction.BeginTransation();
                                configAction.Data.LoadFrom(config);
                                if (!configAction.Update(" Platform='JKPlatform' "))
                                {
                                    LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", logpath);
                                    configAction.RollBack();
                                    configAction.EndTransation();
                                    return;
                                }
                                configAction.EndTransation();
                            }
                        }
                    }
                }
		}

		/// <summary>
		/// 缺勤数据回传
		/// </summary>
		public void SendJKBasicAbsenceData(string yqzbConn)
		{
			// Two passes, each under the SendDataStatus guard: first insert the absences created
			// yesterday, then update those modified yesterday that are dated two or three days
			// back.
			this.cache.Clear();
			DateTime dateTime = DateTime.Now;
			// Yesterday as yyyy-MM-dd: a run at any time on day D selects rows whose CreateDate
			// falls on D-1.
			dateTime = dateTime.AddDays(-1.0);
			MDataTable createdAbsences = DbService.GetTable(string.Format(BasicSendJKAbsenceSql, dateTime.ToString("yyyy-MM-dd")), 0, "", "", false) ?? new MDataTable();
			List<MDataRow> absences = createdAbsences.Rows.ToList<MDataRow>();
			if (absences != null && absences.Count > 0)
			{
				MDataRow config = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
				// Runs only when SendDataStatus reads 0, setting it to 1 first so an overlapping
				// call skips. If that write fails, the method returns and the second pass is
				// skipped too.
				if (config != null && config.Get<string>("SendDataStatus", "0") == "0")
				{
					using (MAction configAction = new MAction("report_JKService_Config", yqzbConn))
					{
						config.Set("SendDataStatus", 1);
						configAction.BeginTransation();
						configAction.Data.LoadFrom(config);
						if (!configAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							configAction.RollBack();
							configAction.EndTransation();
							return;
						}
						configAction.EndTransation();
						// Writes go to the JK absence table over the send connection, one
						// transaction per absence.
						using (MAction jkAction = new MAction("TBQQ_ChildAbsence", jkSendConnection))
						{
							foreach (MDataRow absence in absences)
							{
								string absenceCode = absence.Get<string>("AbsenceCode", "");
								jkAction.ResetTable("TBQQ_ChildAbsence");
								jkAction.BeginTransation();
								// ChildID receives the JK id linked to the local student, not the
								// local student code.
								jkAction.Set("ChildID", absence.Get<string>("OtherUserId", ""));
								jkAction.Set("ChildName", absence.Get<string>("StudentName", ""));
								jkAction.Set("IDCode", absence.Get<string>("IdCard", ""));
								jkAction.Set("AbsenceNumber", absence.Get<string>("AbsenceNumber", ""));
								jkAction.Set("AbsenceDate", absence.Get<string>("AbsenceDate", ""));
								jkAction.Set("Casenature", absence.Get<string>("Casenature", ""));
								jkAction.Set("DisinfectionDate", absence.Get<string>("DisinfectionDate", ""));
								if (absence.Get<string>("isOlations", "") == "1")
								{
									jkAction.Set("isOlations", "是");
								}
								// Final isOlations value: the yes text when the local flag is 1,
								// empty otherwise.
								jkAction.Set("isOlations", (absence.Get<string>("isOlations", "") == "1") ? "是" : "");
								jkAction.Set("Visitinghospital", absence.Get<string>("Visitinghospital", ""));
								jkAction.Set("VisitingDate", absence.Get<string>("VisitingDate", ""));
								jkAction.Set("Injuredlocation", absence.Get<string>("Injuredlocation", ""));
								jkAction.Set("Remark", absence.Get<string>("Remark", ""));
								jkAction.Set("DisposalContent", absence.Get<string>("DisposalContent", ""));
									// Disease info is attached only when the absence has a code.
									// Each of the four columns is filled only when
									// GetSchoolDiseaseInfos returns a primary group under the
									// matching key. The column then holds that group serialised to
									// JSON, with its secondary groups and detail names.
									if (!string.IsNullOrEmpty(absenceCode))
									{
										Dictionary<string, object> schoolDiseaseInfos = GetSchoolDiseaseInfos(absenceCode);
										if (schoolDiseaseInfos.ContainsKey("jbxx"))
										{
										    jkAction.Set("Disease", JsonConvert.SerializeObject(schoolDiseaseInfos["jbxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("zzxx"))
										{
										    jkAction.Set("Symptom", JsonConvert.SerializeObject(schoolDiseaseInfos["zzxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("shxx"))
										{
										    jkAction.Set("Hurt", JsonConvert.SerializeObject(schoolDiseaseInfos["shxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("shyy"))
										{
										    jkAction.Set("Reason", JsonConvert.SerializeObject(schoolDiseaseInfos["shyy"]));
										}
									}
								 jkAction.Set("ParentName", absence.Get<string>("ParentName", ""));
								jkAction.Set("ParentPhoneNumber", absence.Get<string>("ParentPhoneNumber", ""));
								jkAction.Set("CreateTime", absence.Get<string>("CreateDate", ""));
								jkAction.Set("UpdateTime", absence.Get<string>("ModifyDate", ""));
								// Every row is sent with IsDeleted set to 0.
								jkAction.Set("IsDeleted", 0);
								// Each absence is inserted as a new JK row. A failure is logged
								// with its AbsenceCode and rolled back, and the loop goes on.
								if (!jkAction.Insert())
								{
									LogHelper.WriteLog("回传缺勤数据插入失败:" + absence.Get<string>("AbsenceCode", ""), SyncDataHelper.logpath);
									jkAction.RollBack();
								}
								jkAction.EndTransation();
							}
						}
						// Clears the guard after the insert pass so the update pass below can take
						// it again.
						config.Set("SendDataStatus", 0);
						configAction.BeginTransation();
						configAction.Data.LoadFrom(config);
						if (!configAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							configAction.RollBack();
							configAction.EndTransation();
							return;
						}
						configAction.EndTransation();
					}
				}
			}
			// Run on day D, the second query takes absences modified on D-1 whose AbsenceDate is
			// D-2 or D-3.
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-1.0);
			string yesterday = dateTime.ToString("yyyy-MM-dd");
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-2.0);
			string twoDaysAgo = dateTime.ToString("yyyy-MM-dd");
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-3.0);
			MDataTable modifiedAbsences = DbService.GetTable(string.Format(BasicSendJKAbsenceSqlTwoDayAgo, yesterday, twoDaysAgo, dateTime.ToString("yyyy-MM-dd")), 0, "", "", false) ?? new MDataTable();
			if (modifiedAbsences != null && modifiedAbsences.Rows.Count > 0)
			{
				MDataRow config = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
				// The guard is read again and must be back at 0 for this pass to run.
				if (config != null && config.Get<string>("SendDataStatus", "0") == "0")
				{
					using (MAction configAction = new MAction("report_JKService_Config", yqzbConn))
					{
						config.Set("SendDataStatus", 1);
						configAction.BeginTransation();
						configAction.Data.LoadFrom(config);
						if (!configAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							configAction.RollBack();
							configAction.EndTransation();
							return;
						}
						configAction.EndTransation();
						using (MAction jkAction = new MAction("TBQQ_ChildAbsence", jkSendConnection))
						{
							foreach (MDataRow absence in modifiedAbsences.Rows)
							{
								string absenceCode = absence.Get<string>("AbsenceCode", "");
								jkAction.ResetTable("TBQQ_ChildAbsence");
								jkAction.BeginTransation();
								jkAction.Set("ChildID", absence.Get<string>("OtherUserId", ""));
								jkAction.Set("ChildName", absence.Get<string>("StudentName", ""));
								jkAction.Set("IDCode", absence.Get<string>("IdCard", ""));
								jkAction.Set("AbsenceNumber", absence.Get<string>("AbsenceNumber", ""));
								jkAction.Set("AbsenceDate", absence.Get<string>("AbsenceDate", ""));
								jkAction.Set("Casenature", absence.Get<string>("Casenature", ""));
								jkAction.Set("DisinfectionDate", absence.Get<string>("DisinfectionDate", ""));
								// isOlations is cleared first, so the yes text appears only when
								// the local flag is 1.
								jkAction.Set("isOlations", "");
								if (absence.Get<string>("isOlations", "") == "1")
								{
									jkAction.Set("isOlations", "是");
								}
								jkAction.Set("Visitinghospital", absence.Get<string>("Visitinghospital", ""));
								jkAction.Set("VisitingDate", absence.Get<string>("VisitingDate", ""));
								jkAction.Set("Injuredlocation", absence.Get<string>("Injuredlocation", ""));
								jkAction.Set("Remark", absence.Get<string>("Remark", ""));
								jkAction.Set("DisposalContent", absence.Get<string>("DisposalContent", ""));
                                if (!string.IsNullOrEmpty(absenceCode))
                                    {
                                        Dictionary<string, object> schoolDiseaseInfos = GetSchoolDiseaseInfos(absenceCode);
                                        if (schoolDiseaseInfos.ContainsKey("jbxx"))
                                        {
                                            jkAction.Set("Disease", JsonConvert.SerializeObject(schoolDiseaseInfos["jbxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("zzxx"))
                                        {
                                            jkAction.Set("Symptom", JsonConvert.SerializeObject(schoolDiseaseInfos["zzxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("shxx"))
                                        {
                                            jkAction.Set("Hurt", JsonConvert.SerializeObject(schoolDiseaseInfos["shxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("shyy"))
                                        {
                                            jkAction.Set("Reason", JsonConvert.SerializeObject(schoolDiseaseInfos["shyy"]));
                                        }
                                    }
								jkAction.Set("ParentName", absence.Get<string>("ParentName", ""));
								jkAction.Set("ParentPhoneNumber", absence.Get<string>("ParentPhoneNumber", ""));
								jkAction.Set("CreateTime", absence.Get<string>("CreateDate", ""));
								jkAction.Set("UpdateTime", absence.Get<string>("ModifyDate", ""));
								jkAction.Set("IsDeleted", 0);
								// Targets the JK row with the same ChildID whose AbsenceDate falls
								// on the same day as the local AbsenceDate. When the row has no
								// AbsenceDate, the default DateTime.Now makes it match today's
								// date.
								if (!jkAction.Update(" ChildID='" + EscapeSql(absence.Get<string>("OtherUserId", "")) + "' and   CONVERT(VARCHAR(32),AbsenceDate,23)='" + Convert.ToDateTime(absence.Get<DateTime>("AbsenceDate", DateTime.Now)).ToString("yyyy-MM-dd") + "' "))
								{
									LogHelper.WriteLog("回传缺勤数据更新失败:" + absence.Get<string>("AbsenceCode", ""), SyncDataHelper.logpath);
									jkAction.RollBack();
								}
								jkAction.EndTransation();
							}
						}
						// Clears the guard. In this pass the transaction is ended in both branches
						// and there is no early return.
						config.Set("SendDataStatus", 0);
						configAction.BeginTransation();
						configAction.Data.LoadFrom(config);
						if (!configAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							configAction.RollBack();
							configAction.EndTransation();
						}
						else
						{
						    configAction.EndTransation();
						}
					}
				}
			}
		}

        /// <summary>
        /// Builds a two-level tree for one absence: primary disease groups keyed by their code,
        /// each holding secondary groups, each holding detail names. An empty code or no detail
        /// rows gives an empty dictionary.
        /// </summary>
        public Dictionary<string, Object> GetSchoolDiseaseInfos(string absenceCode)
        {
            Dictionary<string, Object> model = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(absenceCode))
            {
                var schoolDiseaseInfos = DbService.GetTable(string.Format(DiseaseInfosForYQZBSql, EscapeSql(absenceCode)), 0, "", "", false) ?? new MDataTable();
                // Maps each result row to an AllDiseaseModel by column name.
                var schoolDiseaseInfoList = schoolDiseaseInfos.ToList<AllDiseaseModel>();

                // Groups by primary code and name together. Two groups that share a code but
                // differ in name would both reach model.Add with the same key, which throws
                // ArgumentException.
                var group = schoolDiseaseInfoList.GroupBy(o => new { PrimaryDiseaseCode = o.PrimaryDiseaseCode, PrimaryDiseaseName = o.PrimaryDiseaseName });
                var primaryDiseaseSchool = group.Select(o => new { o.Key.PrimaryDiseaseCode, o.Key.PrimaryDiseaseName });
                foreach (var item in primaryDiseaseSchool)
                {
                    PrimaryDiseaseModel one = new PrimaryDiseaseModel();
                    one.PrimaryDiseaseCode = item.PrimaryDiseaseCode;
                    one.PrimaryDiseaseName = item.PrimaryDiseaseName;
                    one.DiseaseData = new List<SecondaryDiseaseModel>();

                    // Secondary groups are taken only from rows under the current primary group.
                    var secondInfos = schoolDiseaseInfoList.Where(o => o.PrimaryDiseaseCode == item.PrimaryDiseaseCode && o.PrimaryDiseaseName == item.PrimaryDiseaseName);
                    var second = secondInfos.GroupBy(o => new { SecondaryDiseaseCode = o.SecondaryDiseaseCode, SecondaryDiseaseName = o.SecondaryDiseaseName }).Select(o => new { o.Key.SecondaryDiseaseCode, o.Key.SecondaryDiseaseName }).ToList();

                    foreach (var secondItem in second)
                    {
                        SecondaryDiseaseModel secondaryDiseaseModel = new SecondaryDiseaseModel();
                        secondaryDiseaseModel.SecondaryDiseaseCode = secondItem.SecondaryDiseaseCode;
                        secondaryDiseaseModel.SecondaryDiseaseName = secondItem.SecondaryDiseaseName;
                        secondaryDiseaseModel.SecondaryDiseaseData = new List<DiseaseModel>();
                        // Detail names come from all rows with this secondary code and name, not
                        // only those under the current primary group, one entry per row, so
                        // repeated names stay. For example, rows (P1,S1,a), (P1,S1,b) and
                        // (P1,S2,c) give P1 with S1 holding a and b, and S2 holding c.
                        var data = schoolDiseaseInfoList.Where(o => o.SecondaryDiseaseCode == secondItem.SecondaryDiseaseCode && o.SecondaryDiseaseName == secondItem.SecondaryDiseaseName).Select(o => new DiseaseModel { OtherDiseaseName = o.OtherDiseaseName, DiseaseName = o.DiseaseName }).ToList();
                        secondaryDiseaseModel.SecondaryDiseaseData = data;
                        one.DiseaseData.Add(secondaryDiseaseModel);
                    }
                    // Keyed by primary code, which is what the callers look up to fill the
                    // Disease, Symptom, Hurt and Reason columns.
                    model.Add(one.PrimaryDiseaseCode, one);
                }
            }
            return model;
        }
	}
}
