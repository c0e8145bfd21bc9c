/*
 * Sends daily SMS reminders about the day's school reports through an HTTP gateway and logs each
 * send in Report_PhoneMessage (a header row) and Report_PhoneMessage_detail (rows linked to it by
 * MessageCode). All three public methods follow the same path. Each clears the shared cache field
 * and returns early if a header with its own title suffix was already created today. It then opens
 * a transaction and limits schools to those with students in the comma-separated grade list stored
 * under diccode 'curgrade'. Finally it picks the schools still pending, keeps the phone numbers
 * that CheckPhoneIsAble accepts, sends them through HttpGet2 and inserts the rows.
 * DoCLetterAllLeaderSent2 and DoCLetterAllSentK text one number per pending school in batches
 * under one header per run, while DoCLetterAreaLeaderSent texts district role holders once per
 * county in two passes split by school type.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Adf.Core.Entity;
using System.Net.Sockets;
using CYQ.Data;
using CYQ.Data.Cache;
using CYQ.Data.Table;
using Adf.Core.Util;
using CYQ.Data.Tool;
using Adf.Core.Db;
using Newtonsoft.Json;
using System.Web;

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        #region 分管校级领导催报通知群发
        /// <summary>
        /// Texts the LContactsPhone number of every school that has filed nothing today and has
        /// students in the current grades, optionally limited to the comma-separated school types
        /// in schooltypenamex. conn is the connection used for every table touched, and message is
        /// sent as the SMS text unchanged. Nothing is returned; errors are caught inside and end in
        /// a rollback.
        /// </summary>
        public void DoCLetterAllLeaderSent2(string conn, string message, string schooltypenamex)
        {
            ExeMsgInfo retData = new ExeMsgInfo();
            // nowts, to the second, is the cut-off for the 已报 test in the status query; nowtss,
            // date only, matches the dates of today's records and the daily guard below.
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Once-per-day guard: titles are a yyyyMMddHHmmss stamp followed by this suffix,
                // so the leading % matches any time of day, and style 23 turns CreateDate into
                // yyyy-MM-dd to compare with nowtss. A header written by an earlier call today
                // makes this call do nothing.
                if (action.Exists("title like '%催报自动群发2(分管校级领导)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    return;
                }

                // Everything after the guard runs in one transaction on this action; the finally
                // block ends it whichever way the try exits.
                action.BeginTransation();
                try
                {
                    string datawherestr = "";
                    action.ResetTable("adf_datadic");
                    // Reads the curgrade entry of the dictionary table, whose dicvalue is a
                    // comma-separated list of grade codes. If no such row exists, Rows[0] throws
                    // and the catch below takes over.
                    string gradeCodes= action.Select("diccode = 'curgrade'").Rows[0].Get("dicvalue", "");                                  
                    if (!string.IsNullOrEmpty(gradeCodes))
                    {
                        string[] attGradeCodes = gradeCodes.Split(',');
                        string attGradeWhere = string.Empty;
                        int i = 0;
                        // Builds an OR chain of substring matches with quotes doubled: for
                        // dicvalue 'G1,G2' the result is grade like '%G1%' or grade like '%G2%'.
                        // The counter i only decides whether the ' or ' joiner is needed.
                        foreach (string attGradeCode in attGradeCodes)
                        {                   
                                if (i == 0)
                                {
                                    attGradeWhere = attGradeWhere + "grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    attGradeWhere = attGradeWhere + " or grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                                }
                                i++;                    
                        }
                        // Keeps only schools with at least one report_student row in a matching
                        // grade; with an empty dicvalue this stays empty and every school is
                        // considered.
                        datawherestr = " where a000.SchoolCode in(select schoolcode from report_student where (" + attGradeWhere + ")  group by schoolcode)";
                    }
                    // For each school, a003 counts today's rows in four sources: report_noabsence
                    // rows marked 无人缺课, report_student_absence, report_suspension rows marked 停课,
                    // and report_emergency by creation date. It keeps the largest count and the
                    // earliest CreateDate. No such row gives '未报'; otherwise the status is '已报'
                    // when that earliest CreateDate is not later than nowts, else '未及时报告'.
                    string sql = "   select   a000.SchoolCode," +
                         "a000.CountyName,a000.CommunityName, a000.isDirectly, \r\n             dbo.report_community.CommunityName as CommunityNames," +
                         "a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,\r\n" +
                        "             a000.SchoolNumber,a003.OkCode,a003.CreateDate, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'" +
                         "  ELSE  \r\n              CASE   WHEN datediff(SECOND,a003.CreateDate,'" + nowts + "')>=0 THEN '已报' ELSE '未及时报告' END  END   as" +
                         "  ReportStatus \r\n             from  report_school  a000   inner join report_community \r\n" +
                         "            on report_community.CommunityCode=a000.CommunityName\r\n            " +
                         "left join  (\r\n            select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(\r\n           " +
                         " select  OkCode,SchoolCode,CreateDate from (select   \r\n            " +
                        "COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001" +
                         "   where TianBiaoDate='" + nowtss + "'   \r\n            and WuRenLeiXing='无人缺课'  group by SchoolCode\r\n            " +
                        "union all \r\n            select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from" +
                        "  report_student_absence \r\n             where AbsenceDate='" + nowtss + "'    group by SchoolCode\r\n" +
                        "            union all \r\n            select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate " +
                        " from  report_suspension \r\n             where SuspnDate='" + nowtss + "'  and IsClasses='停课'  group by SchoolCode\r\n" +
                        "             union all \r\n            select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from" +
                        "  report_emergency  \r\n            where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='" + nowtss + "'  group by SchoolCode) a002  \r\n" +
                        "            )s001 group by SchoolCode \r\n            ) a003  on  a003.SchoolCode=a000.SchoolCode " + datawherestr;
                    string schooltypewhere = string.Empty;
                    if (!string.IsNullOrEmpty(schooltypenamex))
                    {
                        // Turns 'A,B' into and SchoolTypeName in('A','B'); quotes are doubled
                        // first so the comma replace only adds the separators. An empty
                        // schooltypenamex keeps every type.
                        schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                    }
                    string messageReque = message;
                    action.ResetTable(sql);
                    // The status query becomes the source, and only its '未报' rows of the chosen
                    // types are returned.
                    MDataTable rejs = action.Select("reportstatus='未报'" + schooltypewhere);                
                    string messageCode = Guid.NewGuid().ToString();
                    string lSchoolCode = string.Empty;
                    string phonenumberArr = string.Empty;
                    // Collects the pending school codes as a comma list; once trimmed, this text
                    // is stored in SchoolCodeArr on the header.
                    foreach (MDataRow m in rejs.Rows)
                    {
                        lSchoolCode = lSchoolCode + m.Get("SchoolCode", "") + ",";
                    }
                    if (!string.IsNullOrEmpty(lSchoolCode))
                    {
                        lSchoolCode = lSchoolCode.TrimEnd(',');
                    }
                    action.ResetTable("report_school");
                    string lInq = string.Empty;
                    if (string.IsNullOrEmpty(lSchoolCode)) { lInq = "''"; }
                    // Quotes each code for an IN list, so 'S1,S2' becomes 'S1','S2'. With no
                    // pending school, Split still yields one empty item, so the list holds only
                    // empty quoted text and names no real school.
                    foreach (string lCt in lSchoolCode.Split(','))
                    {
                        lInq = lInq + "'" + lCt.Replace("'", "''") + "',";
                    }
                    if (!string.IsNullOrEmpty(lInq))
                    {
                        lInq = lInq.TrimEnd(',');
                    }               
                    string wheres = " schoolcode in ("+ lInq+")";
                    // The detail rows need CityName and LContactsPhone, which the status query
                    // does not return, so the pending schools are read again from report_school;
                    // the ?? keeps the loop working on a null result.
                    MDataTable data = action.Select(wheres) ?? new MDataTable();
                    string RequestPhone = string.Empty;
                    int row = 0;
                    // One detail row per pending school, all sharing messageCode so they link to
                    // the single header inserted after the loop.
                    foreach (MDataRow dr in data.Rows)
                    {
                        action.ResetTable("Report_PhoneMessage_detail");
                        row++;
                        action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                        action.Set("MessageCode", messageCode);
                        action.Set("SendCommunityCode", dr.Get("CommunityName", ""));
                        action.Set("SendCityName", dr.Get("CityName", ""));
                        action.Set("SendCountyName", dr.Get("CountyName", ""));
                        action.Set("SchoolCode", dr.Get("SchoolCode", ""));                  
                        // The number is logged even when CheckPhoneIsAble rejects it; only
                        // accepted numbers go into the SMS lists.
                        string phonenumber = dr.Get("LContactsPhone", "");
                        action.Set("PhoneNumber", phonenumber);
                        if (CheckPhoneIsAble(phonenumber))
                        {
                            phonenumberArr = phonenumberArr + phonenumber + ",";
                            // row counts every school, accepted number or not, and an accepted
                            // number on row 100, 200 and so on is followed by | instead of a
                            // comma. For 250 schools all with valid numbers, rows 100 and 200
                            // close batches, giving requests of 100, 100 and 50 numbers; rejected
                            // numbers change these sizes.
                            if (row % 100 == 0)
                            {
                                RequestPhone = RequestPhone + phonenumber + "|";
                            }
                            else
                            {
                                RequestPhone = RequestPhone + phonenumber + ",";
                            }                   
                        }                        
                        if (!action.Insert()) { action.RollBack(); };
                    }
                    // The header is written once per run, after all detail rows, whether or not
                    // any number was accepted.
                    action.ResetTable("Report_PhoneMessage");
                    action.Set("MessageCode", messageCode);
                    action.Set("CreateDate", DateTime.Now);
                    action.Set("CreateUserCode", "admin");
                    // The timestamp prefix keeps titles distinct, while the fixed suffix is what
                    // the daily guard at the top matches.
                    action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发2(分管校级领导)");
                    action.Set("message", messageReque);
                    action.Set("SchoolCodeArr", lSchoolCode);
                    // With no accepted number no request is sent, and the header is inserted
                    // without batchId or code.
                    if (!string.IsNullOrEmpty(phonenumberArr))
                    {
                        phonenumberArr = phonenumberArr.TrimEnd(',');
                        // Both separators are trimmed since the last accepted number may end with
                        // either.
                        RequestPhone = RequestPhone.TrimEnd(',', '|');
                        // The text is URL-encoded once with the system default code page and
                        // reused for every batch.
                        string postdatajson1 = HttpUtility.UrlEncode(messageReque, System.Text.Encoding.Default);
                        // One request per |-separated batch; that batch's comma list of numbers
                        // becomes destAddr.
                        for (int i = 0; i < RequestPhone.Split('|').Length; i++)
                        {
                            string postdatajson = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + RequestPhone.Split('|')[i] + "&content=" + postdatajson1 + "&reqReport=true";                            
                            Root root = new Root();
                            string postResult = string.Empty;
                            try
                            {                             
                                postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", postdatajson);                              
                                // Newtonsoft returns null for an empty reply, so reading
                                // root.batchId then throws and the catch falls back to Root.Parse.
                                // Each batch overwrites batchId and code, so the single header
                                // keeps the values of the last batch.
                                root = JsonConvert.DeserializeObject<Root>(postResult);
                                action.Set("batchId", root.batchId);
                                action.Set("code", root.code);
                            }
                            catch (Exception ex)
                            {
                                // An empty reply, or one that is not JSON, reads as null, which is
                                // logged as batchId "" with code 400.
                                root = Root.Parse(postResult);
                                if (root == null)
                                {
                                    action.Set("batchId", "");
                                    action.Set("code", 400);
                                }
                                else
                                {
                                    action.Set("batchId", root.batchId);
                                    action.Set("code", root.code);
                                }                                
                            }                               
                        }                       
                    }
                    // Inserts the header carrying MessageCode, the title the daily guard looks
                    // for, and any reply fields set above.
                    if (!action.Insert()) { action.RollBack(); };
                }
                catch (System.Exception ex)
                {
                    // Any exception, including a missing curgrade row, calls RollBack and is
                    // recorded as ResultType.Error with the full exception text.
                    action.RollBack();
                    retData.RetValue = ex.ToString();
                    retData.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion

        #region 区领导催报通知群发
        /// <summary>
        /// Texts district users once per county that has 未报 schools today, with the same grade and
        /// school-type limits as DoCLetterAllLeaderSent2. Counties are found in two passes, and
        /// each county found in a pass gets its own detail row, header and request.
        /// </summary>
        public void DoCLetterAreaLeaderSent(string conn, string message, string schooltypenamex)
        {
            ExeMsgInfo retData = new ExeMsgInfo();
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Daily guard keyed on this method's own suffix; since a run can write many county
                // headers, any one of them written today blocks the whole method.
                if (action.Exists("title like '%催报自动群发(区领导人)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    return;
                }

                action.BeginTransation();
                try
                {
                    string datawherestr = "";
                    action.ResetTable("adf_datadic");
                    // Same curgrade lookup and grade filter as in DoCLetterAllLeaderSent2, here
                    // placed inside the innermost level of countySql.
                    string gradeCodes = action.Select("diccode = 'curgrade'").Rows[0].Get("dicvalue", "");
                    if (!string.IsNullOrEmpty(gradeCodes))
                    {
                        string[] attGradeCodes = gradeCodes.Split(',');
                        string attGradeWhere = string.Empty;
                        int i = 0;
                        foreach (string attGradeCode in attGradeCodes)
                        {
                            if (i == 0)
                            {
                                attGradeWhere = attGradeWhere + "grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                            }
                            else
                            {
                                attGradeWhere = attGradeWhere + " or grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                            }
                            i++;
                        }
                        datawherestr = " where a000.SchoolCode in(select schoolcode from report_student where (" + attGradeWhere + ")  group by schoolcode)";
                    }
                    string schooltypewhere = string.Empty;
                    if (!string.IsNullOrEmpty(schooltypenamex))
                    {
                        schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                    }
                    // Same reported test as the school-leader query, grouped by CountyName.
                    // Because of the inner '未报' filter, num is the count of unreported schools per
                    // county. The school-type filter is placed inside the text here and not passed
                    // to Select. @swhere takes the first pass's 幼儿园 / 托育点 filter and the second
                    // pass's filter of the other schools, so no school is counted twice.
                    string countySql = "  select CountyName,count(1)num\r\nfrom(\r\nselect * from (\r\nselect   a000.SchoolCode,a000.CountyName,a000.CommunityName, a000.isDirectly, \r\ndbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,\r\na000.SchoolNumber,a003.OkCode,a003.CreateDate, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  \r\nCASE   WHEN datediff(SECOND,a003.CreateDate,'" + nowts + "')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus \r\nfrom  report_school  a000   inner join report_community \r\non report_community.CommunityCode=a000.CommunityName\r\nleft join  (\r\nselect max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(\r\nselect  OkCode,SchoolCode,CreateDate from (select   \r\nCOUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='" + nowtss + "'   \r\nand WuRenLeiXing='无人缺课'  group by SchoolCode\r\nunion all \r\nselect   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_student_absence \r\nwhere AbsenceDate='" + nowtss + "'    group by SchoolCode\r\nunion all \r\nselect    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension \r\nwhere SuspnDate='" + nowtss + "'  and IsClasses='停课'  group by SchoolCode\r\nunion all \r\nselect    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  \r\nwhere  CONVERT(varchar(10), report_emergency.CreateDate, 20)='" + nowtss + "'  group by SchoolCode) a002  \r\n)s001 group by SchoolCode \r\n) a003  on  a003.SchoolCode=a000.SchoolCode " + datawherestr + "\r\n)s where reportstatus='未报' " + schooltypewhere + " @swhere \r\n)m group by CountyName ";
                    string messageReque = message;                   
                    // Select runs with no condition because every filter is already in the query
                    // text; each returned row is a CountyName with its count.
                    action.ResetTable(countySql.Replace("@swhere", " and SchoolTypeName in ('幼儿园','托育点') "));
                    MDataTable rejs = action.Select();
                    if (rejs.Rows.Count > 0)
                    {                                           
                        foreach (MDataRow r1 in rejs.Rows)
                        {                           
                            // countySql groups only pending rows, so a returned county always has
                            // num of at least 1.
                            if (r1.Get("num", 0) > 0)
                            {                                
                                string CountyNameZ = r1.Get("CountyName", "");
                                // Finds users with role qujk or xianqu whose CountyName equals
                                // this county and whose usercode ends in ty; a user holding both
                                // roles comes back once per role.
                                string isRegionManageSql = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + CountyNameZ.Replace("'", "''") + "' and usercode like'%ty'";
                                action.ResetTable(isRegionManageSql);
                                MDataTable data = action.Select();
                                string phonenumberArr = string.Empty;                               
                                // Takes up to three numbers per user from fzcellphone1 to
                                // fzcellphone3, each kept only if CheckPhoneIsAble accepts it,
                                // joined with commas.
                                foreach (MDataRow m in data.Rows)
                                {
                                    if (CheckPhoneIsAble(m.Get("fzcellphone1", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone1", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(m.Get("fzcellphone2", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone2", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(m.Get("fzcellphone3", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone3", "") + ",";
                                    }
                                }
                                string messageCode = Guid.NewGuid().ToString();
                                // RequestPhone1 copies the list before its trailing comma is
                                // trimmed, so the logged PhoneNumber ends with a comma whenever a
                                // number was accepted.
                                string RequestPhone1 = phonenumberArr;
                                action.ResetTable("Report_PhoneMessage_detail");
                                action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                                action.Set("MessageCode", messageCode);
                                // The single detail row stands for the whole county:
                                // SendCommunityCode holds the county name, the city is fixed and
                                // SchoolCode is empty.
                                action.Set("SendCommunityCode", CountyNameZ);
                                action.Set("SendCityName", "上海市");
                                action.Set("SendCountyName", "");
                                action.Set("SchoolCode", "");
                                action.Set("PhoneNumber", RequestPhone1);                                
                                if (!action.Insert()) { action.RollBack(); };
                                // Each county gets its own header under a fresh messageCode,
                                // written right after its detail row, with an empty SchoolCodeArr.
                                action.ResetTable("Report_PhoneMessage");
                                action.Set("MessageCode", messageCode);
                                action.Set("CreateDate", DateTime.Now);
                                action.Set("CreateUserCode", "admin");
                                action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发(区领导人)");
                                action.Set("message", messageReque);
                                action.Set("SchoolCodeArr", "");
                                // With no accepted number the header is still inserted, only
                                // without batchId and code.
                                if (!string.IsNullOrEmpty(phonenumberArr))
                                {
                                    phonenumberArr = phonenumberArr.TrimEnd(',');
                                    string postdatajson1 = HttpUtility.UrlEncode(messageReque, System.Text.Encoding.Default);
                                    // All of the county's numbers go in one request; unlike the
                                    // school-level methods there is no batching by 100.
                                    string postdatajson = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + phonenumberArr + "&content=" + postdatajson1 + "&reqReport=true";                                   
                                    Root root = new Root();
                                    string postResult = string.Empty;
                                    try
                                    {                                        
                                        postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", postdatajson);                                    
                                        // A null result for an empty reply makes root.batchId
                                        // throw, which sends control to the fallback below.
                                        root = JsonConvert.DeserializeObject<Root>(postResult);
                                        action.Set("batchId", root.batchId);
                                        action.Set("code", root.code);
                                    }
                                    catch (Exception ex)
                                    {
                                        // An empty or non-JSON reply is logged as code 400.
                                        root = Root.Parse(postResult);
                                        if (root == null)
                                        {
                                            action.Set("batchId", "");
                                            action.Set("code", 400);
                                        }
                                        else
                                        {
                                            action.Set("batchId", root.batchId);
                                            action.Set("code", root.code);
                                        }                                        
                                    }                                    
                                }
                                // Inserts this county's header; the loop then moves on, so one
                                // pass can write several headers.
                                if (!action.Insert()) { action.RollBack(); };
                            }
                        }
                    }
                    // Second pass over the other school types. A county with pending schools in
                    // both groups is texted once in each pass with the same message.
                    action.ResetTable(countySql.Replace("@swhere", " and SchoolTypeName not in ('幼儿园','托育点') "));
                    MDataTable rejs1 = action.Select();
                    if (rejs1.Rows.Count > 0)
                    {                      
                        foreach (MDataRow r1 in rejs1.Rows)
                        {
                            if (r1.Get("num", 0) > 0)
                            {
                                string CountyNameZ = r1.Get("CountyName", "");
                                // Same role-holder lookup as in the first pass, for the county of
                                // this row.
                                string isRegionManageSql = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + CountyNameZ.Replace("'", "''") + "' and usercode like'%ty'";
                                action.ResetTable(isRegionManageSql);
                                MDataTable data = action.Select();
                                string phonenumberArr = string.Empty;
                                foreach (MDataRow m in data.Rows)
                                {
                                    if (CheckPhoneIsAble(m.Get("fzcellphone1", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone1", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(m.Get("fzcellphone2", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone2", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(m.Get("fzcellphone3", "")))
                                    {
                                        phonenumberArr = phonenumberArr + m.Get("fzcellphone3", "") + ",";
                                    }

                                }
                                string messageCode = Guid.NewGuid().ToString();
                                // As in the first pass, the logged PhoneNumber keeps the trailing
                                // comma.
                                string RequestPhone = phonenumberArr;
                                action.ResetTable("Report_PhoneMessage_detail");
                                action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                                action.Set("MessageCode", messageCode);
                                action.Set("SendCommunityCode", CountyNameZ);
                                action.Set("SendCityName", "上海市");
                                action.Set("SendCountyName", "");
                                action.Set("SchoolCode", "");
                                action.Set("PhoneNumber", RequestPhone);                              
                                if (!action.Insert()) { action.RollBack(); };
                                action.ResetTable("Report_PhoneMessage");
                                action.Set("MessageCode", messageCode);
                                action.Set("CreateDate", DateTime.Now);
                                action.Set("CreateUserCode", "admin");
                                action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发(区领导人)");
                                action.Set("message", messageReque);
                                action.Set("SchoolCodeArr", "");
                                if (!string.IsNullOrEmpty(phonenumberArr))
                                {
                                    phonenumberArr = phonenumberArr.TrimEnd(',');
                                    string postdatajson1 = HttpUtility.UrlEncode(messageReque, System.Text.Encoding.Default);                             
                                    string postdatajson = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + phonenumberArr + "&content=" + postdatajson1 + "&reqReport=true";                                    
                                    Root root = new Root();
                                    string postResult = string.Empty;
                                    try
                                    {                                     
                                        postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", postdatajson);                                      
                                        // batchId and code come from this county's own request and
                                        // stay on its own header.
                                        root = JsonConvert.DeserializeObject<Root>(postResult); 
                                        action.Set("batchId", root.batchId);
                                        action.Set("code", root.code);
                                    }
                                    catch (Exception ex)
                                    {
                                        root = Root.Parse(postResult);
                                        if (root == null)
                                        {
                                            action.Set("batchId", "");
                                            action.Set("code", 400);
                                        }
                                        else
                                        {
                                            action.Set("batchId", root.batchId);
                                            action.Set("code", root.code);
                                        }                                       
                                    }                                   
                                }
                                // Header of the second-pass county; a failed insert calls RollBack
                                // and the loop continues with the next county.
                                if (!action.Insert()) { action.RollBack(); };
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception in either pass calls RollBack and is recorded as an error.
                    action.RollBack();
                    retData.RetValue = ex.ToString();
                    retData.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion

        #region 填报人员催报群发
        /// <summary>
        /// Texts the ContactsPhone number of every school that has not done today's noon sign-in,
        /// after the same grade and school-type limits, batched as in DoCLetterAllLeaderSent2. Its
        /// header uses its own title suffix and also sets lettertype.
        /// </summary>
        public void DoCLetterAllSentK(string conn, string message, string schooltypenamex)
        {
            ExeMsgInfo retData = new ExeMsgInfo();
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Daily guard keyed on this method's suffix, so it runs independently of the two
                // leader methods on the same day.
                if (action.Exists("title like '%催报自动群发<打卡>(填报人员)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    return;
                }
                action.BeginTransation();
                try
                {
                    string datawherestr = "";
                    action.ResetTable("adf_datadic");    
                    string gradeCodes = action.Select("diccode = 'curgrade'").Rows[0].Get("dicvalue", "");                  
                    if (!string.IsNullOrEmpty(gradeCodes))
                    {
                        string[] attGradeCodes = gradeCodes.Split(',');
                        string attGradeWhere = string.Empty;
                        int i = 0;
                        foreach (string attGradeCode in attGradeCodes)
                        {                            
                                if (i == 0)
                                {
                                    attGradeWhere = attGradeWhere + "grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    attGradeWhere = attGradeWhere + " or grade like '%" + attGradeCode.Replace("'", "''") + "%'";
                                }
                                i++;                            
                        }
                        // The column is unqualified here because the filter applies to the derived
                        // table s001, which exposes SchoolCode.
                        datawherestr = " where SchoolCode in(select schoolcode from report_student where (" + attGradeWhere + ")  group by schoolcode)";
                    }
                    // For each school, isSigin adds today's Report_NoonSignIn rows to today's
                    // whole-school (全校) 停课 suspensions. Any positive total gives '已午检打卡' and zero
                    // gives '未午检打卡', so a school with such a suspension counts as signed in even
                    // with no sign-in row.
                    string sql = "  select Contacts,ContactsPhone,SchoolLeaders,LContactsPhone,CityName,SchoolTypeName,CommunityName,CountyName,CommunityName2,SchoolCode,SchoolName,(case when isSigin>0 then '已午检打卡' else '未午检打卡' end)isSiginStr from (\r\nselect a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName as CommunityName2,a.SchoolCode,a.SchoolName,(COUNT(c.SignInCode)+COUNT(d.SchoolCode))as'isSigin' \r\nfrom report_school a \r\ninner join report_community b on a.CommunityName=b.CommunityCode\r\nleft join (select * from Report_NoonSignIn where CONVERT(varchar(100),CreateDate,23)='" + nowtss + "') c on a.SchoolCode=c.SchoolCode\r\nleft join (select SchoolCode  from Report_Suspension where SuspnDate='" + nowtss + "' and IsClasses='停课' and SuspensionType='全校')d on a.SchoolCode=d.SchoolCode\r\ngroup by a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName,a.SchoolCode,a.SchoolName\r\n)s001 " + datawherestr;
                    string schooltypewhere = string.Empty;
                    if (!string.IsNullOrEmpty(schooltypenamex))
                    {
                        schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                    }
                    string messageReque = message;                   
                    action.ResetTable(sql);
                    // Only schools marked '未午检打卡' are returned, narrowed by the type list.
                    MDataTable rejs = action.Select("isSiginStr='未午检打卡'" + schooltypewhere);                   
                    string messageCode = Guid.NewGuid().ToString();
                    string lSchoolCode = string.Empty;
                    string phonenumberArr = string.Empty;
                    foreach (MDataRow m in rejs.Rows)
                    {
                        lSchoolCode = lSchoolCode + m.Get("SchoolCode", "") + ",";
                    }
                    if (!string.IsNullOrEmpty(lSchoolCode))
                    {
                        lSchoolCode = lSchoolCode.TrimEnd(',');
                    }
                    action.ResetTable("report_school");
                    string lInq = string.Empty;
                    if (string.IsNullOrEmpty(lSchoolCode)) { lInq = "''"; }
                    // Same IN-list building as in DoCLetterAllLeaderSent2, with the same single
                    // empty item when nothing is pending.
                    foreach (string lCt in lSchoolCode.Split(','))
                    {
                        lInq = lInq + "'" + lCt.Replace("'", "''") + "',";
                    }
                    if (!string.IsNullOrEmpty(lInq))
                    {
                        lInq = lInq.TrimEnd(',');
                    }
                    string wheres = " schoolcode in (" + lInq + ")";
                    // Reads the pending schools from report_school again; the detail rows take
                    // CommunityName, CityName, CountyName and ContactsPhone from these rows.
                    MDataTable data = action.Select(wheres) ?? new MDataTable();
                    string RequestPhone = string.Empty;
                    int row = 0;
                    foreach (MDataRow dr in data.Rows)
                    {
                        action.ResetTable("Report_PhoneMessage_detail");
                        row++;
                        action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                        action.Set("MessageCode", messageCode);
                        action.Set("SendCommunityCode", dr.Get("CommunityName", ""));
                        action.Set("SendCityName", dr.Get("CityName", ""));
                        action.Set("SendCountyName", dr.Get("CountyName", ""));
                        action.Set("SchoolCode", dr.Get("SchoolCode", ""));
                        // This method texts ContactsPhone, where DoCLetterAllLeaderSent2 uses
                        // LContactsPhone.
                        string phonenumber = dr.Get("ContactsPhone", "");
                        action.Set("PhoneNumber", phonenumber);
                        if (CheckPhoneIsAble(phonenumber))
                        {
                            phonenumberArr = phonenumberArr + phonenumber + ",";
                            // Same batching: an accepted number on every 100th school closes its
                            // batch with |.
                            if (row % 100 == 0)
                            {
                                RequestPhone = RequestPhone + phonenumber + "|";
                            }
                            else
                            {
                                RequestPhone = RequestPhone + phonenumber + ",";
                            }
                        }
                        if (!action.Insert()) { action.RollBack(); };
                    }
                    action.ResetTable("Report_PhoneMessage");
                    action.Set("MessageCode", messageCode);
                    action.Set("CreateDate", DateTime.Now);
                    action.Set("CreateUserCode", "admin");
                    action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发<打卡>(填报人员)");
                    action.Set("message", messageReque);
                    action.Set("SchoolCodeArr", lSchoolCode);
                    // Of the three methods, only this one sets lettertype.
                    action.Set("lettertype", 0);
                    if (!string.IsNullOrEmpty(phonenumberArr))
                    {
                        phonenumberArr = phonenumberArr.TrimEnd(',');
                        RequestPhone = RequestPhone.TrimEnd(',', '|');
                        string postdatajson1 = HttpUtility.UrlEncode(messageReque, System.Text.Encoding.Default);
                        // One request per batch, as in the school-leader method.
                        for (int i = 0; i < RequestPhone.Split('|').Length; i++)
                        {
                            string postdatajson = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + RequestPhone.Split('|')[i] + "&content=" + postdatajson1 + "&reqReport=true";                            
                            Root root = new Root();
                            string postResult = string.Empty;
                            try
                            {                              
                                postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", postdatajson);                              
                                // Each batch overwrites batchId and code, so the header keeps the
                                // reply of the last batch.
                                root = JsonConvert.DeserializeObject<Root>(postResult);
                                action.Set("batchId", root.batchId);
                                action.Set("code", root.code);
                            }
                            catch (Exception ex)
                            {
                                // An empty or non-JSON reply is logged as code 400.
                                root = Root.Parse(postResult);
                                if (root == null)
                                {
                                    action.Set("batchId", "");
                                    action.Set("code", 400);
                                }
                                else
                                {
                                    action.Set("batchId", root.batchId);
                                    action.Set("code", root.code);
                                }                               
                            }                            
                        }                        
                    }
                    // Header insert for the run; its title is what the guard at the top checks on
                    // later calls today.
                    if (!action.Insert()) { action.RollBack(); };
                }
                catch (System.Exception ex)
                {
                    // Errors end in a rollback and an error result, as in the other two methods.
                    action.RollBack();
                    retData.RetValue = ex.ToString();
                    retData.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion
    }
}
