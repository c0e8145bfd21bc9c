/*
 * Sends SMS alerts through an HTTP GET gateway and records each one in two tables, a
 * Report_PhoneMessage_detail (or Report_QPhoneMessage_detail) row and a Report_PhoneMessage row
 * linked by the same new GUID MessageCode. Three batch methods query SQL Server for cases that
 * need a notice, fill a message template for each row, choose recipients, send, and write the
 * records inside one MAction transaction. DoAtuoLoopTSent instead fires queued report_timingsend
 * rows when the current minute equals their stored times. CheckPhoneIsAble filters recipient
 * numbers, HttpGet2 makes the raw request, and SendPhoneMessage and InsertPhoneMessage wrap the
 * send-and-record step for one message. Gateway replies are read as Root objects whose code and
 * batchId are stored, with code 400 and an empty batchId when no usable reply comes back.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Web;
using CYQ.Data.Table;
using CYQ.Data;
using Adf.Core.Entity;
using Adf.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        #region 短信提醒－区负责人
        /// <summary>
        /// 短信提醒－区负责人
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="curphone"></param>
        /// <param name="miaomessage"></param>
        public void DoQLetterAllSent(string conn, string curphone, string miaomessage)
        {
            // exeMsg receives the exception text and an Error status when the run fails.
            // curphonebak keeps the caller's phone list, because curphone is rebuilt for every
            // seedling row.
            ExeMsgInfo exeMsg = new ExeMsgInfo();
            string curphonebak = curphone;
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                try
                {
                    // All inserts of the run share this transaction. An exception anywhere in the
                    // loop goes to the catch below, which calls RollBack, and EndTransation is in
                    // finally so it runs on both paths. SMS already sent by HttpGet2 before an
                    // exception are not recalled by any database step.
                    action.BeginTransation();
                    // Picks seedling cases created in the last 30 days that have no row yet in
                    // Report_QPhoneMessage_detail, so the detail insert further down is what keeps
                    // a case from being sent again on a later run. The lines starting with -- are
                    // SQL comments, and gradeclass is always returned as an empty string.
                    // CreateDate is converted to datetime inside SQL, so a value SQL Server cannot
                    // convert fails the whole query.
                    string cmdtxt =
                    "  SELECT a.*,\r\n" +
"--STUFF(\r\n" +
"--(SELECT ',' + convert(varchar(10),Grade)+'('+convert(varchar(10),Class)+')'\r\n" +
"--FROM (select SeedlingCode,Grade,Class from  report_seedlingcases group by SeedlingCode,Grade,Class)s001\r\n" +
"--WHERE SeedlingCode=a.SeedlingCode\r\n" +
"--FOR xml path('')\r\n" +
"--),1,1,''\r\n" +
"--)gradeclass\r\n" +
"''gradeclass\r\n" +
"from report_vseedlingdetail a\r\n" +
"where CONVERT(datetime,CreateDate)>=dateadd(day, -30, getdate()) and  SeedlingCode not in (select SeedlingCode from Report_QPhoneMessage_detail)";
                    action.ResetTable(cmdtxt);
                    MDataTable selectDataTable = action.Select();
                    if (selectDataTable.Rows.Count > 0)
                    {
                        foreach (var dataRow in selectDataTable.Rows)
                        {
                            string claim = dataRow.Get<string>("SeedlingClaim", "");
                            // Restores the caller's list for this row, since the previous row
                            // appended to curphone. Claims containing 校级 or 区级 drop that list, so
                            // those cases reach only the county users and school contacts gathered
                            // below.
                            curphone = curphonebak;
                            if (claim.Contains("校级") || claim.Contains("区级"))
                            {
                                curphone = "";
                            }
                            string messageCode = Guid.NewGuid().ToString();
                            action.ResetTable("report_school");
                            string whereSql = " schoolcode ='" + dataRow.Get<string>("SchoolCode", "").Replace("'", "''") + "'";
                            MDataTable schoolDataTable = action.Select(whereSql) ?? new MDataTable();
                            // Only the first matching report_school row is used. A seedling whose
                            // school has no row is passed over, and stays unsent.
                            if (schoolDataTable.Rows.Count == 0) continue;
                            // schoolTypeName decides which county accounts are chosen, and
                            // countyName limits them to the school's county.
                            string schoolTypeName = schoolDataTable.Rows[0].Get<string>("SchoolTypeName", "");
                            string countyName = schoolDataTable.Rows[0].Get<string>("CountyName", "");
                            string sendPhone = string.Empty;
                            MDataTable communityLeaderDataTable = new MDataTable();
                            // County users are added only for claims containing 市级, 区级 or 发热. They
                            // are users holding role qujk or xianqu in the school's county,
                            // narrowed by account code suffix: codes ending in ty for 幼儿园 and 托育点
                            // schools, codes ending in zxx for every other school type. For any
                            // other claim sendPhone stays empty.
                            if (claim.Contains("市级") || claim.Contains("区级") || claim.Contains("发热"))
                            {
                                if (schoolTypeName == "幼儿园" || schoolTypeName == "托育点")
                                {
                                    string cmdText = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + countyName.Replace("'", "''") + "' and usercode like'%ty'";
                                    action.ResetTable(cmdText);
                                    communityLeaderDataTable = action.Select();
                                }
                                else
                                {
                                    string cmdText = "select * from (select a.* from adf_user a inner join adf_userrole b on a.usercode=b.UserCode where b.RoleCode ='qujk' or b.RoleCode='xianqu')v where CountyName='" + countyName.Replace("'", "''") + "' and usercode like'%zxx'";
                                    action.ResetTable(cmdText);
                                    communityLeaderDataTable = action.Select();
                                }
                                // Each user adds up to four numbers, each kept only if
                                // CheckPhoneIsAble accepts it and each followed by a comma. A
                                // number listed by two users appears twice in the list.
                                foreach (var communityleader in communityLeaderDataTable.Rows)
                                {
                                    if (CheckPhoneIsAble(communityleader.Get<string>("fzcellphone1", "")))
                                    {
                                        sendPhone = sendPhone + communityleader.Get<string>("fzcellphone1", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(communityleader.Get<string>("fzcellphone2", "")))
                                    {
                                        sendPhone = sendPhone + communityleader.Get<string>("fzcellphone2", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(communityleader.Get<string>("fzcellphone3", "")))
                                    {
                                        sendPhone = sendPhone + communityleader.Get<string>("fzcellphone3", "") + ",";
                                    }
                                    if (CheckPhoneIsAble(communityleader.Get<string>("departmentcellphone", "")))
                                    {
                                        sendPhone = sendPhone + communityleader.Get<string>("departmentcellphone", "") + ",";
                                    }
                                }
                            }
                            // County numbers go in front of the caller's list. Trimming and then
                            // adding one comma leaves exactly one separator before the school
                            // numbers, whether or not either part ended in a comma. Example:
                            // sendPhone "13000000001," and curphone "13900000002" give
                            // "13000000001,13900000002,". When both parts are empty nothing is
                            // added, so no leading comma appears.
                            curphone = sendPhone + curphone;
                            if (!string.IsNullOrEmpty(curphone))
                            {
                                curphone = curphone.TrimEnd(',');
                                curphone += ",";
                            }

                            // The detail row is written before the SMS is tried, and its
                            // SeedlingCode is what the query above excludes, so a case counts as
                            // handled even when the send below fails. PhoneNumber stores the raw
                            // LContactsPhone whether or not it is a valid number.
                            action.ResetTable("Report_QPhoneMessage_detail");
                            action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                            action.Set("MessageCode", messageCode);
                            action.Set("SendCommunityCode", schoolDataTable.Rows[0].Get<string>("CommunityName", ""));
                            action.Set("SendCityName", schoolDataTable.Rows[0].Get<string>("CityName", ""));
                            action.Set("SendCountyName", schoolDataTable.Rows[0].Get<string>("CountyName", ""));
                            action.Set("SchoolCode", schoolDataTable.Rows[0].Get<string>("SchoolCode", ""));
                            action.Set("SeedlingCode", dataRow.Get<string>("SeedlingCode", ""));
                            action.Set("PhoneNumber", schoolDataTable.Rows[0].Get<string>("LContactsPhone", ""));
                            // Both school contacts are appended when valid, after the county and
                            // caller numbers, and the final TrimEnd drops the trailing comma.
                            // Continuing the example, a valid LContactsPhone 13700000003 yields
                            // "13000000001,13900000002,13700000003". If nothing valid was
                            // collected, curphone stays empty.
                            if (CheckPhoneIsAble(schoolDataTable.Rows[0].Get<string>("LContactsPhone", "")))
                            {
                                curphone = curphone + schoolDataTable.Rows[0].Get<string>("LContactsPhone", "") + ",";
                            }
                            if (CheckPhoneIsAble(schoolDataTable.Rows[0].Get<string>("ContactsPhone", "")))
                            {
                                curphone = curphone + schoolDataTable.Rows[0].Get<string>("ContactsPhone", "") + ",";
                            }
                            if (!string.IsNullOrEmpty(curphone))
                            {
                                curphone = curphone.TrimEnd(',');
                            }
                            // QPhoneNumber holds the same list that is sent below as destAddr.
                            action.Set("QPhoneNumber", curphone);
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                            // The placeholders {学校名称}, {时间} and {苗子名称} are filled from the
                            // seedling row. The date is CreateDate as yyyy-MM-dd, falling back to
                            // DateTime.Now when the column gives no value. A template without a
                            // placeholder keeps its text unchanged.
                            string messageContent = miaomessage.Replace("{学校名称}", dataRow.Get<string>("SchoolName", ""))
                                .Replace("{时间}", dataRow.Get<DateTime>("CreateDate", DateTime.Now).ToString("yyyy-MM-dd"))
                                .Replace("{苗子名称}", dataRow.Get<string>("SeedlingClaim", ""));
                            // ResetTable switches the action to Report_PhoneMessage; the Set calls
                            // that follow fill that table's columns for the insert at the end of
                            // this iteration.
                            action.ResetTable("Report_PhoneMessage");
                            // Only the content is URL-encoded, with Encoding.Default. The
                            // comma-separated recipient list is concatenated as it stands, so all
                            // numbers reach the gateway in one destAddr value. An empty curphone
                            // still leads to a request with an empty destAddr.
                            string urlEncodemessageContent = HttpUtility.UrlEncode(messageContent, Encoding.Default);
                            string parm = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + curphone + "&content=" + urlEncodemessageContent + "&reqReport=true";
                            Root rt = new Root();
                            string resultjson = string.Empty;
                            try
                            {
                                // Any failure in these steps reaches the catch: HttpGet2 throwing,
                                // a reply that cannot be deserialized, or one that deserializes to
                                // null so that reading rt.batchId throws.
                                resultjson = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);
                                rt = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(resultjson);
                                action.Set("batchId", rt.batchId);
                                action.Set("code", rt.code);
                            }
                            catch (Exception ex)
                            {
                                // If HttpGet2 threw, resultjson is still empty and reads as null,
                                // as a reply that is not JSON does, so the row is stored with code
                                // 400 and an empty batchId.
                                rt = Root.Parse(resultjson);
                                if (rt == null)
                                {
                                    action.Set("batchId", "");
                                    action.Set("code", 400);
                                }
                                else
                                {
                                    action.Set("batchId", rt.batchId);
                                    action.Set("code", rt.code);
                                }
                            }
                            // The message row repeats the detail row's messageCode, which links
                            // the two records. lettertype 1 marks these alerts, while the other
                            // senders here write 0.
                            action.Set("MessageCode", messageCode);
                            action.Set("CreateDate", DateTime.Now);
                            action.Set("CreateUserCode", "admin");
                            action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "预警自动群发<" + dataRow.Get<string>("SchoolName", "") + ":" + dataRow.Get<string>("SeedlingClaim", "") + ">");
                            action.Set("message", messageContent);
                            action.Set("SchoolCodeArr", dataRow.Get<string>("SchoolCode", ""));
                            action.Set("lettertype", 1);
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the whole loop, so seedlings after the failing one are
                    // not processed in this run.
                    action.RollBack();
                    exeMsg.RetValue = e.ToString();
                    exeMsg.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion


        #region 闭环凌晨0点前提醒－填报人员
        /// <summary>
        /// 闭环凌晨0点前提醒－填报人员
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="message"></param>
        public void DoClosedLoopTSent(string conn, string message)
        {
            // For every school with matching absences, writes one detail row and one message row
            // and sends one SMS to the school's ContactsPhone, all in one transaction. A school
            // whose ContactsPhone fails CheckPhoneIsAble gets no rows and no SMS.
            ExeMsgInfo exeMsg = new ExeMsgInfo();
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                action.BeginTransation();
                try
                {
                    // Groups absence records by school, keeping those at least 3 days old by
                    // DateDiff's day count whose management row is not flagged isBlackSchool.
                    // DateDiff(dd) counts date boundaries, so an absence dated three calendar days
                    // back counts at any hour. The inner join to report_county drops schools whose
                    // CountyName has no match there. allcount is the number of matching absence
                    // records, and studentname joins names with ';' through FOR XML PATH, with
                    // STUFF removing the leading separator: names A and B give ";A;B", returned as
                    // "A;B".
                    string cmdtxt =
                    " select c.CountyName,c.CityName,c.CommunityName,c.SchoolCode,SchoolName,Contacts,ContactsPhone,SchoolLeaders,LContactsPhone,count(1)as'allcount'\n" +
",(stuff((\n" +
"select ';'+s02.StudentName from Report_Student_Absence_Management s01 \n" +
"inner join report_student_absence s02 on s01.AbsenceCode=s02.AbsenceCode \n" +
"inner join report_school s03 on s01.SchoolCode=s03.SchoolCode \n" +
" where s02.SchoolCode=c.SchoolCode and isnull(s01.isBlackSchool,0)=0 and  DateDiff(dd,CONVERT(datetime,s02.AbsenceDate),getdate())>=3  FOR xml PATH('')), 1, 1, '')\n" +
")studentname \n" +
"from Report_Student_Absence_Management a \n" +
"inner join report_student_absence b on a.AbsenceCode=b.AbsenceCode\n" +
"inner join report_school c on a.SchoolCode=c.SchoolCode \n" +
"inner join report_county d on c.CountyName=d.countyname\n" +
"where isnull(isBlackSchool,0)=0 and  DateDiff(dd,CONVERT(datetime,b.AbsenceDate),getdate())>=3\n" +
"group by c.CountyName,c.CityName,c.CommunityName,c.SchoolCode,SchoolName,Contacts,ContactsPhone,SchoolLeaders,LContactsPhone\n" +
" ";
                    // miaomessage and commonmiaomessage both hold the caller's template. Each row
                    // starts again from the unchanged template, so substitutions never carry from
                    // one school to the next.
                    string miaomessage = message;
                    action.ResetTable(cmdtxt);
                    MDataTable dataTable = action.Select();
                    string commonmiaomessage = miaomessage;
                    foreach (var dataRow in dataTable.Rows)
                    {
                        string messageContent = commonmiaomessage;
                        string messageCode = Guid.NewGuid().ToString();
                        // allcount is read as text so it can go straight into the template through
                        // {数量}, with {学校} and {名单} taken from the same grouped row.
                        string allcount = dataRow.Get<string>("allcount", "");
                        string studentname = dataRow.Get<string>("studentname", "");
                        string sendPhone = dataRow.Get<string>("ContactsPhone", "");
                        messageContent = messageContent.Replace("{学校}", dataRow.Get<string>("SchoolName", ""))
                            .Replace("{数量}", allcount)
                            .Replace("{名单}", studentname);
                        if (CheckPhoneIsAble(sendPhone))
                        {

                            // The detail row is written first, then the message row with the same
                            // messageCode; the SMS result is set on the message row before its
                            // insert.
                            action.ResetTable("Report_PhoneMessage_detail");
                            action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                            action.Set("MessageCode", messageCode);
                            action.Set("SendCommunityCode", dataRow.Get<string>("CommunityName", ""));
                            action.Set("SendCityName", dataRow.Get<string>("CityName", ""));
                            action.Set("SendCountyName", dataRow.Get<string>("CountyName", ""));
                            action.Set("SchoolCode", dataRow.Get<string>("SchoolCode", ""));
                            action.Set("PhoneNumber", sendPhone);
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }

                            action.ResetTable("Report_PhoneMessage");
                            action.Set("MessageCode", messageCode);
                            action.Set("CreateDate", DateTime.Now);
                            action.Set("CreateUserCode", "admin");
                            action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "提醒闭环(填报人员)");
                            action.Set("message", messageContent);
                            action.Set("SchoolCodeArr", dataRow.Get<string>("SchoolCode", ""));
                            action.Set("lettertype", 0);
                            if (!string.IsNullOrEmpty(sendPhone))
                            {
                                string urlEncodemessageContent = HttpUtility.UrlEncode(messageContent, Encoding.Default);
                                string parm = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + sendPhone + "&content=" + urlEncodemessageContent + "&reqReport=true";
                                Root rt = new Root();
                                string resultjson = string.Empty;
                                try
                                {
                                    // As in the other senders, a thrown request or an unusable
                                    // reply ends in Root.Parse, and in code 400 with an empty
                                    // batchId when that returns null.
                                    resultjson = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);
                                    rt = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(resultjson);
                                    action.Set("batchId", rt.batchId);
                                    action.Set("code", rt.code);
                                }
                                catch (Exception ex)
                                {
                                    rt = Root.Parse(resultjson);
                                    if (rt == null)
                                    {
                                        action.Set("batchId", "");
                                        action.Set("code", 400);
                                    }
                                    else
                                    {
                                        action.Set("batchId", rt.batchId);
                                        action.Set("code", rt.code);
                                    }
                                }
                            }
                            // The message row is inserted even when the send failed, carrying the
                            // code recorded above.
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception stops the loop, so schools after the failing one get no
                    // reminder in this run.
                    action.RollBack();
                    exeMsg.RetValue = e.ToString();
                    exeMsg.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion

        #region 闭环凌晨0点前提醒－校领导
        /// <summary>
        /// 闭环凌晨0点前提醒－校领导
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="message"></param>
        public void DoClosedLoopLSent(string conn, string message)
        {
            // Same flow as DoClosedLoopTSent, with two differences: only absences at least 14 days
            // old by DateDiff count, and the SMS goes to the school's LContactsPhone in place of
            // ContactsPhone.
            ExeMsgInfo exeMsg = new ExeMsgInfo();
            using (MAction action = new MAction("Report_PhoneMessage", conn))
            {
                cache.Clear();
                action.BeginTransation();
                try
                {
                    // With the 14-day threshold both allcount and studentname cover only the
                    // longer absences. A school whose qualifying absences are all 3 to 13 days old
                    // does not appear in this result.
                    string cmdtxt =
                    " select c.CountyName,c.CityName,c.CommunityName,c.SchoolCode,SchoolName,Contacts,ContactsPhone,SchoolLeaders,LContactsPhone,count(1)as'allcount'\n" +
",(stuff((\n" +
"select ';'+s02.StudentName from Report_Student_Absence_Management s01 \n" +
"inner join report_student_absence s02 on s01.AbsenceCode=s02.AbsenceCode \n" +
"inner join report_school s03 on s01.SchoolCode=s03.SchoolCode \n" +
" where s02.SchoolCode=c.SchoolCode and isnull(s01.isBlackSchool,0)=0 and  DateDiff(dd,CONVERT(datetime,s02.AbsenceDate),getdate())>=14  FOR xml PATH('')), 1, 1, '')\n" +
")studentname \n" +
"from Report_Student_Absence_Management a \n" +
"inner join report_student_absence b on a.AbsenceCode=b.AbsenceCode\n" +
"inner join report_school c on a.SchoolCode=c.SchoolCode \n" +
"inner join report_county d on c.CountyName=d.countyname\n" +
"where isnull(isBlackSchool,0)=0 and  DateDiff(dd,CONVERT(datetime,b.AbsenceDate),getdate())>=14\n" +
"group by c.CountyName,c.CityName,c.CommunityName,c.SchoolCode,SchoolName,Contacts,ContactsPhone,SchoolLeaders,LContactsPhone\n" +
" ";
                    string miaomessage = message;
                    action.ResetTable(cmdtxt);
                    MDataTable dataTable = action.Select();
                    string commonmiaomessage = miaomessage;
                    foreach (var dataRow in dataTable.Rows)
                    {
                        string messageContent = commonmiaomessage;
                        string messageCode = Guid.NewGuid().ToString();
                        string allcount = dataRow.Get<string>("allcount", "");
                        string studentname = dataRow.Get<string>("studentname", "");
                        // LContactsPhone is both the recipient and the PhoneNumber stored in the
                        // detail row, and a school is skipped when it fails CheckPhoneIsAble.
                        string sendPhone = dataRow.Get<string>("LContactsPhone", "");
                        messageContent = messageContent.Replace("{学校}", dataRow.Get<string>("SchoolName", ""))
                            .Replace("{数量}", allcount)
                            .Replace("{名单}", studentname);
                        if (CheckPhoneIsAble(sendPhone))
                        {

                            action.ResetTable("Report_PhoneMessage_detail");
                            action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                            action.Set("MessageCode", messageCode);
                            action.Set("SendCommunityCode", dataRow.Get<string>("CommunityName", ""));
                            action.Set("SendCityName", dataRow.Get<string>("CityName", ""));
                            action.Set("SendCountyName", dataRow.Get<string>("CountyName", ""));
                            action.Set("SchoolCode", dataRow.Get<string>("SchoolCode", ""));
                            action.Set("PhoneNumber", sendPhone);
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }

                            action.ResetTable("Report_PhoneMessage");
                            action.Set("MessageCode", messageCode);
                            action.Set("CreateDate", DateTime.Now);
                            action.Set("CreateUserCode", "admin");
                            // The title suffix tells these records apart from the ContactsPhone
                            // reminders, which otherwise share the same layout and lettertype 0.
                            action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "提醒闭环(校领导)");
                            action.Set("message", messageContent);
                            action.Set("SchoolCodeArr", dataRow.Get<string>("SchoolCode", ""));
                            action.Set("lettertype", 0);
                            if (!string.IsNullOrEmpty(sendPhone))
                            {
                                string urlEncodemessageContent = HttpUtility.UrlEncode(messageContent, Encoding.Default);
                                string parm = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + sendPhone + "&content=" + urlEncodemessageContent + "&reqReport=true";
                                Root rt = new Root();
                                string resultjson = string.Empty;
                                try
                                {
                                    resultjson = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);
                                    rt = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(resultjson);
                                    action.Set("batchId", rt.batchId);
                                    action.Set("code", rt.code);
                                }
                                catch (Exception ex)
                                {
                                    rt = Root.Parse(resultjson);
                                    if (rt == null)
                                    {
                                        action.Set("batchId", "");
                                        action.Set("code", 400);
                                    }
                                    else
                                    {
                                        action.Set("batchId", rt.batchId);
                                        action.Set("code", rt.code);
                                    }
                                }
                            }
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    action.RollBack();
                    exeMsg.RetValue = e.ToString();
                    exeMsg.RetStatus = ResultType.Error;
                }
                finally
                {
                    action.EndTransation();
                }
            }
        }
        #endregion


        #region 上海短信自动发送接口
        public void DoAtuoLoopTSent(string conn)
        {
            // No transaction is opened here. Rows still at sendstatus 0 are scanned, and one fires
            // only when the current time formatted to the minute equals its stored time as text,
            // so the method has to run at least once within that minute. A row whose minute passes
            // without a run keeps sendstatus 0 and is not matched again, since its time no longer
            // equals the present minute.
            using (MAction action = new MAction("report_timingsend", conn))
            {
                cache.Clear();
                // If Select returns null, the empty table makes the loop below run zero times.
                MDataTable selectDataTable = action.Select(" sendstatus=0 ") ?? new MDataTable();
                string mrsprphone = string.Empty;
                using (MAction actiont = new MAction("adf_datadic", conn))
                {
                    // mrsprphone is the dicvalue of the mrsprphone dictionary entry, or "" when
                    // there is none.
                    MDataTable dicDataTable = actiont.Select(" diccode='mrsprphone' ");
                    // mrsprphone receives both the advance reminder and the success notice for
                    // every queued row.
                    mrsprphone = ((dicDataTable != null && dicDataTable.Rows.Count > 0 ? dicDataTable.Rows[0] : null) ?? new MDataRow()).Get<string>("dicvalue", "");
                }
                foreach (var dataRow in selectDataTable.Rows)
                {
                    // An empty sendappointmenttime or remindertime falls back to DateTime.Now,
                    // which nearly always equals the current minute, so such a row fires on the
                    // first run that reads it.
                    string start = dataRow.Get<DateTime>("sendappointmenttime", DateTime.Now).ToString("yyyy-MM-dd HH:mm");
                    string notify = dataRow.Get<DateTime>("remindertime", DateTime.Now).ToString("yyyy-MM-dd HH:mm");
                    string message = dataRow.Get<string>("sendmessage", "");
                    // phone goes into destAddr exactly as stored, without a CheckPhoneIsAble
                    // check.
                    string phone = dataRow.Get<string>("sendphone", "");
                    string lcode = dataRow.Get<string>("timingsendcode", "");
                    // The reminder goes to mrsprphone with fixed text and is not recorded in any
                    // table. If remindertime and sendappointmenttime fall in the same minute, the
                    // reminder and the send both happen in one pass.
                    if (DateTime.Now.ToString("yyyy-MM-dd HH:mm") == notify)
                    {
                        string urlEncodemessageContent = HttpUtility.UrlEncode("短信即将在2分钟后发送", Encoding.Default);
                        string parm = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + mrsprphone + "&content=" + urlEncodemessageContent + "&reqReport=true";
                        HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);
                    }
                    if (DateTime.Now.ToString("yyyy-MM-dd HH:mm") == start)
                    {
                        action.ResetTable("Report_PhoneMessage");
                        // A row with no sendphone writes no records and sends no SMS, but still
                        // triggers the success notice below and is marked sent.
                        if (!string.IsNullOrEmpty(phone))
                        {
                            string messageCode = Guid.NewGuid().ToString();
                            action.ResetTable("Report_PhoneMessage_detail");
                            action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                            action.Set("MessageCode", messageCode);
                            // The detail row carries fixed community, city and county values and
                            // an empty SchoolCode, because these messages have no school row.
                            action.Set("SendCommunityCode", "2df768c3-0620-4cfa-b854-7c722858df5f");
                            action.Set("SendCityName", "上海市");
                            action.Set("SendCountyName", "市级日报领导短信");
                            action.Set("SchoolCode", "");
                            action.Set("PhoneNumber", phone);
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                            action.ResetTable("Report_PhoneMessage");
                            action.Set("MessageCode", messageCode);
                            action.Set("CreateDate", DateTime.Now);
                            action.Set("CreateUserCode", "admin");
                            action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "市级日报领导短信");
                            action.Set("message", message);
                            action.Set("SchoolCodeArr", "");
                            action.Set("lettertype", 0);
                            if (!string.IsNullOrEmpty(phone))
                            {
                                // The sent content begins with a newline that the stored message
                                // field does not have.
                                string urlEncodemessageContent = HttpUtility.UrlEncode("\n" + message, Encoding.Default);
                                string parm = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + phone + "&content=" + urlEncodemessageContent + "&reqReport=true";
                                Root rt = new Root();
                                string resultjson = string.Empty;
                                try
                                {
                                    resultjson = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm);
                                    rt = Newtonsoft.Json.JsonConvert.DeserializeObject<Root>(resultjson);
                                    action.Set("batchId", rt.batchId);
                                    action.Set("code", rt.code);
                                }
                                catch (Exception e)
                                {
                                    rt = Root.Parse(resultjson);
                                    if (rt == null)
                                    {
                                        action.Set("batchId", "");
                                        action.Set("code", 400);
                                    }
                                    else
                                    {
                                        action.Set("batchId", rt.batchId);
                                        action.Set("code", rt.code);
                                    }
                                }

                            }
                            if (!action.Insert())
                            {
                                action.RollBack();
                            }
                        }
                        // The success notice is sent whatever code the gateway returned, and
                        // outside any try. An exception from this call or from the reminder call
                        // above leaves the method before sendstatus is set.
                        string urlEncodemessageContent2 = HttpUtility.UrlEncode("短信发送成功", Encoding.Default);
                        string parm2 = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + mrsprphone + "&content=" + urlEncodemessageContent2 + "&reqReport=true";
                        HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", parm2);
                        // Setting sendstatus to 1 for this timingsendcode takes the row out of the
                        // next scan's sendstatus=0 filter. Quotes in the code are doubled for the
                        // SQL literal.
                        action.ResetTable("report_timingsend");
                        action.Set("sendstatus", 1);
                        action.Update("timingsendcode='" + lcode.Replace("'", "''") + "'");
                    }
                }
            }
        }
        #endregion

        #region 常用方法区域

        /// <summary>
        /// 判断是否是手机号码
        /// </summary>
        /// <param name="input">字符串</param>
        public static bool CheckPhoneIsAble(string input)
        {
            // Strings shorter than 11 characters are rejected before any pattern runs, and longer
            // ones then fail the anchored patterns. A null input would throw here; the callers in
            // this class pass values read with a "" default.
            if (input.Length < 11) return false;
            // Taken together the four patterns accept any 11-digit string that starts with 1,
            // because the last one amounts to ^1\d{10}$. Every pattern is anchored at both ends,
            // so "13012345678" followed by any text is rejected.
            string pattern = @"^1[35789][01379]\d{8}$";
            // The four Regex objects are built again on every call. With no ECMAScript option, \d
            // in these .NET patterns also matches non-ASCII decimal digits.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern);
            string patternyd1 = @"^1[34578][01256]\d{8}$";
            System.Text.RegularExpressions.Regex regexyd1 = new System.Text.RegularExpressions.Regex(patternyd1);
            string patternyd2 = @"^(1[0123456789]\d{8}|1[345678][012356789]\d{8})$";
            System.Text.RegularExpressions.Regex regexyd2 = new System.Text.RegularExpressions.Regex(patternyd2);
            string patternyd3 = @"^1[0123456789][0123456789]\d{8}$";
            System.Text.RegularExpressions.Regex regexyd3 = new System.Text.RegularExpressions.Regex(patternyd3);
            if (regex.IsMatch(input) || regexyd1.IsMatch(input) || regexyd2.IsMatch(input) || regexyd3.IsMatch(input))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// 插入短信信息
        /// </summary>
        /// <param name="dataRow">区苗子信息</param>
        /// <param name="receivePhone">接收人手机号</param>
        /// <param name="messageContent">短信内容</param>
        public void InsertPhoneMessage(MDataRow dataRow, string receivePhone, string messageContent)
        {
            // Writes one detail row and one message row for one recipient list, through the form's
            // con connection and without a transaction. dataRow must supply CommunityName,
            // CityName and CountyName for the detail row; SchoolCode is left empty. The message
            // row is inserted after the send, so it exists whether the gateway answered or code
            // 400 was stored.
            using (MAction action = new MAction("Report_PhoneMessage_detail", con))
            {
                string messageCode = Guid.NewGuid().ToString();
                action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                action.Set("MessageCode", messageCode);
                action.Set("SendCommunityCode", dataRow.Get<string>("CommunityName", ""));
                action.Set("SendCityName", dataRow.Get<string>("CityName", ""));
                action.Set("SendCountyName", dataRow.Get<string>("CountyName", ""));
                action.Set("PhoneNumber", receivePhone);
                action.Set("SchoolCode", "");
                if (!action.Insert())
                {
                    action.RollBack();
                }
                action.ResetTable("Report_PhoneMessage");
                action.Set("MessageCode", messageCode);
                action.Set("CreateDate", DateTime.Now);
                action.Set("CreateUserCode", "admin");
                action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "下午四点自动发送(区领导)");
                action.Set("message", messageContent);
                action.Set("SchoolCodeArr", "");
                action.Set("lettertype", 0);
                Root CurReport = new Root();
                // SendPhoneMessage turns request failures into a code-400 JSON reply, and a reply
                // that is empty or not JSON is stored the same way, so a failed send is still
                // recorded.
                string resultjson = SendPhoneMessage(messageContent, receivePhone);
                CurReport = Root.Parse(resultjson) ?? new Root() { code = 400, batchId = "" };

                action.Set("batchId", CurReport.batchId);
                action.Set("code", CurReport.code);
                if (!action.Insert())
                {
                    action.RollBack();
                }
            }
        }

        /// <summary>
        /// 调用接口发送短信
        /// </summary>
        /// <param name="Url">接口地址</param>
        /// <param name="postDataStr">接口参数</param>
        /// <returns></returns>
        public static string HttpGet2(string Url, string postDataStr)
        {
            // The query string is appended as given, with "?" added only when it is non-empty, so
            // callers must URL-encode values themselves. Example: a base Url U with "a=1" becomes
            // U?a=1, and an empty string leaves U unchanged.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + (postDataStr == "" ? "" : "?") + postDataStr);
            request.Method = "GET";
            request.ContentType = "text/html;charset=UTF-8";

            // GetResponse throws a WebException when the connection fails and on 4xx or 5xx
            // replies, so callers see these failures as exceptions and never as text. The body is
            // decoded as UTF-8 whatever charset the response declares.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream myResponseStream = response.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
            string retString = myStreamReader.ReadToEnd();
            myStreamReader.Close();
            myResponseStream.Close();

            return retString;
        }

        /// <summary>
        /// 调用接口发送短信
        /// </summary>
        /// <param name="messageContent">短信内容</param>
        /// <param name="receivePhones">接收人的手机号</param>
        public static string SendPhoneMessage(string messageContent, string receivePhones)
        {
            // A request failure does not escape. The exception is logged through LogHelper under
            // the log folder beside Application.StartupPath, and Root with code 400 and an empty
            // batchId is returned as JSON, so callers such as InsertPhoneMessage parse every
            // outcome the same way.
            string resultjson = string.Empty;
            try
            {
                resultjson = HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + receivePhones + "&content=" + HttpUtility.UrlEncode(messageContent, Encoding.Default) + "&reqReport=true");
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(DateTime.Now.ToString() + "短信发送出错：" + e, Application.StartupPath + "/log");
                resultjson = Newtonsoft.Json.JsonConvert.SerializeObject(new Root()
                {
                    code = 400,
                    batchId = ""
                });
            }
            return resultjson;
        }
        #endregion

    }
}
