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
	/// Singleton that moves data between the JK platform (read and write connections) and the local
	/// epidemic-reporting database. Both public runs share one config row in
	/// report_JKService_Config as a busy flag.
	/// </summary>
	public class SyncDataHelper
	{
		public CacheManage cache = CacheManage.Instance;

		/// <summary>
		/// Connection string for reading schools, classes and children from the JK platform.
		/// </summary>
		private static readonly string jkGetConnection;

		/// <summary>
		/// Connection string for writing absence rows into TBQQ_ChildAbsence on the JK platform.
		/// </summary>
		private static readonly string jkSendConnection;

		private static readonly SyncDataHelper instance;

		/// <summary>
		/// Folder for LogHelper output, under the executable's startup folder.
		/// </summary>
		private static string logpath;
		/// <summary>
		/// Local schools limited to public kindergartens in one district. {0} takes an extra AND
		/// clause, or nothing to list them all.
		/// </summary>
		private const string BasicSqlForYQZB = " SELECT   * FROM   report_school WHERE  report_school.CountyName='黄浦区' AND  SchoolNature='公立' AND SchoolTypeName='幼儿园' {0}  ";
        private const string BasicSqlForJKOrg = " SELECT  * from  JK_OrgInfo WHERE  JK_OrgInfo.IsDeleted=0";
		/// <summary>
		/// Children of one JK school. {0} is the SchoolID, {1} is the IsDeleted value applied to
		/// both org and child, and {2} is the child Status. The org and child rows must match on
		/// OrgID, AreaID and AreaName.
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
		/// Valid local students of one school ({0} is the local schoolcode) that have an ID card
		/// and a link row in report_yqzb_other. Students without a link row are left out, so they
		/// never count as matched or as orphans.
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
		/// Absences created on the day in {0} (yyyy-MM-dd, style 23). Rows are joined through the
		/// ID card to the student and then to the JK child id (OtherUserId).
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
		/// Absences modified on the day in {0} whose absence date is {1} or {2}. These rows already
		/// went out as inserts on an earlier run, so they are sent as updates.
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
		/// Class name and boy/girl counts for one JK school. {0} is the JK SchoolID.
		/// </summary>
		private const string BasicClassInfoForJKSql = "SELECT  JK_ClassInfo.ClassName,JK_ClassInfo.Boy,JK_ClassInfo.Girl FROM  JK_ClassInfo WHERE  JK_ClassInfo.SchoolID='{0}'";

		/// <summary>
		/// Local classes of one school. {0} is the local SchoolCode.
		/// </summary>
		private const string BasicClassInfoForYQZBSql = "SELECT  *FROM  report_schoolclass WHERE  report_schoolclass.SchoolCode ='{0}' ";

        /// <summary>
        /// Detail lines of one absence ({0} is the AbsenceCode), each with its disease type and
        /// that type's parent. Inner joins drop any line whose type has no parent row.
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
		/// Throws a type initialization error if either connection string entry is missing from the
		/// config file, so no member of this class can be used.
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
		/// Doubles single quotes so the value can sit inside a '...' SQL literal. Null becomes the
		/// empty string.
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
			using (MAction maction = new MAction(SyncDataHelper.BasicSqlForJKOrg,jkGetConnection))
			{
			        MDataTable mDataTable = maction.Select();
                    // With no JK orgs there is nothing to sync, and the busy flag is left
                    // untouched.
                    if (mDataTable != null && mDataTable.Rows.Count > 0)
                    {
                        // Without a config row, an empty row stands in and the flag reads as "0",
                        // so the run goes ahead.
                        MDataRow mDataRow = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
                        // GetDataStatus works as a lock. "1" means another run is in progress, and
                        // this run does nothing.
                        if (mDataRow != null && mDataRow.Get<string>("GetDataStatus", "0") == "0")
                        {
                            MDataTable jkChildInfos = new MDataTable();
                            using (MAction maction2 = new MAction("report_JKService_Config", yqzbConn))
                            {
                                // The flag is set to 1 and committed before any work starts. If
                                // this write fails, the run stops without syncing.
                                mDataRow.Set("GetDataStatus", 1);
                                maction2.BeginTransation();
                                maction2.Data.LoadFrom(mDataRow);
                                if (!maction2.Update(" Platform='JKPlatform' "))
                                {
                                    LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", logpath);
                                    maction2.RollBack();
                                    maction2.EndTransation();
                                    return;
                                }
                                maction2.EndTransation();

                                // Each JK org row maps to one local school through
                                // report_school.SchoolId.
                                foreach (MDataRow row in mDataTable.Rows)
                                {
                                    using (MAction yqzbMAction = new MAction("report_school", yqzbConn))
                                    {
                                        // An org with no local school is passed over, so no
                                        // class or student is written under an empty school code.
                                        MDataRow mDataRow2 = DbService.GetOne(string.Format(SyncDataHelper.BasicSqlForYQZB, " AND report_school.SchoolId='" + EscapeSql(row["SchoolID"]) + "'"), "", "", false);
                                        if (mDataRow2 == null) continue;
                                        try
                                        {
                                            // Name = city + county (the defaults apply when the
                                            // row lacks them) + JK OrgName + AreaName. For example
                                            // "上海市" + "黄浦区" + an OrgName + an AreaName.
                                            string camplateName = mDataRow2.Get<string>("CityName", "上海市") + mDataRow2.Get<string>("CountyName", "黄浦区");
                                            mDataRow2.Set("SchoolName", camplateName + row["OrgName"] + row["AreaName"]);
                                            mDataRow2.Set("ModifyDate", DateTime.Now);
                                            yqzbMAction.BeginTransation();
                                            yqzbMAction.Data.LoadFrom(mDataRow2);
                                            // A failed school update is rolled back without a log
                                            // entry, and class sync still goes on.
                                            if (!yqzbMAction.Update(" SchoolId='" + EscapeSql(row["SchoolID"]) + "' "))
                                            {
                                                yqzbMAction.RollBack();
                                            }
                                            yqzbMAction.EndTransation();
                                            // The JK action is reused with a new SQL text, on the
                                            // JK read connection.
                                            maction.ResetTable(string.Format(SyncDataHelper.BasicClassInfoForJKSql, EscapeSql(row["SchoolID"])));
                                            MDataTable mDataTable2 = maction.Select() ?? new MDataTable();
                                            List<MDataRow> jkClassInfosRow = mDataTable2.Rows.ToList<MDataRow>();
                                            MDataTable mDataTable3 = DbService.GetTable(string.Format(SyncDataHelper.BasicClassInfoForYQZBSql, EscapeSql(mDataRow2.Get<string>("SchoolCode", ""))), 0, "", "", false) ?? new MDataTable();
                                            List<MDataRow> yqzbClassInfosRow = mDataTable3.Rows.ToList<MDataRow>();
                                            // JK classes whose name already exists locally are
                                            // updated. Matching is by exact class name only.
                                            IEnumerable<MDataRow> enumerable = from o in jkClassInfosRow
                                                                               where yqzbClassInfosRow.Any((MDataRow g) => g.Get<string>("SchoolClassName", "") == o.Get<string>("ClassName", ""))
                                                                               select o;
                                            yqzbMAction.ResetTable("report_schoolclass");
                                            foreach (MDataRow mDataRow3 in enumerable)
                                            {
                                                yqzbMAction.BeginTransation();
                                                yqzbMAction.Set("SchoolCode", mDataRow2.Get<string>("SchoolCode", ""));
                                                yqzbMAction.Set("SchoolClassName", mDataRow3.Get<string>("ClassName", ""));
                                                yqzbMAction.Set("FemaleNumber", mDataRow3.Get<string>("Girl", "0"));
                                                yqzbMAction.Set("MaleNumber", mDataRow3.Get<string>("Boy", "0"));
                                                // Head counts are copied from JK Girl/Boy, with "0"
                                                // when missing. Each class gets its own transaction.
                                                if (!yqzbMAction.Update(" report_schoolclass.SchoolClassName='" + EscapeSql(mDataRow3.Get<string>("ClassName", "")) + "'  and  report_schoolclass.SchoolCode='" + EscapeSql(mDataRow2.Get<string>("SchoolCode", "")) + "' "))
                                                {
                                                    LogHelper.WriteLog("更新学校班级数据:失败" + mDataRow2.Get<string>("SchoolCode", ""), logpath);
                                                    yqzbMAction.RollBack();
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                            // The rest of the JK classes are inserted with a new
                                            // GUID as the class code. Local classes missing from
                                            // JK are never removed.
                                            IEnumerable<MDataRow> enumerable2 = from d in jkClassInfosRow
                                                                                where !enumerable.Contains(d)
                                                                                select d;
                                            foreach (MDataRow mDataRow4 in enumerable2)
                                            {
                                                yqzbMAction.BeginTransation();
                                                yqzbMAction.Set("SchoolClassCode", Guid.NewGuid().ToString());
                                                yqzbMAction.Set("SchoolCode", mDataRow2.Get<string>("SchoolCode", ""));
                                                yqzbMAction.Set("SchoolClassName", mDataRow4.Get<string>("ClassName", ""));
                                                yqzbMAction.Set("FemaleNumber", mDataRow4.Get<string>("Girl", "0"));
                                                yqzbMAction.Set("MaleNumber", mDataRow4.Get<string>("Boy", "0"));
                                                if (!yqzbMAction.Insert(InsertOp.None))
                                                {
                                                    LogHelper.WriteLog("新增学校班级数据:失败" + mDataRow2.Get<string>("SchoolCode", ""), logpath);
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
                                        // Only children that are not deleted and whose status is
                                        // "在园" count as present in JK.
                                        maction.ResetTable(string.Format(SyncDataHelper.BasicSqlForJKChildren, EscapeSql(row["SchoolID"]), 0, "在园"));
                                        jkChildInfos = maction.Select();
                                        List<MDataRow> childList = jkChildInfos.Rows.ToList<MDataRow>();
                                        MDataTable mDataTable4 = DbService.GetTable(string.Format(SyncDataHelper.BasicSqlForQQStudent, EscapeSql(mDataRow2.Get<string>("SchoolCode", ""))), 0, "", "", false) ?? new MDataTable();
                                        List<MDataRow> QQChildrenList = mDataTable4.Rows.ToList<MDataRow>();

                                        // A JK child is an update only when exactly one local
                                        // linked student has the same child id and SchoolID. Zero
                                        // matches, or two or more, make it an add.
                                        IEnumerable<MDataRow> listUpdate = from o in childList
                                                                           where QQChildrenList.Count((MDataRow g) => g.Get<string>("OtherUserId", "") == o.Get<string>("ChildID", "") && g.Get<string>("SchoolID", "") == o.Get<string>("SchoolID", "")) == 1
                                                                           select o;
                                        IEnumerable<MDataRow> listAdd = from d in childList
                                                                        where !listUpdate.Contains(d)
                                                                        select d;
                                        // Every linked local student is visited. Those without a
                                        // matching update child are logged and left as they are.
                                        // Students missing from JK are handled by the delete step
                                        // further on.
                                        foreach (MDataRow mDatas in QQChildrenList)
                                        {
                                            yqzbMAction.ResetTable("report_student");
                                            yqzbMAction.BeginTransation();
                                            MDataRow jkChildInfosRow = listUpdate.FirstOrDefault((MDataRow o) => o.Get<string>("ChildID", "") == mDatas.Get<string>("OtherUserId", "") && o.Get<string>("SchoolID", "") == mDatas.Get<string>("SchoolID", ""));
                                            if (jkChildInfosRow == null)
                                            {
                                                LogHelper.WriteLog("OtherUserId:" + mDatas.Get<string>("OtherUserId", "") + "|schoolcode:" + mDataRow2.Get<string>("SchoolCode", "") + "|SchoolID:" + row["SchoolID"], logpath);
                                                yqzbMAction.EndTransation();
                                            }
                                            else
                                            {
                                                // JK values overwrite the local name, ID card,
                                                // grade, class, gender and dates.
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
                                                    int num = DateTime.Now.Year - dateTime.Year;
                                                    int num2 = DateTime.Now.Month - dateTime.Month;
                                                    if (num2 >= 0)
                                                    {
                                                        num++;
                                                    }
                                                    yqzbMAction.Set("age", num);
                                                }
                                                yqzbMAction.Set("modifydate", jkChildInfosRow.Get<string>("UpdateTime", ""));
                                                // The linked row is loaded into the action after the
                                                // Set calls above.
                                                yqzbMAction.Data.LoadFrom(mDatas);
                                                if (!yqzbMAction.Update(" studentcode='" + EscapeSql(mDatas.Get<string>("studentcode", "")) + "' "))
                                                {
                                                    LogHelper.WriteLog("更新学生基本数据:" + mDatas.Get<string>("studentcode", "") + "失败!", logpath);
                                                    yqzbMAction.RollBack();
                                                }
                                                yqzbMAction.EndTransation();
                                            }
                                        }
                                        string yqzbSchoolCode = mDataRow2.Get<string>("schoolcode", "");
                                        foreach (MDataRow mDatas in listAdd)
                                        {
                                            // Each new student gets a GUID studentcode. The same
                                            // value keys the report_yqzb_other link to the JK
                                            // ChildID.
                                            string studentcode = Guid.NewGuid().ToString();
                                            yqzbMAction.ResetTable("report_student");
                                            yqzbMAction.Set("studentcode", studentcode);
                                            yqzbMAction.Set("schoolcode", mDataRow2.Get<string>("schoolcode", ""));
                                            yqzbMAction.Set("studentName", mDatas.Get<string>("ChildName", ""));
                                            yqzbMAction.Set("idcard", mDatas.Get<string>("IDCode", ""));
                                            yqzbMAction.Set("grade", mDatas.Get<string>("Grade", ""));
                                            yqzbMAction.Set("class", mDatas.Get<string>("Class", ""));
                                            yqzbMAction.Set("gender", mDatas.Get<string>("Gender", ""));
                                            yqzbMAction.Set("createdate", mDatas.Get<string>("CreateTime", ""));
                                            yqzbMAction.Set("createusercode", "admin");
                                            yqzbMAction.Set("modifydate", mDatas.Get<string>("UpdateTime", ""));
                                            string birthday = mDatas.Get<string>("Birthday", "");
                                            if (DateTime.TryParse(birthday, out DateTime dateTime))
                                            {
                                                int num3 = DateTime.Now.Year - dateTime.Year;
                                                int num4 = DateTime.Now.Month - dateTime.Month;
                                                if (num4 >= 0)
                                                {
                                                    num3++;
                                                }
                                                yqzbMAction.Set("age", num3);
                                            }
                                            string gender = mDatas.Get<string>("Gender", "");
                                            // School totals are counted before the insert, so 1 is
                                            // added for the new student. With 30 students already,
                                            // studentpeoples becomes 31.
                                            string sql = "select count(*) as studentpeoples from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true);
                                            MDataRow mDataRow5 = new MDataRow(DBTool.GetColumns("report_school"));
                                            int value = DbService.GetOne(sql, "", "", false).Get<int>("studentpeoples", 0) + 1;
                                            mDataRow5.Set("studentpeoples", value);
                                            // Same-gender count plus 1. The result is only written
                                            // for "女" or "男". Any other gender leaves both totals
                                            // unchanged.
                                            sql = "select count(*) as num from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " and gender=" + DbService.SetQuotesValue(gender, true);
                                            int num5 = DbService.GetOne(sql, "", "", false).Get<int>("num", 0) + 1;
                                            if (gender == "女")
                                            {
                                                mDataRow5.Set("femalenumber", num5);
                                            }
                                            if (gender == "男")
                                            {
                                                mDataRow5.Set("malenumber", num5);
                                            }
                                            // Grade and class totals are counted from the rows
                                            // that exist before this student is inserted.
                                            int num6 = DbService.GetTable("select grade from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " group by grade", 0, "", "", false).Rows.Count;
                                            mDataRow5.Set("GradeNumber", num6);
                                            int num7 = DbService.GetTable("select class from report_student where schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true) + " group by class", 0, "", "", false).Rows.Count;
                                            mDataRow5.Set("ClassNumber", num7);
                                            try
                                            {
                                                yqzbMAction.BeginTransation();
                                                // The student insert, the school total update and
                                                // the link insert run in one transaction, which is
                                                // ended whether or not the insert succeeds.
                                                if (yqzbMAction.Insert(InsertOp.None))
                                                {
                                                    yqzbMAction.ResetTable("report_school");
                                                    string sql2 = "schoolcode=" + DbService.SetQuotesValue(yqzbSchoolCode, true);
                                                    yqzbMAction.Data.LoadFrom(mDataRow5);
                                                    // The return value of the school total update is not
                                                    // checked.
                                                    yqzbMAction.Update(sql2);
                                                    yqzbMAction.ResetTable("report_yqzb_other");
                                                    yqzbMAction.Set("YQZBStudentCode", studentcode);
                                                    yqzbMAction.Set("OtherUserId", mDatas.Get<string>("ChildID", ""));
                                                    // Without the link row the student would go
                                                    // unmatched on the next run and be added again. A
                                                    // failed link insert rolls back the student as well.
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

                                        // Local linked students with no JK child of the same id
                                        // and SchoolID. This covers children who left, were
                                        // deleted or whose status changed, and each of these is
                                        // removed.
                                        List<MDataRow> list = (from o in QQChildrenList
                                                               where childList.Any((MDataRow g) => g.Get<string>("ChildID", "") == o.Get<string>("OtherUserId", "") && g.Get<string>("SchoolID", "") == o.Get<string>("SchoolID", ""))
                                                               select o).ToList();
                                        List<MDataRow> list2 = (from o in QQChildrenList
                                                                where !list.Contains(o)
                                                                select o).ToList();

                                        if (list2 != null && list2.Count() > 0)
                                        {
                                            foreach (MDataRow item2 in list2)
                                            {
                                                try
                                                {
                                                    string condition = " studentcode=" + DbService.SetQuotesValue(item2.Get<string>("studentcode", ""), true);
                                                    // The student is looked up again by studentcode, so
                                                    // the totals come from that student's own school and
                                                    // gender. The school row written below holds only
                                                    // those totals.
                                                    MDataRow mDataRow7 = DbService.GetOne("report_student", condition, "", false);
                                                    if (mDataRow7 == null)
                                                    {
                                                        LogHelper.WriteLog("更新基础信息失败:" + condition + " 不存在", logpath);
                                                    }
                                                    else
                                                    {
                                                        string schoolcode = mDataRow7.Get<string>("schoolcode", "");
                                                        string gender = mDataRow7.Get<string>("gender", "");
                                                        string sql = "select count(*) as studentpeoples from report_student where schoolcode=" + DbService.SetQuotesValue(schoolcode, true);
                                                        MDataRow mDataRow5 = new MDataRow(DBTool.GetColumns("report_school"));
                                                        // Totals after the removal are the current count
                                                        // minus 1. If the result would be negative, the
                                                        // student is only logged and kept.
                                                        int value = DbService.GetOne(sql, "", "", false).Get<int>("studentpeoples", 0) - 1;
                                                        if (value < 0)
                                                        {
                                                            LogHelper.WriteLog(schoolcode + "人员数量为空，无法继续删除", logpath);
                                                        }
                                                        else
                                                        {
                                                            mDataRow5.Set("studentpeoples", value);
                                                            sql = "select count(*) as num from report_student where schoolcode=" + DbService.SetQuotesValue(schoolcode, true) + " and gender=" + DbService.SetQuotesValue(gender, true);
                                                            int num8 = DbService.GetOne(sql, "", "", false).Get<int>("num", 0) - 1;
                                                            if (num8 < 0)
                                                            {
                                                                LogHelper.WriteLog(schoolcode + " |" + gender + "人员数量为空，无法继续删除", logpath);
                                                            }
                                                            else
                                                            {
                                                                if (gender.Equals("女"))
                                                                {
                                                                    mDataRow5.Set("femalenumber", num8);
                                                                }
                                                                if (gender.Equals("男"))
                                                                {
                                                                    mDataRow5.Set("malenumber", num8);
                                                                }
                                                                // The school total update, the student delete and
                                                                // the link delete share one transaction. An
                                                                // exception rolls all three back.
                                                                yqzbMAction.ResetTable("report_student");
                                                                yqzbMAction.BeginTransation();
                                                                try
                                                                {
                                                                    yqzbMAction.ResetTable("report_school");
                                                                    condition = "schoolcode=" + DbService.SetQuotesValue(schoolcode, true);
                                                                    yqzbMAction.Data.LoadFrom(mDataRow5);
                                                                    yqzbMAction.Update(condition);
                                                                    yqzbMAction.ResetTable("report_student");
                                                                    condition = " studentcode=" + DbService.SetQuotesValue(item2.Get<string>("studentcode", ""), true);
                                                                    yqzbMAction.Data.LoadFrom(mDataRow5);
                                                                    // The student row is deleted first and the link row
                                                                    // after it, so a failed run leaves no link pointing
                                                                    // at a missing student.
                                                                    yqzbMAction.Delete(condition);
                                                                    yqzbMAction.ResetTable("report_yqzb_other");
                                                                    string sql2 = " YQZBStudentCode=" + DbService.SetQuotesValue(item2.Get<string>("studentcode", ""), true);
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
                                                    // Any failure while handling one student is logged,
                                                    // and the loop moves on to the next.
                                                    LogHelper.WriteLog("更新基础信息失败+" + ex3.Message, logpath);
                                                }
                                            }
                                        }
                                    }
                                }
                                // The busy flag is reset only at the end. An exception that
                                // escapes earlier leaves it at 1, and later runs skip until it is
                                // set back to 0.
                                mDataRow.Set("GetDataStatus", 0);
                                maction2.BeginTransation();
                                maction2.Data.LoadFrom(mDataRow);
                                if (!maction2.Update(" Platform='JKPlatform' "))
                                {
                                    LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", logpath);
                                    maction2.RollBack();
                                    maction2.EndTransation();
                                    return;
                                }
                                maction2.EndTransation();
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
			// Clears the CYQ.Data cache so the queries below read current rows and not cached
			// ones.
			this.cache.Clear();
			string hyAbsenceSql = BasicSendJKAbsenceSql;
			DateTime dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-1.0);
			// Run on the 10th, this pass picks up absences created on the 9th.
			MDataTable mDataTable = DbService.GetTable(string.Format(hyAbsenceSql, dateTime.ToString("yyyy-MM-dd")), 0, "", "", false) ?? new MDataTable();
			List<MDataRow> list = mDataTable.Rows.ToList<MDataRow>();
			if (list != null && list.Count > 0)
			{
				MDataRow mDataRow = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
				// SendDataStatus "1" means another send is in progress, and this pass is skipped.
				// A missing config row reads as "0".
				if (mDataRow != null && mDataRow.Get<string>("SendDataStatus", "0") == "0")
				{
					using (MAction mAction = new MAction("report_JKService_Config", yqzbConn))
					{
						mDataRow.Set("SendDataStatus", 1);
						mAction.BeginTransation();
						mAction.Data.LoadFrom(mDataRow);
						// If the flag cannot be set, the whole method returns and the second pass
						// does not run either.
						if (!mAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							mAction.RollBack();
							mAction.EndTransation();
							return;
						}
						mAction.EndTransation();
						// One action on the JK write connection is reused for every row. Each
						// insert is its own transaction.
						using (MAction mAction2 = new MAction("TBQQ_ChildAbsence", jkSendConnection))
						{
							foreach (MDataRow mDataRow2 in list)
							{
								string absenceCode = mDataRow2.Get<string>("AbsenceCode", "");
								mAction2.ResetTable("TBQQ_ChildAbsence");
								mAction2.BeginTransation();
								mAction2.Set("ChildID", mDataRow2.Get<string>("OtherUserId", ""));
								mAction2.Set("ChildName", mDataRow2.Get<string>("StudentName", ""));
								mAction2.Set("IDCode", mDataRow2.Get<string>("IdCard", ""));
								mAction2.Set("AbsenceNumber", mDataRow2.Get<string>("AbsenceNumber", ""));
								mAction2.Set("AbsenceDate", mDataRow2.Get<string>("AbsenceDate", ""));
								mAction2.Set("Casenature", mDataRow2.Get<string>("Casenature", ""));
								mAction2.Set("DisinfectionDate", mDataRow2.Get<string>("DisinfectionDate", ""));
								if (mDataRow2.Get<string>("isOlations", "") == "1")
								{
									mAction2.Set("isOlations", "是");
								}
								// isOlations is sent as "是" for "1" and as "" for anything else.
								mAction2.Set("isOlations", (mDataRow2.Get<string>("isOlations", "") == "1") ? "是" : "");
								mAction2.Set("Visitinghospital", mDataRow2.Get<string>("Visitinghospital", ""));
								mAction2.Set("VisitingDate", mDataRow2.Get<string>("VisitingDate", ""));
								mAction2.Set("Injuredlocation", mDataRow2.Get<string>("Injuredlocation", ""));
								mAction2.Set("Remark", mDataRow2.Get<string>("Remark", ""));
								mAction2.Set("DisposalContent", mDataRow2.Get<string>("DisposalContent", ""));
									// Disease JSON is attached only when the absence has a code.
									// Each column is filled only when that primary disease code is
									// a key in the result.
									if (!string.IsNullOrEmpty(absenceCode))
									{
										Dictionary<string, object> schoolDiseaseInfos = GetSchoolDiseaseInfos(absenceCode);
										if (schoolDiseaseInfos.ContainsKey("jbxx"))
										{
										    mAction2.Set("Disease", JsonConvert.SerializeObject(schoolDiseaseInfos["jbxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("zzxx"))
										{
										    mAction2.Set("Symptom", JsonConvert.SerializeObject(schoolDiseaseInfos["zzxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("shxx"))
										{
										    mAction2.Set("Hurt", JsonConvert.SerializeObject(schoolDiseaseInfos["shxx"]));
										}
										if (schoolDiseaseInfos.ContainsKey("shyy"))
										{
										    mAction2.Set("Reason", JsonConvert.SerializeObject(schoolDiseaseInfos["shyy"]));
										}
									}
								 mAction2.Set("ParentName", mDataRow2.Get<string>("ParentName", ""));
								mAction2.Set("ParentPhoneNumber", mDataRow2.Get<string>("ParentPhoneNumber", ""));
								mAction2.Set("CreateTime", mDataRow2.Get<string>("CreateDate", ""));
								mAction2.Set("UpdateTime", mDataRow2.Get<string>("ModifyDate", ""));
								mAction2.Set("IsDeleted", 0);
								// A failed insert is logged and rolled back, and the remaining
								// rows are still sent.
								if (!mAction2.Insert())
								{
									LogHelper.WriteLog("回传缺勤数据插入失败:" + mDataRow2.Get<string>("AbsenceCode", ""), SyncDataHelper.logpath);
									mAction2.RollBack();
								}
								mAction2.EndTransation();
							}
						}
						// If this reset fails, the method returns and the second pass is skipped.
						mDataRow.Set("SendDataStatus", 0);
						mAction.BeginTransation();
						mAction.Data.LoadFrom(mDataRow);
						if (!mAction.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							mAction.RollBack();
							mAction.EndTransation();
							return;
						}
						mAction.EndTransation();
					}
				}
			}
			// Run on the 10th: ModifyDate is the 9th and AbsenceDate is the 8th or the 7th.
			string recordMins12AbsenceSql = BasicSendJKAbsenceSqlTwoDayAgo;
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-1.0);
			string d = dateTime.ToString("yyyy-MM-dd");
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-2.0);
			string d2 = dateTime.ToString("yyyy-MM-dd");
			dateTime = DateTime.Now;
			dateTime = dateTime.AddDays(-3.0);
			MDataTable mDataTable2 = DbService.GetTable(string.Format(recordMins12AbsenceSql, d, d2, dateTime.ToString("yyyy-MM-dd")), 0, "", "", false) ?? new MDataTable();
			// The new table cannot be null, so only the row count decides whether this pass runs.
			if (mDataTable2 != null && mDataTable2.Rows.Count > 0)
			{
				MDataRow mDataRow3 = DbService.GetOne("report_JKService_Config", " Platform='JKPlatform' ", "", false) ?? new MDataRow();
				if (mDataRow3 != null && mDataRow3.Get<string>("SendDataStatus", "0") == "0")
				{
					using (MAction mAction3 = new MAction("report_JKService_Config", yqzbConn))
					{
						mDataRow3.Set("SendDataStatus", 1);
						mAction3.BeginTransation();
						mAction3.Data.LoadFrom(mDataRow3);
						if (!mAction3.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							mAction3.RollBack();
							mAction3.EndTransation();
							return;
						}
						mAction3.EndTransation();
						using (MAction mAction4 = new MAction("TBQQ_ChildAbsence", jkSendConnection))
						{
							foreach (MDataRow mDataRow4 in mDataTable2.Rows)
							{
								string absenceCode = mDataRow4.Get<string>("AbsenceCode", "");
								mAction4.ResetTable("TBQQ_ChildAbsence");
								mAction4.BeginTransation();
								mAction4.Set("ChildID", mDataRow4.Get<string>("OtherUserId", ""));
								mAction4.Set("ChildName", mDataRow4.Get<string>("StudentName", ""));
								mAction4.Set("IDCode", mDataRow4.Get<string>("IdCard", ""));
								mAction4.Set("AbsenceNumber", mDataRow4.Get<string>("AbsenceNumber", ""));
								mAction4.Set("AbsenceDate", mDataRow4.Get<string>("AbsenceDate", ""));
								mAction4.Set("Casenature", mDataRow4.Get<string>("Casenature", ""));
								mAction4.Set("DisinfectionDate", mDataRow4.Get<string>("DisinfectionDate", ""));
								mAction4.Set("isOlations", "");
								if (mDataRow4.Get<string>("isOlations", "") == "1")
								{
									mAction4.Set("isOlations", "是");
								}
								mAction4.Set("Visitinghospital", mDataRow4.Get<string>("Visitinghospital", ""));
								mAction4.Set("VisitingDate", mDataRow4.Get<string>("VisitingDate", ""));
								mAction4.Set("Injuredlocation", mDataRow4.Get<string>("Injuredlocation", ""));
								mAction4.Set("Remark", mDataRow4.Get<string>("Remark", ""));
								mAction4.Set("DisposalContent", mDataRow4.Get<string>("DisposalContent", ""));
                                if (!string.IsNullOrEmpty(absenceCode))
                                    {
                                        Dictionary<string, object> schoolDiseaseInfos = GetSchoolDiseaseInfos(absenceCode);
                                        if (schoolDiseaseInfos.ContainsKey("jbxx"))
                                        {
                                            mAction4.Set("Disease", JsonConvert.SerializeObject(schoolDiseaseInfos["jbxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("zzxx"))
                                        {
                                            mAction4.Set("Symptom", JsonConvert.SerializeObject(schoolDiseaseInfos["zzxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("shxx"))
                                        {
                                            mAction4.Set("Hurt", JsonConvert.SerializeObject(schoolDiseaseInfos["shxx"]));
                                        }
                                        if (schoolDiseaseInfos.ContainsKey("shyy"))
                                        {
                                            mAction4.Set("Reason", JsonConvert.SerializeObject(schoolDiseaseInfos["shyy"]));
                                        }
                                    }
								mAction4.Set("ParentName", mDataRow4.Get<string>("ParentName", ""));
								mAction4.Set("ParentPhoneNumber", mDataRow4.Get<string>("ParentPhoneNumber", ""));
								mAction4.Set("CreateTime", mDataRow4.Get<string>("CreateDate", ""));
								mAction4.Set("UpdateTime", mDataRow4.Get<string>("ModifyDate", ""));
								mAction4.Set("IsDeleted", 0);
								// The JK row to update is found by child id and absence day. When
								// AbsenceDate is missing, the current date is used.
								if (!mAction4.Update(" ChildID='" + EscapeSql(mDataRow4.Get<string>("OtherUserId", "")) + "' and   CONVERT(VARCHAR(32),AbsenceDate,23)='" + Convert.ToDateTime(mDataRow4.Get<DateTime>("AbsenceDate", DateTime.Now)).ToString("yyyy-MM-dd") + "' "))
								{
									LogHelper.WriteLog("回传缺勤数据更新失败:" + mDataRow4.Get<string>("AbsenceCode", ""), SyncDataHelper.logpath);
									mAction4.RollBack();
								}
								mAction4.EndTransation();
							}
						}
						// Last step of the method, so a failed reset is only logged and rolled
						// back.
						mDataRow3.Set("SendDataStatus", 0);
						mAction3.BeginTransation();
						mAction3.Data.LoadFrom(mDataRow3);
						if (!mAction3.Update(" Platform='JKPlatform' "))
						{
							LogHelper.WriteLog("更新同步配置jkServiceConfig:失败", SyncDataHelper.logpath);
							mAction3.RollBack();
							mAction3.EndTransation();
						}
						else
						{
						    mAction3.EndTransation();
						}
					}
				}
			}
		}

        /// <summary>
        /// Groups the disease lines of one absence into primary types, each holding its secondary
        /// types and their disease names. Keys are primary disease codes, and the caller reads the
        /// keys "jbxx", "zzxx", "shxx" and "shyy". An empty or unknown code gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, Object> GetSchoolDiseaseInfos(string absenceCode)
        {
            Dictionary<string, Object> model = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(absenceCode))
            {
                var schoolDiseaseInfos = DbService.GetTable(string.Format(DiseaseInfosForYQZBSql, EscapeSql(absenceCode)), 0, "", "", false) ?? new MDataTable();
                // Rows are mapped by column name onto AllDiseaseModel, through the aliases in
                // DiseaseInfosForYQZBSql.
                var schoolDiseaseInfoList = schoolDiseaseInfos.ToList<AllDiseaseModel>();

                // Primary types are grouped by code and name together. If one code appears with
                // two names, Add below throws on the duplicate key.
                var group = schoolDiseaseInfoList.GroupBy(o => new { PrimaryDiseaseCode = o.PrimaryDiseaseCode, PrimaryDiseaseName = o.PrimaryDiseaseName });
                var primaryDiseaseSchool = group.Select(o => new { o.Key.PrimaryDiseaseCode, o.Key.PrimaryDiseaseName });
                foreach (var item in primaryDiseaseSchool)
                {
                    PrimaryDiseaseModel one = new PrimaryDiseaseModel();
                    one.PrimaryDiseaseCode = item.PrimaryDiseaseCode;
                    one.PrimaryDiseaseName = item.PrimaryDiseaseName;
                    one.DiseaseData = new List<SecondaryDiseaseModel>();

                    var secondInfos = schoolDiseaseInfoList.Where(o => o.PrimaryDiseaseCode == item.PrimaryDiseaseCode && o.PrimaryDiseaseName == item.PrimaryDiseaseName);
                    var second = secondInfos.GroupBy(o => new { SecondaryDiseaseCode = o.SecondaryDiseaseCode, SecondaryDiseaseName = o.SecondaryDiseaseName }).Select(o => new { o.Key.SecondaryDiseaseCode, o.Key.SecondaryDiseaseName }).ToList();

                    foreach (var secondItem in second)
                    {
                        SecondaryDiseaseModel secondaryDiseaseModel = new SecondaryDiseaseModel();
                        secondaryDiseaseModel.SecondaryDiseaseCode = secondItem.SecondaryDiseaseCode;
                        secondaryDiseaseModel.SecondaryDiseaseName = secondItem.SecondaryDiseaseName;
                        secondaryDiseaseModel.SecondaryDiseaseData = new List<DiseaseModel>();
                        // Disease names are collected from every line of the absence with this
                        // secondary code and name.
                        var data = schoolDiseaseInfoList.Where(o => o.SecondaryDiseaseCode == secondItem.SecondaryDiseaseCode && o.SecondaryDiseaseName == secondItem.SecondaryDiseaseName).Select(o => new DiseaseModel { OtherDiseaseName = o.OtherDiseaseName, DiseaseName = o.DiseaseName }).ToList();
                        secondaryDiseaseModel.SecondaryDiseaseData = data;
                        one.DiseaseData.Add(secondaryDiseaseModel);
                    }
                    model.Add(one.PrimaryDiseaseCode, one);
                }
            }
            return model;
        }
	}
}
