/*
 * Texts the contacts of schools that have filed nothing for today, at most once a day per title
 * suffix. Each method checks Report_PhoneMessage for a header created today under its suffix,
 * reads the grade filter from adf_datadic, runs a status query over four report tables and keeps
 * schools marked '未报', optionally narrowed by school type. Inside one transaction on a single
 * MAction, it writes a Report_PhoneMessage_detail row per school, posts valid numbers in batches
 * through HttpGet2 and inserts the header under the same MessageCode. The methods differ in title
 * suffix, phone column and whether lettertype is set.
 */
using CYQ.Data;
using CYQ.Data.Cache;
using CYQ.Data.Table;
using Adf.Core.Entity;
using System;
using System.Data;
using System.IO.Compression;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Net.Sockets;
using Aspose.Cells;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        /// <summary>
        /// 催报短信自动群发(填报人员)
        /// </summary>
        public void DoCLetterAllSent(string conn, string message, string schooltypenamex)
        {
            // Sends to the filing contacts, read from each pending school's ContactsPhone column.
            // Nothing is returned; on failure the exception text goes into eModel.
            ExeMsgInfo eModel = new ExeMsgInfo();
            // Both stamps are taken at entry: nowts, with seconds, is the cutoff for the
            // ReportStatus test, and nowtss, a yyyy-MM-dd day, feeds every date filter and the
            // once-a-day guard.
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            // One MAction serves the whole run; ResetTable later points it at the dictionary, the
            // status query, report_school and the detail table, and its transaction covers all of
            // them.
            using (MAction mAction = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Once-a-day guard: titles are written as a yyyyMMddHHmmss stamp followed by the
                // suffix, so the leading % matches any stamp, and style 23 turns CreateDate into
                // yyyy-mm-dd to compare with nowtss. If such a header exists, the method does
                // nothing.
                if (!mAction.Exists("title like '%催报自动群发(填报人员)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    // Everything up to the header insert shares this transaction; the finally
                    // block ends it on every path.
                    mAction.BeginTransation();
                    try
                    {
                        mAction.ResetTable("adf_datadic");
                        // The grade list is a comma-separated dicvalue under diccode 'curgrade';
                        // an empty value gives no grade filter.
                        string grade = mAction.Select("diccode = 'curgrade'").Rows[0].Get<string>("dicvalue", "");
                        string wherestr = string.Empty;
                        if (!string.IsNullOrEmpty(grade))
                        {
                            string[] garea = grade.Split(',');
                            string gradestr = string.Empty;
                            int sc = 0;
                            // One LIKE per entry, joined with OR after doubling single quotes.
                            // Example: '1,3' gives grade like '%1%' or grade like '%3%'.
                            foreach (var g in garea)
                            {
                                if (sc == 0)
                                {
                                    gradestr += "grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    gradestr += " or grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                sc++;
                            }
                            // Restricts the status query to schools with at least one
                            // report_student row whose grade matches the list; it is appended
                            // after the final join.
                            wherestr = " where a000.SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
                        }
                        // Today's status per school. Rows are counted per school from four
                        // sources: '无人缺课' no-absence records on TianBiaoDate, student absences on
                        // AbsenceDate, '停课' suspensions on SuspnDate and emergencies created
                        // today. The largest count and earliest CreateDate are kept. With no rows
                        // the school is '未报'; otherwise '已报' when that CreateDate is not later
                        // than nowts, else '未及时报告'. The inner join drops schools whose
                        // CommunityName matches no CommunityCode.
                        string sql = "   select   a000.SchoolCode,a000.CountyName,a000.CommunityName, a000.isDirectly, \r\n             dbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,\r\n             a000.SchoolNumber,a003.OkCode,a003.CreateDate, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  \r\n              CASE   WHEN datediff(SECOND,a003.CreateDate,'" + nowts + "')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus \r\n             from  report_school  a000   inner join report_community \r\n            on report_community.CommunityCode=a000.CommunityName\r\n            left join  (\r\n            select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(\r\n            select  OkCode,SchoolCode,CreateDate from (select   \r\n            COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='" + nowtss + "'   \r\n            and WuRenLeiXing='无人缺课'  group by SchoolCode\r\n            union all \r\n            select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_student_absence \r\n             where AbsenceDate='" + nowtss + "'    group by SchoolCode\r\n            union all \r\n            select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension \r\n             where SuspnDate='" + nowtss + "'  and IsClasses='停课'  group by SchoolCode\r\n             union all \r\n            select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  \r\n            where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='" + nowtss + "'  group by SchoolCode) a002\r\n            )s001 group by SchoolCode \r\n                          ) a003  on  a003.SchoolCode=a000.SchoolCode " + wherestr;
                        string schooltypewhere = string.Empty;
                        if (!string.IsNullOrEmpty(schooltypenamex))
                        {
                            // Makes a quoted IN list from a comma list, with quotes doubled: 'A,B'
                            // becomes and SchoolTypeName in('A','B'). Empty input adds no filter.
                            schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                        }

                        string message2 = message;

                        // Passing the SELECT text to ResetTable lets the next Select apply a where
                        // clause to the query's result rows.
                        mAction.ResetTable(sql);
                        // Only schools with nothing filed today are texted; on-time and late
                        // filers are left out.
                        MDataTable mdt = mAction.Select("reportstatus='未报'" + schooltypewhere);
                        // One MessageCode links the header row to every detail row written in this
                        // run.
                        string guid = Guid.NewGuid().ToString();
                        string schoolcodes = string.Empty;
                        string schoolphones = string.Empty;
                        foreach (MDataRow mdr in mdt.Rows)
                        {
                            // The comma list of pending codes is stored later in SchoolCodeArr and
                            // is also used to re-read the schools.
                            schoolcodes += mdr.Get<string>("SchoolCode", "") + ",";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes = schoolcodes.TrimEnd(',');
                        }
                        // The status query does not project CityName, so the pending schools are
                        // read again from report_school to fill the detail rows.
                        mAction.ResetTable("report_school");
                        string schoolcodes2 = string.Empty;
                        if (string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes2 = "''";
                        }
                        foreach (var scl in schoolcodes.Split(','))
                        {
                            // Quotes each code for the IN list; codes S1,S2 become 'S1','S2' once
                            // the trailing comma is trimmed.
                            schoolcodes2 += "'" + scl.Replace("'", "''") + "',";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes2))
                        {
                            schoolcodes2 = schoolcodes2.TrimEnd(',');
                        }
                        string wherestr2 = " schoolcode in (" + schoolcodes2 + ")";
                        // A null result becomes an empty table, so the loop below just runs zero
                        // times.
                        MDataTable lt = mAction.Select(wherestr2) ?? new MDataTable();
                        string phonestr = string.Empty;
                        // phones counts every school visited, whether or not its number is valid;
                        // it decides where batch breaks fall.
                        int phones = 0;
                        foreach (MDataRow lMessageRow in lt.Rows)
                        {
                            // Needed on the first pass to move from report_school to the detail
                            // table; later passes reset to the same table.
                            mAction.ResetTable("Report_PhoneMessage_detail");
                            phones++;
                            // Every pending school gets a detail row, even when its number fails
                            // CheckPhoneIsAble. SendCommunityCode takes the school's CommunityName
                            // column.
                            mAction.Set("MessageDetailCode", Guid.NewGuid().ToString())
                              .Set("MessageCode", guid)
                              .Set("SendCommunityCode", lMessageRow.Get<string>("CommunityName", ""))
                              .Set("SendCityName", lMessageRow.Get<string>("CityName", ""))
                              .Set("SendCountyName", lMessageRow.Get<string>("CountyName", ""))
                              .Set("SchoolCode", lMessageRow.Get<string>("SchoolCode", ""));
                            string l_tel = lMessageRow.Get<string>("ContactsPhone", "");
                            mAction.Set("PhoneNumber", l_tel);
                            // Only numbers that pass CheckPhoneIsAble are sent. When phones
                            // reaches a multiple of 100, the number ends with '|' rather than ','.
                            // With 250 valid schools, breaks fall after the 100th and 200th,
                            // giving batches of 100, 100 and 50. Invalid numbers still advance
                            // phones, so a batch can hold fewer.
                            if (CheckPhoneIsAble(l_tel))
                            {
                                schoolphones += l_tel + ",";
                                if (phones % 100 == 0)
                                {
                                    phonestr += l_tel + "|";
                                }
                                else
                                {
                                    phonestr += l_tel + ",";
                                }
                            }
                            if (!mAction.Insert())
                            {
                                mAction.RollBack();
                            }
                        }
                        // Header row for the run. Its title, a timestamp plus this method's
                        // suffix, is what the guard at the top matches later the same day;
                        // lettertype is 0.
                        mAction.ResetTable("Report_PhoneMessage");
                        mAction.Set("MessageCode", guid)
                             .Set("CreateDate", DateTime.Now)
                             .Set("CreateUserCode", "admin").Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发(填报人员)")
                             .Set("message", message2)
                             .Set("SchoolCodeArr", schoolcodes)
                             .Set("lettertype", 0);
                        // If no pending school had a valid number, no SMS call is made and the
                        // header is inserted without batchId or code being set.
                        if (!string.IsNullOrEmpty(schoolphones))
                        {
                            schoolphones = schoolphones.TrimEnd(',');
                            // Strips the trailing separator, which is '|' when the last counted
                            // school was a multiple of 100.
                            phonestr = phonestr.TrimEnd(',', '|');
                            #region 云南深圳平台
                            // The text is URL-encoded once, in the system's default ANSI code
                            // page, and reused for every batch.
                            string code = System.Web.HttpUtility.UrlEncode(message2, System.Text.Encoding.Default);
                            // One request per '|' batch. Each reply overwrites batchId and code on
                            // the pending header row, so only the last batch's result is stored.
                            for (int si = 0; si < phonestr.Split('|').Length; si++)
                            {
                                // destAddr carries one batch of comma-separated numbers; the
                                // message travels as the already-encoded content value.
                                string URL2 = "username=SMS_USERNAME" + "&password=SMS_PASSWORD" + "&destAddr=" + phonestr.Split('|')[si] +
                                            "&content=" + code + "&reqReport=true";
                                Root returnValue2 = new Root();
                                string postResult = string.Empty;
                                try
                                {
                                    // HttpGet2 gets the endpoint and the query string as separate
                                    // arguments; the reply is read as JSON for Root.
                                    postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", URL2);
                                    returnValue2 = JsonConvert.DeserializeObject<Root>(postResult);
                                    mAction.Set("batchId", returnValue2.batchId);
                                    mAction.Set("code", returnValue2.code);

                                }
                                catch (Exception ex)
                                {
                                    // If HttpGet2 threw, postResult is still empty and
                                    // deserializes to null. If the reply itself was empty, the
                                    // property access above threw after a null result. Both cases
                                    // store code 400 and an empty batchId, and so does a reply
                                    // body that is not JSON.
                                    returnValue2 = Root.Parse(postResult);
                                    if (returnValue2 == null)
                                    {
                                        mAction.Set("batchId", "");
                                        mAction.Set("code", 400);
                                    }
                                    else
                                    {
                                        mAction.Set("batchId", returnValue2.batchId);
                                        mAction.Set("code", returnValue2.code);
                                    }
                                }
                            }
                            #endregion
                        }
                        // Inserted after every batch has been posted. A failed insert rolls back
                        // the detail rows written above.
                        if (!mAction.Insert())
                        {
                            mAction.RollBack();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled by the inner catch, from the queries, the
                        // detail loop or the insert, rolls back all rows written so far.
                        mAction.RollBack();
                        eModel.RetValue = ex.ToString();
                        eModel.RetStatus = ResultType.Error;
                    }
                    finally
                    {
                        // Ends the transaction whether the block completed, rolled back or threw.
                        mAction.EndTransation();
                    }
                }
            }
        }

        /// <summary>
        /// 催报短信自动群发(分管校级领导)
        /// </summary>
        public void DoCLetterAllLeaderSent(string conn, string message, string schooltypenamex)
        {
            // Sends to the school-level leaders: the flow matches DoCLetterAllSent, but it reads
            // each school's LContactsPhone column and leaves lettertype unset on the header.
            ExeMsgInfo eModel = new ExeMsgInfo();
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction mAction = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Same once-a-day guard with this method's own suffix, so a send to filing
                // contacts earlier today does not block this one.
                if (!mAction.Exists("title like '%催报自动群发(分管校级领导)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    mAction.BeginTransation();
                    try
                    {
                        mAction.ResetTable("adf_datadic");
                        // Same 'curgrade' lookup as the other methods; an empty value drops the
                        // grade restriction.
                        string grade = mAction.Select("diccode = 'curgrade'").Rows[0].Get<string>("dicvalue", "");
                        string wherestr = string.Empty;
                        if (!string.IsNullOrEmpty(grade))
                        {
                            string[] garea = grade.Split(',');
                            string gradestr = string.Empty;
                            int sc = 0;
                            foreach (var g in garea)
                            {
                                if (sc == 0)
                                {
                                    gradestr += "grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    gradestr += " or grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                sc++;
                            }
                            // The grade clause is built the same way as in DoCLetterAllSent:
                            // '%entry%' patterns joined by OR.
                            wherestr = " where a000.SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
                        }
                        // The same status query as in DoCLetterAllSent, so the same schools are
                        // picked as pending; leaders and filing contacts get the same school set
                        // for a given moment.
                        string sql = "   select   a000.SchoolCode,a000.CountyName,a000.CommunityName, a000.isDirectly, \r\n             dbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,\r\n             a000.SchoolNumber,a003.OkCode,a003.CreateDate, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  \r\n              CASE   WHEN datediff(SECOND,a003.CreateDate,'" + nowts + "')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus \r\n             from  report_school  a000   inner join report_community \r\n            on report_community.CommunityCode=a000.CommunityName\r\n            left join  (\r\n            select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(\r\n            select  OkCode,SchoolCode,CreateDate from (select   \r\n            COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='" + nowtss + "'   \r\n            and WuRenLeiXing='无人缺课'  group by SchoolCode\r\n            union all \r\n            select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_student_absence \r\n             where AbsenceDate='" + nowtss + "'    group by SchoolCode\r\n            union all \r\n            select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension \r\n             where SuspnDate='" + nowtss + "'  and IsClasses='停课'  group by SchoolCode\r\n             union all \r\n            select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  \r\n            where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='" + nowtss + "'  group by SchoolCode) a002  \r\n            )s001 group by SchoolCode \r\n            ) a003  on  a003.SchoolCode=a000.SchoolCode " + wherestr;
                        string schooltypewhere = string.Empty;
                        if (!string.IsNullOrEmpty(schooltypenamex))
                        {
                            // Optional school-type filter; a comma list like 'A,B' becomes
                            // in('A','B').
                            schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                        }

                        string message2 = message;

                        mAction.ResetTable(sql);
                        // Only '未报' schools are kept; the type filter is ANDed onto that
                        // condition.
                        MDataTable mdt = mAction.Select("reportstatus='未报'" + schooltypewhere);
                        string guid = Guid.NewGuid().ToString();
                        string schoolcodes = string.Empty;
                        string schoolphones = string.Empty;
                        foreach (MDataRow mdr in mdt.Rows)
                        {
                            schoolcodes += mdr.Get<string>("SchoolCode", "") + ",";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes = schoolcodes.TrimEnd(',');
                        }
                        // Re-reads the pending schools from report_school, which is where
                        // LContactsPhone and CityName are taken from; the status query projects
                        // neither.
                        mAction.ResetTable("report_school");
                        string schoolcodes2 = string.Empty;
                        if (string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes2 = "''";
                        }
                        // Each code is quoted and its quotes doubled for the IN list.
                        foreach (var scl in schoolcodes.Split(','))
                        {
                            schoolcodes2 += "'" + scl.Replace("'", "''") + "',";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes2))
                        {
                            schoolcodes2 = schoolcodes2.TrimEnd(',');
                        }
                        string wherestr2 = " schoolcode in (" + schoolcodes2 + ")";
                        // Falls back to an empty table when Select yields null, so no detail rows
                        // are written.
                        MDataTable lt = mAction.Select(wherestr2) ?? new MDataTable();
                        string phonestr = string.Empty;
                        // Counts every school row, so a batch break follows each hundredth school,
                        // valid number or not.
                        int phones = 0;
                        foreach (MDataRow lMessageRow in lt.Rows)
                        {
                            mAction.ResetTable("Report_PhoneMessage_detail");
                            // Each pending school gets a detail row under the shared MessageCode,
                            // whether or not its leader number is usable.
                            phones++;
                            mAction.Set("MessageDetailCode", Guid.NewGuid().ToString())
                              .Set("MessageCode", guid)
                              .Set("SendCommunityCode", lMessageRow.Get<string>("CommunityName", ""))
                              .Set("SendCityName", lMessageRow.Get<string>("CityName", ""))
                              .Set("SendCountyName", lMessageRow.Get<string>("CountyName", ""))
                              .Set("SchoolCode", lMessageRow.Get<string>("SchoolCode", ""));
                            // The leader's number, not the filing contact's; an empty value is
                            // stored on the detail row but not sent.
                            string l_tel = lMessageRow.Get<string>("LContactsPhone", "");
                            mAction.Set("PhoneNumber", l_tel);
                            if (CheckPhoneIsAble(l_tel))
                            {
                                schoolphones += l_tel + ",";
                                // Batch separator logic as in DoCLetterAllSent: '|' after every
                                // hundredth school, ',' otherwise.
                                if (phones % 100 == 0)
                                {
                                    phonestr += l_tel + "|";
                                }
                                else
                                {
                                    phonestr += l_tel + ",";
                                }
                            }
                            if (!mAction.Insert())
                            {
                                mAction.RollBack();
                            }
                        }
                        // Header row under the leader suffix; unlike the other two methods,
                        // lettertype is not set here.
                        mAction.ResetTable("Report_PhoneMessage");
                        mAction.Set("MessageCode", guid)
                             .Set("CreateDate", DateTime.Now)
                             .Set("CreateUserCode", "admin").Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发(分管校级领导)")
                             .Set("message", message2)
                             .Set("SchoolCodeArr", schoolcodes);
                        // Skips all SMS calls when no leader number passed CheckPhoneIsAble.
                        if (!string.IsNullOrEmpty(schoolphones))
                        {
                            schoolphones = schoolphones.TrimEnd(',');
                            // Removes whichever separator ends the list, so the last batch has no
                            // empty trailing entry.
                            phonestr = phonestr.TrimEnd(',', '|');
                            #region 云南深圳平台
                            string code = System.Web.HttpUtility.UrlEncode(message2, System.Text.Encoding.Default);
                            // Each batch is posted separately, and the header keeps the batchId
                            // and code of the final one.
                            for (int si = 0; si < phonestr.Split('|').Length; si++)
                            {
                                string URL2 = "username=SMS_USERNAME" + "&password=SMS_PASSWORD" + "&destAddr=" + phonestr.Split('|')[si] +
                                            "&content=" + code + "&reqReport=true";
                                Root returnValue2 = new Root();
                                string postResult = string.Empty;
                                try
                                {
                                    // The query string carries the credentials, one batch in
                                    // destAddr and the encoded text in content.
                                    postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", URL2);
                                    returnValue2 = JsonConvert.DeserializeObject<Root>(postResult);
                                    mAction.Set("batchId", returnValue2.batchId);
                                    mAction.Set("code", returnValue2.code);
                                }
                                catch (Exception ex)
                                {
                                    // An empty, null or non-JSON reply stores code 400.
                                    returnValue2 = Root.Parse(postResult);
                                    if (returnValue2 == null)
                                    {
                                        mAction.Set("batchId", "");
                                        mAction.Set("code", 400);
                                    }
                                    else
                                    {
                                        mAction.Set("batchId", returnValue2.batchId);
                                        mAction.Set("code", returnValue2.code);
                                    }
                                }
                            }
                            #endregion
                        }
                        // The header is written last, after every batch has been posted; a failed
                        // insert rolls back the detail rows.
                        if (!mAction.Insert())
                        {
                            mAction.RollBack();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rolls back everything written in this run and stores the exception text
                        // in eModel.
                        mAction.RollBack();
                        eModel.RetValue = ex.ToString();
                        eModel.RetStatus = ResultType.Error;
                    }
                    finally
                    {
                        // Runs on every path, including after a rollback.
                        mAction.EndTransation();
                    }
                }
            }
        }

        /// <summary>
        /// 催报短信自动群发2(填报人员)
        /// </summary>
        public void DoCLetterAllSent2(string conn, string message, string schooltypenamex)
        {
            // A second send to filing contacts: same selection and batching as DoCLetterAllSent,
            // but under its own title suffix. It passes message straight through and sets
            // lettertype 0.
            ExeMsgInfo eModel = new ExeMsgInfo();
            string nowts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string nowtss = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction mAction = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // The suffix here carries a '2', so the first method's pattern does not match it;
                // each method has its own daily run.
                if (!mAction.Exists("title like '%催报自动群发2(填报人员)' and CONVERT(varchar(100),CreateDate,23)='" + nowtss + "'"))
                {
                    mAction.BeginTransation();
                    try
                    {
                        mAction.ResetTable("adf_datadic");
                        // Reads the 'curgrade' dictionary value; its comma-separated entries
                        // become LIKE patterns on report_student.grade.
                        string grade = mAction.Select("diccode = 'curgrade'").Rows[0].Get<string>("dicvalue", "");
                        string wherestr = string.Empty;
                        if (!string.IsNullOrEmpty(grade))
                        {
                            string[] garea = grade.Split(',');
                            string gradestr = string.Empty;
                            int sc = 0;
                            foreach (var g in garea)
                            {
                                if (sc == 0)
                                {
                                    gradestr += "grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    gradestr += " or grade like '%" + g.Replace("'", "''") + "%'";
                                }
                                sc++;
                            }
                            // Only schools with a student in one of the listed grades take part.
                            wherestr = " where a000.SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
                        }
                        // Same status query as the other two methods; '未报' means none of the four
                        // report sources has a row for the school today.
                        string sql = "   select   a000.SchoolCode,a000.CountyName,a000.CommunityName, a000.isDirectly, \r\n             dbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,\r\n             a000.SchoolNumber,a003.OkCode,a003.CreateDate, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  \r\n              CASE   WHEN datediff(SECOND,a003.CreateDate,'" + nowts + "')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus \r\n             from  report_school  a000   inner join report_community \r\n            on report_community.CommunityCode=a000.CommunityName\r\n            left join  (\r\n            select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(\r\n            select  OkCode,SchoolCode,CreateDate from (select   \r\n            COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='" + nowtss + "'   \r\n            and WuRenLeiXing='无人缺课'  group by SchoolCode\r\n            union all \r\n            select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_student_absence \r\n             where AbsenceDate='" + nowtss + "'    group by SchoolCode\r\n            union all \r\n            select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension \r\n             where SuspnDate='" + nowtss + "'  and IsClasses='停课'  group by SchoolCode\r\n             union all \r\n            select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  \r\n            where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='" + nowtss + "'  group by SchoolCode) a002\r\n            )s001 group by SchoolCode \r\n                          ) a003  on  a003.SchoolCode=a000.SchoolCode " + wherestr;
                        string schooltypewhere = string.Empty;
                        if (!string.IsNullOrEmpty(schooltypenamex))
                        {
                            // Quote-doubled school type names form the IN list; an empty argument
                            // means all types.
                            schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                        }

                        // The query text serves as the table for the next Select, which filters
                        // its result rows.
                        mAction.ResetTable(sql);
                        MDataTable mdt = mAction.Select("reportstatus='未报'" + schooltypewhere);
                        string guid = Guid.NewGuid().ToString();
                        string schoolcodes = string.Empty;
                        string schoolphones = string.Empty;
                        foreach (MDataRow mdr in mdt.Rows)
                        {
                            // Pending codes are joined with commas; SchoolCodeArr on the header
                            // stores the list after the trailing comma is trimmed.
                            schoolcodes += mdr.Get<string>("SchoolCode", "") + ",";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes = schoolcodes.TrimEnd(',');
                        }
                        // Reads the full school rows again for the detail fields the status query
                        // lacks, such as CityName.
                        mAction.ResetTable("report_school");
                        string schoolcodes2 = string.Empty;
                        if (string.IsNullOrEmpty(schoolcodes))
                        {
                            schoolcodes2 = "''";
                        }
                        foreach (var scl in schoolcodes.Split(','))
                        {
                            // Builds the quoted IN list; with no pending schools the loop still
                            // runs once, over a single empty code.
                            schoolcodes2 += "'" + scl.Replace("'", "''") + "',";
                        }
                        if (!string.IsNullOrEmpty(schoolcodes2))
                        {
                            schoolcodes2 = schoolcodes2.TrimEnd(',');
                        }
                        string wherestr2 = " schoolcode in (" + schoolcodes2 + ")";
                        // Null is replaced by an empty table, so the loop needs no null check.
                        MDataTable lt = mAction.Select(wherestr2) ?? new MDataTable();
                        string phonestr = string.Empty;
                        int phones = 0;
                        foreach (MDataRow lMessageRow in lt.Rows)
                        {
                            mAction.ResetTable("Report_PhoneMessage_detail");
                            // phones rises for every school, so batch boundaries depend on school
                            // order, not on how many numbers were valid.
                            phones++;
                            mAction.Set("MessageDetailCode", Guid.NewGuid().ToString())
                              .Set("MessageCode", guid)
                              .Set("SendCommunityCode", lMessageRow.Get<string>("CommunityName", ""))
                              .Set("SendCityName", lMessageRow.Get<string>("CityName", ""))
                              .Set("SendCountyName", lMessageRow.Get<string>("CountyName", ""))
                              .Set("SchoolCode", lMessageRow.Get<string>("SchoolCode", ""));
                            // Filing-contact number, as in DoCLetterAllSent.
                            string l_tel = lMessageRow.Get<string>("ContactsPhone", "");
                            mAction.Set("PhoneNumber", l_tel);
                            if (CheckPhoneIsAble(l_tel))
                            {
                                schoolphones += l_tel + ",";
                                // A hundredth school ends its number with '|', starting a new
                                // batch; with 150 valid schools the batches are 100 and 50.
                                if (phones % 100 == 0)
                                {
                                    phonestr += l_tel + "|";
                                }
                                else
                                {
                                    phonestr += l_tel + ",";
                                }
                            }
                            if (!mAction.Insert())
                            {
                                mAction.RollBack();
                            }
                        }
                        // Header for this run; its title is what the guard for this method matches
                        // later today.
                        mAction.ResetTable("Report_PhoneMessage");
                        mAction.Set("MessageCode", guid)
                             .Set("CreateDate", DateTime.Now)
                             .Set("CreateUserCode", "admin").Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发2(填报人员)")
                             .Set("message", message)
                             .Set("SchoolCodeArr", schoolcodes)
                             .Set("lettertype", 0);
                        // No valid number means no HTTP call, but the header row is still written.
                        if (!string.IsNullOrEmpty(schoolphones))
                        {
                            schoolphones = schoolphones.TrimEnd(',');
                            phonestr = phonestr.TrimEnd(',', '|');
                            #region 云南深圳平台
                            // message is encoded once and reused for every batch.
                            string code = System.Web.HttpUtility.UrlEncode(message, System.Text.Encoding.Default);
                            // One request per batch; the last reply decides the stored batchId and
                            // code.
                            for (int si = 0; si < phonestr.Split('|').Length; si++)
                            {
                                string URL2 = "username=SMS_USERNAME" + "&password=SMS_PASSWORD" + "&destAddr=" + phonestr.Split('|')[si] +
                                            "&content=" + code + "&reqReport=true";
                                Root returnValue2 = new Root();
                                string postResult = string.Empty;
                                try
                                {
                                    postResult = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", URL2);
                                    returnValue2 = JsonConvert.DeserializeObject<Root>(postResult);
                                    // Values are stored on the pending header row, not on detail
                                    // rows.
                                    mAction.Set("batchId", returnValue2.batchId);
                                    mAction.Set("code", returnValue2.code);

                                }
                                catch (Exception ex)
                                {
                                    // An empty, null or non-JSON reply stores code 400.
                                    returnValue2 = Root.Parse(postResult);
                                    if (returnValue2 == null)
                                    {
                                        mAction.Set("batchId", "");
                                        mAction.Set("code", 400);
                                    }
                                    else
                                    {
                                        mAction.Set("batchId", returnValue2.batchId);
                                        mAction.Set("code", returnValue2.code);
                                    }
                                }
                            }
                            #endregion
                        }
                        // Inserting the header after the batch loop means it holds the final
                        // batch's result; if it fails, the rollback also removes the detail rows.
                        if (!mAction.Insert())
                        {
                            mAction.RollBack();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rolls back the whole run and records the exception text in eModel.
                        mAction.RollBack();
                        eModel.RetValue = ex.ToString();
                        eModel.RetStatus = ResultType.Error;
                    }
                    finally
                    {
                        // Ends the transaction on every path.
                        mAction.EndTransation();
                    }
                }

            }
        }
    }
}
