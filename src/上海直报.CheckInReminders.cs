/*
 * Sends daily SMS reminders about the noon check-in (午检打卡) and records each send as one
 * Report_PhoneMessage header row plus Report_PhoneMessage_detail rows linked by a shared
 * MessageCode GUID. The first two methods build one SQL query that counts a school as done when it
 * has a Report_NoonSignIn row dated today or a whole-school 停课 entry in Report_Suspension for
 * today, limited to schools with students in the grades stored under curgrade in adf_datadic.
 * DoCLetterAllLeaderSentK texts the LContactsPhone of every school still not done, in batches,
 * while DoCLetterAreaLeaderSentK counts such schools per district and texts the fzcellphone
 * numbers of district users. Both skip the whole run when a header with their title suffix already
 * exists for today, and they do all their writes inside one MAction transaction.
 * DoSendJXRAreaLeaderMessage instead takes per-district counts from GetDayList and passes a
 * formatted text to InsertPhoneMessage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using CYQ.Data.Cache;
using CYQ.Data.Table;
using Aspose.Cells;
using System.Web;
using CYQ.Data;
using Newtonsoft.Json;
using System.Linq;
using System.ServiceModel;
using Adf.Core.Entity;

#pragma warning disable SYSLIB0014 // 类型或成员已过时

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        /// <summary>
        /// Texts the school-level contact (LContactsPhone) of each school that has neither checked
        /// in nor been suspended today, optionally limited to the school types in schooltypenamex,
        /// and logs one detail row per school plus one header row for the whole run.
        /// </summary>
        public void DoCLetterAllLeaderSentK(string conn, string message, string schooltypenamex)
        {
            ExeMsgInfo msgInfo = new ExeMsgInfo();
            // The yyyy-MM-dd form matches SQL Server's CONVERT style 23, so the string comparisons
            // against CreateDate below test the calendar date only.
            string date1 = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction sysAccount = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // The title written below is a yyyyMMddHHmmss timestamp followed by this suffix,
                // so the leading-wildcard LIKE matches any run saved today and makes a repeat call
                // on the same day do nothing.
                bool bl = sysAccount.Exists("title like '%催报自动群发<打卡>(分管校级领导)' and CONVERT(varchar(100),CreateDate,23)='" + date1 + "'");
                if (!bl)
                {
                    // The detail inserts, the header insert and the SMS calls all run inside this
                    // transaction, and the catch rolls it back on any exception.
                    sysAccount.BeginTransation();
                    try
                    {
                        // The same MAction is repointed with ResetTable before each query or
                        // insert, so every Set/Insert below goes to whichever table was named
                        // last.
                        sysAccount.ResetTable("adf_datadic");
                        //获取当前年级
                        string curgrade = sysAccount.Select("diccode = 'curgrade'").Rows[0].Get<string>("dicvalue", "");




                        //过滤年级
                        string wherNew = string.Empty;
                        // With curgrade "一年级,二年级" the loop yields "grade like '%一年级%' or grade
                        // like '%二年级%'". With an empty curgrade no grade filter is added.
                        if (!string.IsNullOrEmpty(curgrade))
                        {
                            string[] arr = curgrade.Split(',');
                            string gradestr = string.Empty;
                            int n = 0;
                            foreach (string item in arr)
                            {
                                if (n == 0)
                                {
                                    gradestr = gradestr + "grade like '%" + item.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    gradestr = gradestr + " or grade like '%" + item.Replace("'", "''") + "%'";
                                }
                                n++;
                            }

                            // Wraps the OR list in parentheses so the filter keeps only schools
                            // with at least one matching report_student row; the outer select is
                            // aliased s001 in the query below.
                            wherNew = " where SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
                        }

                        //获取当日未上报



                        string sql = @"  select Contacts,ContactsPhone,SchoolLeaders,LContactsPhone,CityName,SchoolTypeName,CommunityName,CountyName,CommunityName2,SchoolCode,SchoolName,(case when isSigin>0 then '已午检打卡' else '未午检打卡' end)isSiginStr from (
select a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName as CommunityName2,a.SchoolCode,a.SchoolName,(COUNT(c.SignInCode)+COUNT(d.SchoolCode))as'isSigin' 
from report_school a 
inner join report_community b on a.CommunityName=b.CommunityCode
left join (select * from Report_NoonSignIn where CONVERT(varchar(100),CreateDate,23)='" + date1 + @"') c on a.SchoolCode=c.SchoolCode
left join (select SchoolCode  from Report_Suspension where SuspnDate='" + date1 + "' and IsClasses='停课' and SuspensionType='全校')d on a.SchoolCode=d.SchoolCode\r\ngroup by a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName,a.SchoolCode,a.SchoolName\r\n)s001 " + wherNew + "";



                        // With schooltypenamex "小学,初中" the commas become quote-comma-quote, giving
                        // " and SchoolTypeName in('小学','初中')".
                        string schooltypewhere = string.Empty;
                        if (!string.IsNullOrEmpty(schooltypenamex))
                        {
                            schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                        }


                        string contents = message;

                        // The composed query becomes the source, and Select adds the
                        // unchecked-school condition and the optional type filter as its where
                        // clause.
                        sysAccount.ResetTable(sql);
                        // isSigin adds the count of today's sign-in rows to the count of today's
                        // whole-school suspensions, so a school with, for example, two sign-ins or
                        // one suspension gets isSigin above zero and is treated as done; only
                        // schools with zero of both come back here.
                        MDataTable dtdata = sysAccount.Select("isSiginStr='未午检打卡'" + schooltypewhere + "");

                        // This one GUID is stored on every detail row and on the header so the
                        // rows of one run can be joined.
                        string code = Guid.NewGuid().ToString();

                        string schoolcodearr = string.Empty;

                        string allsendphone = string.Empty;

                        // Builds a comma-separated list of the unchecked school codes. The list is
                        // trimmed of its trailing comma and later saved as SchoolCodeArr on the
                        // header.
                        foreach (MDataRow dr123 in dtdata.Rows)
                        {
                            schoolcodearr += dr123.Get<string>("SchoolCode", "") + ",";
                        }

                        if (!string.IsNullOrEmpty(schoolcodearr))
                        {
                            schoolcodearr = schoolcodearr.TrimEnd(',');
                        }

                        sysAccount.ResetTable("report_school");
                        string strschcodemh = string.Empty;
                        if (string.IsNullOrEmpty(schoolcodearr))
                        {
                            strschcodemh = "''";
                        }
                        // For schoolcodearr "S1,S2" this produces "'S1','S2'" once the trailing
                        // comma is trimmed, with each code's quotes doubled for SQL.
                        foreach (var item in schoolcodearr.Split(','))
                        {
                            strschcodemh = strschcodemh + "'" + item.Replace("'", "''") + "',";
                        }
                        if (!string.IsNullOrEmpty(strschcodemh))
                        {
                            strschcodemh = strschcodemh.TrimEnd(',');
                        }
                        string wherecondx = " schoolcode in (" + strschcodemh + ")";
                        // The school rows are read again from report_school by code to get their
                        // contact and area columns. A null result becomes an empty table, so the
                        // loop below inserts nothing.
                        MDataTable dt = sysAccount.Select(wherecondx) ?? new MDataTable();

                        string phonestr = string.Empty;
                        // jj counts every school row, whether or not its number passes
                        // CheckPhoneIsAble. That count decides where the 100-row batch breaks
                        // fall.
                        int jj = 0;
                        foreach (MDataRow mmm in dt.Rows)
                        {
                            // ResetTable is called on every pass because each Insert must target
                            // the detail table.
                            sysAccount.ResetTable("Report_PhoneMessage_detail");
                            jj = jj + 1;
                            sysAccount.Set("MessageDetailCode", Guid.NewGuid().ToString());
                            sysAccount.Set("MessageCode", code);
                            sysAccount.Set("SendCommunityCode", mmm.Get<string>("CommunityName", ""));
                            sysAccount.Set("SendCityName", mmm.Get<string>("CityName", ""));
                            sysAccount.Set("SendCountyName", mmm.Get<string>("CountyName", ""));
                            sysAccount.Set("SchoolCode", mmm.Get<string>("SchoolCode", ""));

                            // Each detail row stores the number as read, even one that
                            // CheckPhoneIsAble rejects. Only numbers that pass the check are
                            // queued for sending.
                            string phonex = mmm.Get<string>("LContactsPhone", "");

                            sysAccount.Set("PhoneNumber", phonex);
                            if (CheckPhoneIsAble(phonex))
                            {
                                allsendphone += phonex + ",";

                                // For a usable number on the 100th, 200th and later rows, a '|' is
                                // appended instead of a comma. For 250 usable rows this gives
                                // three batches of 100, 100 and 50 numbers.
                                if (jj % 100 == 0)
                                {
                                    phonestr += phonex + "|";
                                }
                                else
                                {
                                    phonestr += phonex + ",";
                                }
                            }

                            // A failed detail insert rolls the transaction back, but the loop
                            // still goes on to the following rows.
                            bool result001 = sysAccount.Insert();
                            if (!result001)
                            {
                                sysAccount.RollBack();
                            }
                        }

                        // The header row is filled in here and inserted only after the SMS batches
                        // have run, so it can also take the gateway's batchId and code.
                        sysAccount.ResetTable("Report_PhoneMessage");
                        sysAccount.Set("MessageCode", code);
                        sysAccount.Set("CreateDate", DateTime.Now);
                        sysAccount.Set("CreateUserCode", "admin");
                        // The timestamp prefix plus the fixed suffix is the pattern that the
                        // same-day Exists check at the top looks for.
                        sysAccount.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发<打卡>(分管校级领导)");
                        sysAccount.Set("message", contents);
                        sysAccount.Set("SchoolCodeArr", schoolcodearr);


                        // When no number passed CheckPhoneIsAble, nothing is sent, and the header
                        // is saved without batchId or code.
                        if (!string.IsNullOrEmpty(allsendphone))
                        {
                            allsendphone = allsendphone.TrimEnd(',');
                            // A trailing ',' or '|' (when the count is an exact multiple of 100)
                            // is removed, so the split yields no empty last batch.
                            phonestr = phonestr.TrimEnd(',', '|');
                            // The message is URL-encoded once with Encoding.Default and reused for
                            // every batch.
                            string urlEncodemessageContent = HttpUtility.UrlEncode(contents, Encoding.Default);


                            // Each '|'-separated batch, a comma list of up to 100 numbers, goes
                            // out as its own request. Every reply sets batchId and code on the
                            // same pending header, so the header row stores the values from the
                            // last batch.
                            for (int i = 0; i < phonestr.Split('|').Length; i++)
                            {
                                // destAddr takes the batch's comma-separated numbers and content
                                // takes the encoded message. The request also sets reqReport=true.
                                string parm = @"username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + phonestr.Split('|')[i] + @"&content=" + urlEncodemessageContent + @"&reqReport=true";
                                Root rootobj = new Root();
                                string resultOrder002 = string.Empty;
                                try
                                {
                                    resultOrder002 = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);


                                    // The JSON reply is mapped onto Root, and its batchId and code
                                    // are copied onto the header.
                                    rootobj = JsonConvert.DeserializeObject<Root>(resultOrder002);

                                    sysAccount.Set("batchId", rootobj.batchId);
                                    sysAccount.Set("code", rootobj.code);
                                }
                                catch (Exception exs)
                                {
                                    // If the request or the JSON parse throws, Root.Parse is tried
                                    // on whatever text was received, which is empty when the
                                    // request itself failed. A null result is stored as an empty
                                    // batchId with code 400.
                                    rootobj = Root.Parse(resultOrder002);
                                    if (rootobj == null)
                                    {
                                        sysAccount.Set("batchId", "");
                                        sysAccount.Set("code", 400);
                                    }
                                    else
                                    {
                                        sysAccount.Set("batchId", rootobj.batchId);
                                        sysAccount.Set("code", rootobj.code);
                                    }
                                }
                            }

                        }

                        // The single header insert for this run, made whether or not any SMS was
                        // sent.
                        bool result002 = sysAccount.Insert();
                        if (!result002)
                        {
                            sysAccount.RollBack();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception rolls back the transaction, and its text is kept in
                        // msgInfo with an Error status.
                        sysAccount.RollBack();
                        msgInfo.RetValue = ex.ToString();
                        msgInfo.RetStatus = ResultType.Error;
                    }
                    finally
                    {
                        // EndTransation runs after both the success path and the rollback path.
                        sysAccount.EndTransation();
                    }
                }
            }
        }

        /// <summary>
        /// Texts district-level users, one message per district, when the district has filtered
        /// schools that have not checked in today. This runs in two passes, one for 幼儿园/托育点 schools
        /// and one for all other school types.
        /// </summary>
        public void DoCLetterAreaLeaderSentK(string conn, string message, string schooltypenamex)
        {
            ExeMsgInfo msgInfo = new ExeMsgInfo();
            string date1 = DateTime.Now.ToString("yyyy-MM-dd");
            using (MAction sysAccount = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                // Same once-a-day check as the all-school method, but with this method's own title
                // suffix, so the two methods are throttled separately.
                bool bl = sysAccount.Exists("title like '%催报自动群发<打卡>(区领导人)' and CONVERT(varchar(100),CreateDate,23)='" + date1 + "'");
                if (!bl)
                {
                    sysAccount.BeginTransation();
                    try
                    {
                        //过滤年级
                        sysAccount.ResetTable("adf_datadic");
                        //获取当前年级
                        string curgrade = sysAccount.Select("diccode = 'curgrade'").Rows[0].Get<string>("dicvalue", "");

                        string wherNew = string.Empty;
                        if (!string.IsNullOrEmpty(curgrade))
                        {
                            string[] arr = curgrade.Split(',');
                            string gradestr = string.Empty;
                            int n = 0;
                            foreach (string item in arr)
                            {
                                if (n == 0)
                                {
                                    gradestr = gradestr + "grade like '%" + item.Replace("'", "''") + "%'";
                                }
                                else
                                {
                                    gradestr = gradestr + " or grade like '%" + item.Replace("'", "''") + "%'";
                                }
                                n++;
                            }

                            // Starts with "and" because the query below supplies "where 1=1" for
                            // this filter and the school-type filters to append to.
                            wherNew = "  and s001.SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
                        }

                        string schooltypewhere = string.Empty;
                        if (!string.IsNullOrEmpty(schooltypenamex))
                        {
                            schooltypewhere = " and SchoolTypeName in('" + schooltypenamex.Replace("'", "''").Replace(",", "','") + "')";
                        }


                        // The grade and school-type filters are applied inside the inner query,
                        // before the grouping by CountyName. num is therefore the number of
                        // filtered schools per district that have not checked in. @swhere takes
                        // the first pass's 幼儿园 / 托育点 filter and the second pass's filter of the
                        // other schools, so no school is counted twice.
                        string sql = @"  select CountyName,count(1)num from ( 
select Contacts,ContactsPhone,SchoolLeaders,LContactsPhone,CityName,SchoolTypeName,CommunityName,CountyName,CommunityName2,SchoolCode,SchoolName,(case when isSigin>0 then '已午检打卡' else '未午检打卡' end)isSiginStr from (
select a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName as CommunityName2,a.SchoolCode,a.SchoolName,(COUNT(c.SignInCode)+COUNT(d.SchoolCode))as'isSigin' 
from report_school a 
inner join report_community b on a.CommunityName=b.CommunityCode
left join (select * from Report_NoonSignIn where CONVERT(varchar(100),CreateDate,23)='" + date1 + @"') c on a.SchoolCode=c.SchoolCode
left join (select SchoolCode  from Report_Suspension where SuspnDate='" + date1 + "' and IsClasses='停课' and SuspensionType='全校')d on a.SchoolCode=d.SchoolCode\r\ngroup by a.Contacts,a.ContactsPhone,a.SchoolLeaders,a.LContactsPhone,a.CityName,a.SchoolTypeName,a.CommunityName,a.CountyName,b.CommunityName,a.SchoolCode,a.SchoolName\r\n)s001 where 1=1 " + wherNew + "" + schooltypewhere + " @swhere )m where isSiginStr='未午检打卡' group by CountyName";



                        string contents = message;


                        // First pass: @swhere becomes the 幼儿园/托育点 filter, and the query returns
                        // one row per CountyName with its count of unchecked schools.
                        sysAccount.ResetTable(sql.Replace("@swhere", " and SchoolTypeName in ('幼儿园','托育点') "));
                        MDataTable dtdatar = sysAccount.Select();
                        if (dtdatar.Rows.Count > 0)
                        {
                            foreach (MDataRow drsb in dtdatar.Rows)
                            {
                                if (drsb.Get<int>("num", 0) > 0)
                                {
                                    // Each district's numbers are collected afresh.
                                    string phonesb = string.Empty;
                                    string communitycode = drsb.Get<string>("CountyName", "");
                                    // Finds users holding role qujk or xianqu whose CountyName
                                    // equals the district and whose usercode ends in "ty", with
                                    // the district value's quotes doubled.
                                    string sqlt = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + communitycode.Replace("'", "''") + "' and usercode like'%ty'";
                                    sysAccount.ResetTable(sqlt);
                                    MDataTable dt = sysAccount.Select();
                                    // Up to three numbers per user (fzcellphone1 to fzcellphone3)
                                    // are added when CheckPhoneIsAble accepts them, so two users
                                    // with all three filled give six numbers.
                                    foreach (MDataRow dr in dt.Rows)
                                    {
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone1", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone1", "") + ",";
                                        }
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone2", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone2", "") + ",";
                                        }
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone3", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone3", "") + ",";
                                        }
                                    }

                                    // Each district gets its own GUID, detail row and header row.
                                    string code = Guid.NewGuid().ToString();
                                    string allsendphone = phonesb;

                                    sysAccount.ResetTable("Report_PhoneMessage_detail");
                                    sysAccount.Set("MessageDetailCode", Guid.NewGuid().ToString());
                                    sysAccount.Set("MessageCode", code);
                                    // The detail row stores the district (CountyName) in
                                    // SendCommunityCode and all of that district's numbers in one
                                    // PhoneNumber value, with the trailing comma still attached.
                                    sysAccount.Set("SendCommunityCode", communitycode);
                                    sysAccount.Set("SendCityName", "上海市");
                                    sysAccount.Set("SendCountyName", "");
                                    sysAccount.Set("SchoolCode", "");
                                    sysAccount.Set("PhoneNumber", allsendphone);

                                    bool result001 = sysAccount.Insert();
                                    if (!result001)
                                    {
                                        sysAccount.RollBack();
                                    }

                                    sysAccount.ResetTable("Report_PhoneMessage");
                                    sysAccount.Set("MessageCode", code);
                                    sysAccount.Set("CreateDate", DateTime.Now);
                                    sysAccount.Set("CreateUserCode", "admin");
                                    sysAccount.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发<打卡>(区领导人)");
                                    sysAccount.Set("message", contents);
                                    sysAccount.Set("SchoolCodeArr", "");

                                    // All of the district's numbers go out in one request, with no
                                    // 100-number batching. When there are no usable numbers, the
                                    // header is still inserted without batchId or code.
                                    if (!string.IsNullOrEmpty(allsendphone))
                                    {
                                        allsendphone = allsendphone.TrimEnd(',');
                                        string urlEncodemessageContent = HttpUtility.UrlEncode(contents, Encoding.Default);
                                        string parm = @"username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + allsendphone + @"&content=" + urlEncodemessageContent + @"&reqReport=true";
                                        Root rootobj = new Root();
                                        string resultOrder002 = string.Empty;
                                        try
                                        {
                                            resultOrder002 = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);


                                            rootobj = JsonConvert.DeserializeObject<Root>(resultOrder002);

                                            sysAccount.Set("batchId", rootobj.batchId);
                                            sysAccount.Set("code", rootobj.code);
                                        }
                                        catch (Exception exs)
                                        {
                                            // Same fallback as the all-school method: Root.Parse
                                            // on the raw reply, and batchId "" with code 400 when
                                            // that gives null.
                                            rootobj = Root.Parse(resultOrder002);
                                            if (rootobj == null)
                                            {
                                                sysAccount.Set("batchId", "");
                                                sysAccount.Set("code", 400);
                                            }
                                            else
                                            {
                                                sysAccount.Set("batchId", rootobj.batchId);
                                                sysAccount.Set("code", rootobj.code);
                                            }
                                        }

                                    }

                                    bool result002 = sysAccount.Insert();
                                    if (!result002)
                                    {
                                        sysAccount.RollBack();
                                    }
                                }
                            }
                        }

                        // The second pass repeats the district send for the schools that are not
                        // 幼儿园 or 托育点. Both passes use the same title suffix.
                        string xingjisql = sql.Replace("@swhere", " and SchoolTypeName not in ('幼儿园','托育点') ");


                        // Second pass: the same per-district send for schools outside 幼儿园/托育点, so
                        // a district with unchecked schools of both kinds gets two messages and
                        // two header rows.
                        sysAccount.ResetTable(xingjisql);
                        MDataTable dtdatar22 = sysAccount.Select();
                        if (dtdatar22.Rows.Count > 0)
                        {
                            foreach (MDataRow drsb in dtdatar22.Rows)
                            {
                                if (drsb.Get<int>("num", 0) > 0)
                                {
                                    string phonesb = string.Empty;
                                    string communitycode = drsb.Get<string>("CountyName", "");
                                    // Same user lookup as the first pass: role qujk or xianqu,
                                    // matching CountyName, and a usercode ending in "ty".
                                    string sqlt = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + communitycode.Replace("'", "''") + "' and usercode like'%ty'";
                                    sysAccount.ResetTable(sqlt);
                                    MDataTable dt = sysAccount.Select();
                                    foreach (MDataRow dr in dt.Rows)
                                    {
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone1", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone1", "") + ",";
                                        }
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone2", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone2", "") + ",";
                                        }
                                        if (CheckPhoneIsAble(dr.Get<string>("fzcellphone3", "")))
                                        {
                                            phonesb += dr.Get<string>("fzcellphone3", "") + ",";
                                        }
                                    }

                                    string code = Guid.NewGuid().ToString();
                                    string allsendphone = phonesb;

                                    sysAccount.ResetTable("Report_PhoneMessage_detail");
                                    sysAccount.Set("MessageDetailCode", Guid.NewGuid().ToString());
                                    sysAccount.Set("MessageCode", code);
                                    sysAccount.Set("SendCommunityCode", communitycode);
                                    sysAccount.Set("SendCityName", "上海市");
                                    sysAccount.Set("SendCountyName", "");
                                    sysAccount.Set("SchoolCode", "");
                                    sysAccount.Set("PhoneNumber", allsendphone);

                                    // The detail row holds this district's number list for the
                                    // second pass, under a fresh MessageCode.
                                    bool result001 = sysAccount.Insert();
                                    if (!result001)
                                    {
                                        sysAccount.RollBack();
                                    }

                                    sysAccount.ResetTable("Report_PhoneMessage");
                                    sysAccount.Set("MessageCode", code);
                                    sysAccount.Set("CreateDate", DateTime.Now);
                                    sysAccount.Set("CreateUserCode", "admin");
                                    sysAccount.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "催报自动群发<打卡>(区领导人)");
                                    sysAccount.Set("message", contents);
                                    sysAccount.Set("SchoolCodeArr", "");

                                    if (!string.IsNullOrEmpty(allsendphone))
                                    {
                                        allsendphone = allsendphone.TrimEnd(',');
                                        string urlEncodemessageContent = HttpUtility.UrlEncode(contents, Encoding.Default);
                                        string parm = @"username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + allsendphone + @"&content=" + urlEncodemessageContent + @"&reqReport=true";
                                        Root rootobj = new Root();
                                        string resultOrder002 = string.Empty;
                                        try
                                        {
                                            // One request per district, using the same parameters
                                            // as the first pass.
                                            resultOrder002 = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);


                                            rootobj = JsonConvert.DeserializeObject<Root>(resultOrder002);

                                            sysAccount.Set("batchId", rootobj.batchId);
                                            sysAccount.Set("code", rootobj.code);
                                        }
                                        catch (Exception exs)
                                        {
                                            // Same fallback as the first pass: Root.Parse on the
                                            // raw reply, and batchId "" with code 400 when it
                                            // returns null.
                                            rootobj = Root.Parse(resultOrder002);
                                            if (rootobj == null)
                                            {
                                                sysAccount.Set("batchId", "");
                                                sysAccount.Set("code", 400);
                                            }
                                            else
                                            {
                                                sysAccount.Set("batchId", rootobj.batchId);
                                                sysAccount.Set("code", rootobj.code);
                                            }
                                        }

                                    }

                                    bool result002 = sysAccount.Insert();
                                    if (!result002)
                                    {
                                        sysAccount.RollBack();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in either pass rolls back every insert made so far in this
                        // run, and its text is kept in msgInfo with an Error status.
                        sysAccount.RollBack();
                        msgInfo.RetValue = ex.ToString();
                        msgInfo.RetStatus = ResultType.Error;
                    }
                    finally
                    {
                        // EndTransation runs after both the success path and the rollback path.
                        sysAccount.EndTransation();
                    }
                }
            }
        }

        /// <summary>
        /// 发送按区分管领导的短信
        /// </summary>
        public void DoSendJXRAreaLeaderMessage(string conn, string message)
        {
            // Reads the per-district summary through the form's con connection. Each row carries
            // the district in column 区 and the unreported and unchecked counts for 中小学 and 幼儿园 as
            // strings. A null result becomes an empty table, and then nothing is sent.
            MDataTable data = GetDayList(con, 13) ?? new MDataTable();

            using (MAction actUser = new MAction("adf_user", con))
            {
                // There is no same-day duplicate check here, so each call sends again for every
                // district whose counts are above zero.
                foreach (var item in data.Rows)
                {
                    var area = item.Get<string>("区", "");
                    // The counts are read as strings and converted with Convert.ToInt32. A
                    // non-numeric value throws FormatException, which nothing in this method
                    // catches.
                    if (Convert.ToInt32(item.Get<string>("未报中小学", "0")) > 0 || Convert.ToInt32(item.Get<string>("未打卡中小学", "0")) > 0)
                    {
                        // The recipient account is found by username: the district name followed
                        // by 中小学, with quotes doubled.
                        MDataTable mdt = actUser.Select($"username= '{area.Replace("'", "''")}中小学'");



                        if (mdt != null && mdt.Rows.Count > 0)
                        {
                            // Only the first matching user is used. Empty fzcellphone fields are
                            // dropped, so filled fields 1 and 3 give "n1,n3". Unlike the methods
                            // above, CheckPhoneIsAble is not applied here.
                            string phonenums = string.Join(",", new List<string>() {
                                        mdt.Rows[0].Get<string>("fzcellphone1",""),
                                        mdt.Rows[0].Get<string>("fzcellphone2",""),
                                        mdt.Rows[0].Get<string>("fzcellphone3","")
                                    }.Where(o => !string.IsNullOrEmpty(o)));
                            // message is a format string: {0} takes the district, {1} the
                            // unreported count and {2} the unchecked count. For example
                            // "{0}:{1}/{2}" becomes "A区:3/1".
                            InsertPhoneMessage(item, phonenums, string.Format(message, area,
                                Convert.ToInt32(item.Get<string>("未报中小学", "0")),
                                Convert.ToInt32(item.Get<string>("未打卡中小学", "0"))));
                        }
                    }

                    // The same steps repeat for the 幼儿园 counts, sent to the account named after
                    // the district followed by 托幼.
                    if (Convert.ToInt32(item.Get<string>("未报幼儿园", "0")) > 0 || Convert.ToInt32(item.Get<string>("未打卡幼儿园", "0")) > 0)
                    {
                        MDataTable mdt = actUser.Select($"username= '{area.Replace("'", "''")}托幼'");
                        if (mdt != null && mdt.Rows.Count > 0)
                        {
                            string phonenums = string.Join(",", new List<string>() {
                                        mdt.Rows[0].Get<string>("fzcellphone1",""),
                                        mdt.Rows[0].Get<string>("fzcellphone2",""),
                                        mdt.Rows[0].Get<string>("fzcellphone3","")
                                    }.Where(o => !string.IsNullOrEmpty(o)));
                            // Uses the same format string, with the 幼儿园 counts filled in for {1}
                            // and {2}.
                            InsertPhoneMessage(item, phonenums, string.Format(message, area,
                               Convert.ToInt32(item.Get<string>("未报幼儿园", "0")),
                               Convert.ToInt32(item.Get<string>("未打卡幼儿园", "0"))
                                ));
                        }
                    }
                }
            }

        }


    }
}
