/*
 * Sends the city-level daily report by SMS and posts rendered report tables to chat rooms.
 * DoSentAllDayReport writes a detail row and a header row that share one MessageCode, sends the
 * SMS directly, then has SendMsgAuto queue a timed copy through AddByTimingsend. GetListData loads
 * a day table with GetDayList and hands it to ReportInAll, which picks a branch by typeindex. Each
 * branch builds an Excel workbook, renders its sheets to PNG with Aspose.Cells and posts the
 * images, sometimes with the workbook, to each room in groupstr. GetNotTimelyList builds the SQL
 * giving each school's report status for one date and returns one page of it, using the
 * class-level cache and connection fields.
 */
using Adf.Core.Db;
using Adf.ServerBiz;
using Adf.Core.Entity;
using Adf.Core.Util;
using Aspose.Cells.Rendering;
using CYQ.Data;
using CYQ.Data.Cache;
using CYQ.Data.Table;
using System;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using Aspose.Cells;
using CYQ.Data.Tool;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using System.Text;

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        /// <summary>
        /// 短信日报发送学校信息
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="phonestr"></param>
        /// <param name="mess"></param>
        /// <param name="groupstr"></param>
        public void DoSentAllDayReport(string conn, string phonestr, string mess, string groupstr = "")
        {
            // One MAction serves both inserts: ResetTable switches it from
            // Report_PhoneMessage_detail to Report_PhoneMessage, so each Set call applies to
            // whichever table was selected last.
            using (MAction phone_action = new MAction("Report_PhoneMessage", conn))
            {
                // Clears the class-level cache before any writes. GetNotTimelyList does the same
                // right before its paged select.
                cache.Clear();
                // With an empty phonestr the method does nothing: no rows are written and no SMS
                // is sent.
                if (!string.IsNullOrEmpty(phonestr))
                {
                    #region  将需要发送条数配置到 Report_PhoneMessage

                    // The same MessageCode goes into the detail row and the header row, and it is
                    // the only value that links the two.
                    string MessageCode = Guid.NewGuid().ToString();

                    // Only one detail row is written, and it holds the whole phonestr, not one row
                    // per number. SchoolCode is left empty because the message is not tied to a
                    // school.
                    phone_action.ResetTable("Report_PhoneMessage_detail");
                    phone_action.Set("MessageDetailCode", Guid.NewGuid().ToString());
                    phone_action.Set("MessageCode", MessageCode);
                    phone_action.Set("SendCommunityCode", "2df768c3-0620-4cfa-b854-7c722858df5f");
                    phone_action.Set("SendCityName", "上海市");
                    phone_action.Set("SendCountyName", "市级日报短信");
                    phone_action.Set("SchoolCode", "");
                    phone_action.Set("PhoneNumber", phonestr);
                    // A failed insert only calls RollBack. Execution still goes on to build and
                    // insert the header row.
                    if (!phone_action.Insert())
                    {
                        phone_action.RollBack();
                    }

                    // The header row's title is the current time in yyyyMMddHHmmss form (14
                    // digits) followed by 短信日报, so two sends in the same second get the same
                    // title.
                    phone_action.ResetTable("Report_PhoneMessage");
                    //guid
                    phone_action.Set("MessageCode", MessageCode);
                    phone_action.Set("CreateDate", DateTime.Now);
                    phone_action.Set("CreateUserCode", "admin");
                    phone_action.Set("title", DateTime.Now.ToString("yyyyMMddHHmmss") + "短信日报");
                    phone_action.Set("message", mess);
                    phone_action.Set("SchoolCodeArr", "");
                    phone_action.Set("lettertype", 0);
                    if (!string.IsNullOrEmpty(phonestr))
                    {
                        Root rt = new Root();
                        string pushMessage = string.Empty;
                        try
                        {
                            // SendPhoneMessage returns the gateway reply as text, and that text is
                            // deserialized into Root so that its batchId and code can be stored on
                            // the header row.
                            pushMessage = SendPhoneMessage(mess, phonestr);
                            rt = JsonConvert.DeserializeObject<Root>(pushMessage);
                            phone_action.Set("batchId", rt.batchId);
                            phone_action.Set("code", rt.code);
                        }
                        catch (Exception ex)
                        {
                            // If the send threw before returning, pushMessage is still empty and
                            // reads as null, as a reply that is not JSON does. The row is then
                            // saved with code 400 and an empty batchId.
                            rt = Root.Parse(pushMessage);
                            if (rt == null)
                            {
                                phone_action.Set("batchId", "");
                                phone_action.Set("code", 400);
                            }
                            else
                            {
                                phone_action.Set("batchId", rt.batchId);
                                phone_action.Set("code", rt.code);
                            }
                        }
                        // SendMsgAuto runs whatever happened with the direct send above. It queues
                        // a timed copy of the same text and notifies the same numbers.
                        SendMsgAuto(mess, phonestr);
                    }
                    // The header row is inserted only after the send, so it holds the send's
                    // batchId and code. It is still written when the send failed, with code 400 in
                    // that case.
                    if (!phone_action.Insert())
                    {
                        phone_action.RollBack();
                    }

                    #endregion
                }
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="typeindex"></param>
        /// <param name="groupstr"></param>
        public void GetListData(int typeindex = 0, string groupstr = "")
        {
            // Uses the form's own connection. GetDayList's table is passed on as dtInfo, which
            // only the 6, 8, 9 and 10 branches read.
            string conn = this.con;
            MDataTable dtinfo = GetDayList(conn, typeindex);
            ReportInAll(dtinfo, typeindex, groupstr);
        }

        /// <summary>
        /// Each branch renders a report for the current moment and posts it to the rooms in
        /// groupstr. The return value is null on every path, so callers learn nothing about success
        /// from it.
        /// </summary>
        public ExeMsgInfo ReportInAll(MDataTable dtInfo, int typeindex = 0, string groupstr = "")
        {
            // The time is kept as a minute-resolution string and parsed again with
            // Convert.ToDateTime wherever a date-only string or a caption is needed. Every branch
            // therefore sees the same minute, even if the run crosses a minute boundary.
            var startTime =  DateTime.Now.ToString("yyyy-MM-dd HH:mm");
          
            // Types 1 and 2 share this branch. It lists today's schools whose status is 未报. A page
            // size of 99999 with page 1 pulls all rows in one page, and ?? turns a null result
            // into an empty table.
            if (typeindex == 1 || typeindex == 2)  //  晨检导出生成表格 并且发送图片
            {
                int pageIndex = 1;
                int recordCount = 0;
                string filepath = "";
                MDataTable dtList = GetNotTimelyList(con, Convert.ToDateTime(startTime).ToString("yyyy-MM-dd"), "",
                    "", 1, 99999, "", ref recordCount, ref pageIndex, "1", "", "", "未报") ?? new MDataTable();
                // With no unreported schools nothing is written or posted, and the method returns
                // null straight away.
                if (dtList.Rows.Count > 0)
                {
                    // ToSaveExcel2 passes back the saved file's name through filepath, and the
                    // workbook is then reopened from the upload folder under StartupPath using
                    // that name.
                    ExcelHelper.ToSaveExcel2(dtList, "全市每日未及时上报因病缺课缺勤报告学校表导出.xlsx",
                        "晨报表", "", ref filepath);
                    var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                    var sheet = workbook.Worksheets[0];
                    // Zero margins keep the rendered image free of the page border.
                    sheet.PageSetup.LeftMargin = 0;
                    sheet.PageSetup.RightMargin = 0;
                    sheet.PageSetup.BottomMargin = 0;
                    sheet.PageSetup.TopMargin = 0;
                    var imgOptions = new ImageOrPrintOptions();
                    imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    // OnePagePerSheet renders the whole sheet as one page, so ToImage(0, …)
                    // captures all of it. IgnoreBlank drops blank pages.
                    imgOptions.OnePagePerSheet = true;
                    imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                    var sheetRender = new SheetRender(sheet, imgOptions);
                    // The image name carries a timestamp to the second, so two renders in the same
                    // second would write to the same file.
                    var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/晨报表" +  DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                    sheetRender.ToImage(0, imagePath);
                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        // groupstr is a comma-separated list of rooms, and each entry gets its own
                        // post of the same image. Split keeps empty entries, so "a,,b" makes three
                        // posts.
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" + room + "&type=jpg", imagePath, "");
                            // Each room's reply is logged on its own, and a failed post does not
                            // stop the loop.
                            LogHelper.WriteLog(DateTime.Now.ToString() + "上报明细图片返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }

                    }
                }
                else
                {
                    return null;
                }
            }
            else if (typeindex == 3 || typeindex == 4)   // 午检导出生成表格 并且发送图片
            {
                // Types 3 and 4 list schools that have no midday check-in (未午检打卡) for today only,
                // up to 9999 rows on page 1. Unlike the branch above, this result is not guarded
                // with ?? against null.
                int pageIndex = 1;
                int recordCount = 0;
                string filepath = "";
                string[] timeArr = { Convert.ToDateTime(startTime).ToString("yyyy-MM-dd") };
                MDataTable dtList = GetCensusList(con, "未午检打卡", "", "", "", "", timeArr, "", 1,
                    9999, "", ref recordCount, ref pageIndex, "", "");
                if (dtList.Rows.Count > 0)
                {
                    ExcelHelper.ToSaveExcel2(dtList, "午检打卡报表导出.xlsx",
                        "午检表", "", ref filepath);
                    var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                    var sheet = workbook.Worksheets[0];
                    sheet.PageSetup.LeftMargin = 0;
                    sheet.PageSetup.RightMargin = 0;
                    sheet.PageSetup.BottomMargin = 0;
                    sheet.PageSetup.TopMargin = 0;
                    var imgOptions = new ImageOrPrintOptions();
                    imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    imgOptions.OnePagePerSheet = true;
                    imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                    var sheetRender = new SheetRender(sheet, imgOptions);
                    var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/午检表" +  DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                    sheetRender.ToImage(0, imagePath);
                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" + room + "&type=jpg", imagePath, "");
                            LogHelper.WriteLog(DateTime.Now.ToString() + "午检明细图片返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }
                    }
                }
                else
                {
                    return null;
                }
            }
            else if (typeindex == 6)
            {
                // Type 6 saves the workbook before checking rows. An empty dtInfo therefore still
                // writes the xlsx, but nothing is rendered or posted and null is returned.
                string filepath = "";
                ExcelHelper.ToSaveExcel2(dtInfo, "聚集发热苗子汇总表格导出.xlsx",
                    "聚集发热苗子汇总表格", "聚集性发热病例汇总" + DateTime.Now.ToString("MMddHHmmss"), ref filepath);
                if (dtInfo.Rows.Count > 0)
                {
                    var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                    var sheet = workbook.Worksheets[0];
                    sheet.PageSetup.LeftMargin = 0;
                    sheet.PageSetup.RightMargin = 0;
                    sheet.PageSetup.BottomMargin = 0;
                    sheet.PageSetup.TopMargin = 0;
                    var imgOptions = new ImageOrPrintOptions();
                    imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    imgOptions.OnePagePerSheet = true;
                    imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                    var sheetRender = new SheetRender(sheet, imgOptions);
                    // This image name has only the timestamp, with no prefix like the other
                    // branches.
                    var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                    sheetRender.ToImage(0, imagePath);
                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" + room + "&type=jpg", imagePath, "");
                            LogHelper.WriteLog(DateTime.Now.ToString() + "聚集发热返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }
                    }
                }
                else
                {
                    return null;
                }
            }
            else if (typeindex == 8)   // 午检打卡表格导出
            {
                string filepath = "";
                // The caption is built from the parsed startTime as month, " 月", day, " 日截止 " and
                // the HH:mm time, for example "3 月5 日截止 09:05" followed by the report title.
                string caption = Convert.ToDateTime(startTime).Month + " 月" + Convert.ToDateTime(startTime).Day +
                    " 日截止 " + Convert.ToDateTime(startTime).ToString("HH:mm") + "全市因病缺课缺勤直报系统午检打卡情况";
                // Types 8 and 9 use ToSaveExcel with a caption and have no row-count check, so an
                // image is rendered and posted even for an empty dtInfo.
                ExcelHelper.ToSaveExcel(dtInfo, "午检打卡报表导出(日报).xlsx",
                    "午检表", caption, ref filepath);
                var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                var sheet = workbook.Worksheets[0];
                sheet.PageSetup.LeftMargin = 0;
                sheet.PageSetup.RightMargin = 0;
                sheet.PageSetup.BottomMargin = 0;
                sheet.PageSetup.TopMargin = 0;
                var imgOptions = new ImageOrPrintOptions();
                imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                imgOptions.OnePagePerSheet = true;
                imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                var sheetRender = new SheetRender(sheet, imgOptions);
                var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/午检表" +  DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                sheetRender.ToImage(0, imagePath);
                if (!string.IsNullOrEmpty(groupstr))
                {
                    string[] rooms = groupstr.Split(new char[] { ',' });
                    foreach (string room in rooms)
                    {
                        string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" 
                            + room + "&type=jpg", imagePath, "");
                        LogHelper.WriteLog(DateTime.Now.ToString() + "午检打卡报表返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                    }
                }
            }
            else if(typeindex == 9)    // 上报打卡表格导出
            {
                // Same flow as type 8, with the reporting-statistics caption and file names.
                string filepath = "";
                string caption = Convert.ToDateTime(startTime).Month + " 月" + Convert.ToDateTime(startTime).Day +
                    " 日截止 " + Convert.ToDateTime(startTime).ToString("HH:mm") + "全市因病缺课缺勤直报系统上报情况";
                ExcelHelper.ToSaveExcel(dtInfo, "上报统计表导出(日报).xlsx",
                    "上报表", caption, ref filepath);
                var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                var sheet = workbook.Worksheets[0];
                sheet.PageSetup.LeftMargin = 0;
                sheet.PageSetup.RightMargin = 0;
                sheet.PageSetup.BottomMargin = 0;
                sheet.PageSetup.TopMargin = 0;
                var imgOptions = new ImageOrPrintOptions();
                imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                imgOptions.OnePagePerSheet = true;
                imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                var sheetRender = new SheetRender(sheet, imgOptions);
                var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/上报表" +  DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                sheetRender.ToImage(0,imagePath);
                if (!string.IsNullOrEmpty(groupstr))
                {
                    string[] rooms = groupstr.Split(new char[] { ',' });
                    foreach (string room in rooms)
                    {
                        string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" 
                            + room + "&type=jpg", imagePath, "");
                        LogHelper.WriteLog(DateTime.Now.ToString() + "上报统计表返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                    }
                }
            }
            else if(typeindex == 10)
            {
                string filepath = "";
                // Type 10 uses two tables: dtInfo as the summary, and the detail from GetDayList
                // with index 11. If the detail is empty nothing is sent, even when dtInfo has
                // rows.
                MDataTable dtList = GetDayList(con, 11);  //  发热处置闭环情况
                if (dtList.Rows.Count > 0)
                {
                    string caption = Convert.ToDateTime(startTime).Month + " 月" + Convert.ToDateTime(startTime).Day +
                    " 日截止 " + Convert.ToDateTime(startTime).ToString("HH:mm") + "全市因病缺课缺勤直报系统发热处置闭环情况";
                    // ToExcelmian writes both tables into one workbook. The code below reads
                    // Worksheets[0] as the summary and Worksheets[1] as the detail.
                    ExcelHelper.ToExcelmian(dtInfo, dtList, "发热处置闭环情况导出(日报).xlsx",
                        "闭环表", ref filepath, caption);
                    var workbook = new Workbook(System.Windows.Forms.Application.StartupPath + "/upload/" + filepath);
                    var sheet = workbook.Worksheets[0];
                    sheet.PageSetup.LeftMargin = 0;
                    sheet.PageSetup.RightMargin = 0;
                    sheet.PageSetup.BottomMargin = 0;
                    sheet.PageSetup.TopMargin = 0;
                    var imgOptions = new ImageOrPrintOptions();
                    imgOptions.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    imgOptions.OnePagePerSheet = true;
                    imgOptions.PrintingPage = PrintingPageType.IgnoreBlank;
                    var sheetRender = new SheetRender(sheet, imgOptions);
                    var imagePath = System.Windows.Forms.Application.StartupPath + "/upload/闭环表" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                    sheetRender.ToImage(0, imagePath);

                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" 
                                + room + "&type=jpg", imagePath, "");
                            LogHelper.WriteLog(DateTime.Now.ToString() + "闭环表返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }
                    }

                    // The second sheet is rendered to its own image. The rooms then get three
                    // posts in order: the summary image, the detail image, and finally the xlsx
                    // itself.
                    var sheet1 = workbook.Worksheets[1];
                    sheet1.PageSetup.LeftMargin = 0;
                    sheet1.PageSetup.RightMargin = 0;
                    sheet1.PageSetup.BottomMargin = 0;
                    sheet1.PageSetup.TopMargin = 0;
                    var imgOptions1 = new ImageOrPrintOptions();
                    imgOptions1.ImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    imgOptions1.OnePagePerSheet = true;
                    imgOptions1.PrintingPage = PrintingPageType.IgnoreBlank;
                    var sheetRender1 = new SheetRender(sheet1, imgOptions1);
                    var imagePath1 = System.Windows.Forms.Application.StartupPath + "/upload/闭环明细" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
                    sheetRender1.ToImage(0, imagePath1);
                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" 
                                + room + "&type=jpg", imagePath1, "");
                            LogHelper.WriteLog(DateTime.Now.ToString() + "闭环表返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }
                    }

                    if (!string.IsNullOrEmpty(groupstr))
                    {
                        string[] rooms = groupstr.Split(new char[] { ',' });
                        foreach (string room in rooms)
                        {
                            // The xls post names the file with the report title plus the day and
                            // hour:minute, and uploads the same workbook that was rendered above.
                            string reply = ServerClass.HttpPostByFile("http://203.0.113.11:31999/room/send/file?room=" 
                                + room + "&type=xls&fileName=发热处置闭环情况(日报)" + DateTime.Now.ToString("yyyy-MM-dd:hh:mm"),
                                System.Windows.Forms.Application.StartupPath + "/upload/" + filepath, "");
                            LogHelper.WriteLog(DateTime.Now.ToString() + "闭环表返回值：" + reply, System.Windows.Forms.Application.StartupPath + "/log");
                        }
                    }
                }
            }
            // Any other typeindex, such as 0, 5, 7 or 11, falls through to here without doing
            // anything.
            return null;
        }

        /// <summary>
        /// Queues a delayed copy of the message in report_timingsend, addressed to the number
        /// stored in the dictionary. When the queue insert succeeds, it also sends an SMS to
        /// mrsprphone that carries the new timing code. Errors are only logged, because retMsg is
        /// never handed back.
        /// </summary>
        public void SendMsgAuto(string curAnswer, string mrsprphone)
        {
            ExeMsgInfo retMsg = new ExeMsgInfo();
            try
            {
                if (!String.IsNullOrEmpty(curAnswer))
                {
                    string rbldcellphone = string.Empty;
                    // Reads the dictionary entry rbldcellphone. A missing row becomes an empty
                    // MDataRow, so sendphone is "". AddByTimingsend then rejects it with 发送号码不能为空,
                    // and the failure is logged below.
                    rbldcellphone = (DbService.GetOne(" select  * from  adf_datadic where diccode='rbldcellphone'",
                        "", "", false) ?? new MDataRow()).Get<string>("dicvalue", "");

                    MDataRow dataRow = new MDataRow(DBTool.GetColumns("report_timingsend"));
                    string timingsendCode = Guid.NewGuid().ToString();
                    dataRow.Set("timingsendcode", timingsendCode);
                    dataRow.Set("sendmessage", curAnswer);
                    dataRow.Set("sendphone", rbldcellphone);
                    dataRow.Set("wxteamname", "");
                    // Both times count from now: the send is due in 5 minutes and the reminder in
                    // 3, so the reminder comes 2 minutes before the send.
                    dataRow.Set("sendappointmenttime", DateTime.Now.AddMinutes(5));
                    dataRow.Set("remindertime", DateTime.Now.AddMinutes(3));
                    dataRow.Set("sendstatus", "0");
                    LogHelper.WriteLog("report_timingsend:" + dataRow.ToJson(), logpath);
                    retMsg = AddByTimingsend(dataRow);
                    // 100 is the value AddByTimingsend sets after a successful insert. Any error
                    // status goes to the else branch.
                    if (retMsg.RetStatus == 100)
                    {
                        // The text, including the newline and the timing code, is URL-encoded with
                        // Encoding.Default (the system ANSI code page) before it becomes the SMS
                        // content.
                        string url = HttpUtility.UrlEncode("https://school-portal.example/UserMngApi/CandleByTiming?timingsendcode=" + timingsendCode + "&text=\n立刻终止短信发送", Encoding.Default);
                        // The query string is built by hand. mrsprphone goes in as given, so it
                        // may hold more than one number only if the gateway accepts that format.
                        string param = "username=YOUR_SMS_USERNAME&password=YOUR_SMS_PASSWORD&destAddr=" + mrsprphone + "&content=" + url + "&reqReport=true";
                        HttpGet2("http://203.0.113.10:8082/api/http/SendSmsMessage", param);
                    }
                    else
                    {
                        LogHelper.WriteLog("定时短信发送失败:" + retMsg.RetValue, logpath);
                    }
                }
                else
                {
                    retMsg.RetStatus = ResultType.Error;
                    retMsg.RetValue = "发送内容为空";
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("定时短信发送失败:" + ex.Message, logpath);
                retMsg.RetStatus = ResultType.Error;
                retMsg.RetValue = ex.Message;
            }
        }

        /// <summary>
        /// Rejects rows that have no message or no phone before touching the database. Otherwise it
        /// resets the counters and inserts the row inside a transaction, returning status 100 on
        /// success.
        /// </summary>
        public ExeMsgInfo AddByTimingsend(MDataRow dataRow)
        {
            ExeMsgInfo exeInfo = new ExeMsgInfo();

            string sendmessage = dataRow.Get<string>("sendmessage", "");
            if (string.IsNullOrEmpty(sendmessage))
            {
                exeInfo.RetStatus = ResultType.Error;
                exeInfo.RetValue = "发送内容不能为空";
                return exeInfo;
            }
            string sendphone = dataRow.Get<string>("sendphone", "");
            if (string.IsNullOrEmpty(sendphone))
            {
                exeInfo.RetStatus = ResultType.Error;
                exeInfo.RetValue = "发送号码不能为空";
                return exeInfo;
            }
            // These values overwrite what the caller set: sendstatus becomes the integer 0 and
            // clicknum starts at 0.
            dataRow.Set("clicknum", 0);
            dataRow.Set("sendstatus", 0);
            dataRow.Set("CreateDate", DateTime.Now);
            // No connection string is passed here, unlike the other MAction uses in this class, so
            // the insert goes to the action's default connection.
            using (MAction tAction = new MAction("report_timingsend"))
            {
                try
                {
                    tAction.BeginTransation();
                    // LoadFrom copies the caller's column values into the action's row before the
                    // insert.
                    tAction.Data.LoadFrom(dataRow);
                    if (!tAction.Insert())
                    {
                        tAction.RollBack();
                        exeInfo.RetStatus = ResultType.Error;
                        exeInfo.RetValue = "发送失败";
                        return exeInfo;
                    }
                    exeInfo.RetStatus = 100;
                    exeInfo.RetValue = "发送成功";
                }
                catch (Exception ex)
                {
                    tAction.RollBack();
                    exeInfo.RetStatus = ResultType.Error;
                    exeInfo.RetValue = ex.Message;
                }
                finally
                {
                    // The finally block ends the transaction on every path, including the early
                    // return after a failed insert and the catch block.
                    tAction.EndTransation();
                }
            }
            return exeInfo;
        }

        /// <summary>
        /// 未及时报送列表
        /// </summary>
        /// <param name="startdate"></param>
        /// <param name="countyname"></param>
        /// <param name="communityname"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="orderBy"></param>
        /// <param name="recordCount"></param>
        /// <param name="pageCount"></param>
        /// <returns></returns>
        public MDataTable GetNotTimelyList(string conn, string startdate, string countyname, string communityname, int pageIndex, int pageSize, string orderBy,
                                          ref int recordCount, ref int pageCount, string wurenleixing = "1", string expWhere = "",
                                          string schooltypename = "", string istype = "", string gradesStr = "", string isinternational = "")
        {
            // The query is built in two parts. sqlstr is a SELECT used as the MAction source, and
            // whereStr holds the filters and ordering that Select applies on top of it together
            // with the paging.
            string whereStr = " 1=1 ";
            string where = " 1=1 ";
            string time = string.Empty;
            if (startdate != null)
                startdate = startdate.Replace("'", "''");
            using (MAction configAction = new MAction("adf_datadic", conn))
            {
                // daytimeOne1 holds a time of day. It is appended to the date to form the day's
                // deadline, against which each school's earliest report time is compared.
                time = (configAction.Select("diccode='daytimeOne1'") ?? new MDataTable()).Rows[0].Get<string>("dicvalue", "");   // 代办提醒属性 时长
            }
            if (!string.IsNullOrEmpty(countyname))
            {
                // County matches as a substring with LIKE, while community must match exactly
                // through SetQuotesValue.
                whereStr += " and countyname like '%" + countyname.Replace("'", "''") + "%'";
            }
            if (!string.IsNullOrEmpty(communityname))
            {
                whereStr += " and CommunityName =" + DbService.SetQuotesValue(communityname, true);
            }
            if (!string.IsNullOrEmpty(expWhere))
            {
                // expWhere is appended as given, so it has to begin with its own " and ".
                whereStr = whereStr + expWhere;
            }
            if (!string.IsNullOrEmpty(schooltypename))
            {
                // schooltypename is expected to be a list of already-quoted values. Only a
                // trailing comma is trimmed, so "'a','b'," becomes in('a','b').
                schooltypename = schooltypename.TrimEnd(',');
                whereStr += " and schooltypename in(" + schooltypename + ")";
            }
            if (!string.IsNullOrEmpty(istype))
            {
                whereStr += " and ReportStatus =" + DbService.SetQuotesValue(istype, true);
            }
            if (!string.IsNullOrEmpty(isinternational))
            {
                whereStr += " and isinternational =" + DbService.SetQuotesValue(isinternational, true);
            }
            string strwhere = string.Empty;
            if (!string.IsNullOrEmpty(gradesStr))
            {
                // "x,y" becomes grade like '%x%' or grade like '%y%', which keeps only schools
                // with at least one student in a matching grade.
                string[] garderArr = gradesStr.Split(',');
                string gradestr = string.Empty;
                int i = 0;
                foreach (var item in garderArr)
                {
                    if (i == 0)
                        gradestr += "grade like '%" + item.Replace("'", "''") + "%'";
                    else
                        gradestr += " or grade like '%" + item.Replace("'", "''") + "%'";
                    i++;
                }
                // This grade filter goes into the inner SQL as its WHERE, not into whereStr.
                strwhere = " where a000.SchoolCode in(select schoolcode from report_student where (" + gradestr + ")  group by schoolcode)";
            }
            string orderby = " order by CountyName asc,CommunityName asc";
            // The ORDER BY rides at the end of whereStr, so Select receives the filter and the
            // ordering as a single string.
            whereStr = whereStr + orderby;

            // For each school, a003 unions four kinds of same-day records: no-absence
            // declarations, student absences, suspensions and emergencies. It keeps the largest
            // count and the earliest CreateDate. With no records, OkCode is null and the status is
            // 未报. If the earliest record is at or before the deadline, datediff is at least 0 and
            // the status is 已报; a later record gives 未及时报告.
            string sqlstr = @"   select   '" + startdate + @"' as 'daytime',a000.SchoolCode,a000.CountyName,a000.CommunityName, a000.isDirectly, 
  dbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,
  a000.organizationcode,a003.OkCode,a003.CreateDate,isnull(a000.isInternational,'0')isInternational,CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  
   CASE   WHEN datediff(SECOND,a003.CreateDate,'@datetime " + time + @"')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus 
  from  report_school  a000   inner join report_community 
 on report_community.CommunityCode=a000.CommunityName
 left join  (
select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(
select  OkCode,SchoolCode,CreateDate from (select   
 COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='@datetime'   
and WuRenLeiXing='无人缺课'  group by SchoolCode
union all 
select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_student_absence 
  where AbsenceDate='@datetime'    group by SchoolCode
union all 
select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension 
  where SuspnDate='@datetime'  and IsClasses='停课'  group by SchoolCode
  union all 
select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  
 where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='@datetime'  group by SchoolCode) a002  
)s001 group by SchoolCode
) a003  on  a003.SchoolCode=a000.SchoolCode " + strwhere;

            // A value of "0" switches to the staff variant. It uses report_teacher_absence and
            // '无人缺勤', and counts suspensions without the '停课' filter. Any other value keeps the
            // student query.
            if (wurenleixing == "0")
            {

                sqlstr = @"   select   '" + startdate + @"' as 'daytime',a000.SchoolCode,a000.CountyName,a000.CommunityName,a000.isDirectly, 
  dbo.report_community.CommunityName as CommunityNames,a000.SchoolName,a000.SchoolTypeName,a000.Contacts,a000.ContactsPhone,
  a000.organizationcode,a003.OkCode,a003.CreateDate,isnull(a000.isInternational,'0')isInternational, CASE ISNULL(a003.OkCode,0) when 0 THEN '未报'  ELSE  
   CASE   WHEN datediff(SECOND,a003.CreateDate,'@datetime " + time + @"')>=0 THEN '已报' ELSE '未及时报告' END  END   as  ReportStatus 
  from  report_school  a000   inner join report_community 
 on report_community.CommunityCode=a000.CommunityName
 left join  (
select max(OkCode)OkCode,SchoolCode,Min(CreateDate)CreateDate from(
select  OkCode,SchoolCode,CreateDate from (select   
 COUNT(NoAbsenceId) as OkCode,SchoolCode,min(CreateDate) as CreateDate from  report_noabsence a001   where TianBiaoDate='@datetime'   
and WuRenLeiXing='无人缺勤'  group by SchoolCode
union all 
select   COUNT(AbsenceCode) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_teacher_absence 
  where AbsenceDate='@datetime'    group by SchoolCode
union all 
select    COUNT(SuspensionId) as OkCode,SchoolCode,min(CreateDate) as CreateDate  from  report_suspension 
  where SuspnDate='@datetime'   group by SchoolCode
  union all 
select    COUNT(EmergencyId)  as OkCode ,SchoolCode,min(CreateDate) as CreateDate  from  report_emergency  
 where  CONVERT(varchar(10), report_emergency.CreateDate, 20)='@datetime'  group by SchoolCode) a002  
)s001 group by SchoolCode
) a003  on  a003.SchoolCode=a000.SchoolCode " + strwhere;
            }
            // Every @datetime placeholder is replaced with the date. With an empty startdate the
            // placeholders stay in the SQL as they are.
            if (!string.IsNullOrEmpty(startdate))
            {
                sqlstr = StringHelper.ReplaceAll(sqlstr, "@datetime", startdate);
            }
            MDataTable dt = new MDataTable();
            using (MAction action = new MAction(sqlstr, conn))
            {
                cache.Clear();
                // Select returns only the requested page and reports the total row count through
                // recordCount. pageCount is updated only when pageSize is positive and otherwise
                // keeps the caller's value.
                dt = action.Select(pageIndex, pageSize, whereStr, out recordCount);
                if (pageSize > 0)
                {
                    pageCount = MathHelper.DivisionForMinInt(recordCount, pageSize);
                }
            }
            return dt;

        }

    }

}
