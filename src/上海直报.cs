/*
 * Runs a repeating background pass that reads message templates and send times from adf_datadic,
 * checks today's row in report_teaching_calendar and, depending on whether the day is marked 开课 or
 * 休假 and on the current time, builds report texts and hands them to the sending helpers. The form
 * holds the shared state: con comes from the stored settings row or from textBox2 when 开启 starts
 * the loop, 执行间隔 is the pass spacing in seconds, and nextDatetime is when the next pass is due.
 * 开启_Click turns timer1 on. timer1_Tick starts backgroundWorker1 once nextDatetime has passed, and
 * backgroundWorker1_DoWork does the pass on the worker thread.
 * backgroundWorker1_RunWorkerCompleted then re-enables the timer and moves nextDatetime forward.
 * Many sends are gated by windows of about a minute, so a send happens only when a pass reaches
 * its check inside that window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Adf.Core.Util;
using CYQ.Data.Cache;
using CYQ.Data;
using CYQ.Data.Table;
using System.Web;
using Adf.ServerBiz;
using System.Threading;
using Microsoft.SqlServer.Server;
using Newtonsoft;
using Newtonsoft.Json.Linq;

namespace CompanyServer
{
    public partial class 上海直报 : Form
    {
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button 开启;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button 测试连接;
        private System.Windows.Forms.TextBox 执行时间;
        /// <summary>
        /// Seconds between pass starts, set by the parse in 开启_Click and added to nextDatetime
        /// after each pass.
        /// </summary>
        int 执行间隔 = 0;
        public CacheManage cache = CacheManage.Instance;
        /// <summary>
        /// Due time of the next pass. It starts at DateTime.Now when 开启 is pressed and advances by
        /// 执行间隔 from its own previous value, not from the time a pass finishes.
        /// </summary>
        DateTime nextDatetime = new DateTime();
        /// <summary>
        /// Connection string passed to the queries and helpers of each pass; it stays empty until a
        /// stored row is found or 开启 copies textBox2.
        /// </summary>
        string con = "";
        private System.ComponentModel.IContainer components = null;
        public 上海直报()
        {
            InitializeComponent();
            // Kept off so no pass starts until 开启 has checked the interval and the connection
            // string.
            timer1.Enabled = false;

            // Loads the saved settings row for this form; when it is null, con stays empty and
            // 测试连接 asks for it to be filled in.
            DataRow dr = ServerClass.ReadDataTable("上海直报");
            if (dr != null)
            {
                con = dr["connectstring"].ToString();
                textBox2.Text = con;
            }

        }

        private void 测试连接_Click(object sender, EventArgs e)
        {
            // Tests con, which holds the string loaded at startup or last copied by 开启, not
            // whatever is now typed in textBox2.
            if (string.IsNullOrWhiteSpace(con))
            {
                MessageBox.Show("请填写连接池信息", "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Error);
                textBox2.Focus();
            }
            else
            {
                // The result is read as an error text, with an empty string meaning the connection
                // worked.
                string message = ServerClass.ConnectTest(con);
                if (message != "")
                {
                    MessageBox.Show(message, "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("连接成功!", "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void 开启_Click(object sender, EventArgs e)
        {
            // The button caption doubles as the running flag: 停止 means the loop is on, and
            // RunWorkerCompleted reads it to decide whether to turn the timer back on, so a pass
            // already running still finishes after a stop.
            if (开启.Text == "停止")
            {
                开启.Text = "开启";
                timer1.Enabled = false;
            }
            else
            {
                // TryParse writes 0 into 执行间隔 when it fails; zero and negative values are refused
                // because the value is the number of seconds added to nextDatetime after each
                // pass.
                if (string.IsNullOrWhiteSpace(执行时间.Text))
                {
                    MessageBox.Show("请填写执行时间!", "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    执行时间.Focus();
                }
                else if (!Int32.TryParse(执行时间.Text, out 执行间隔) || 执行间隔 <= 0)
                {
                    MessageBox.Show("执行时间请填写正整数!", "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    执行时间.Focus();
                }
                else
                {

                    // textBox2 is copied into con only here, so edits made while the loop runs
                    // take effect at the next start.
                    con = textBox2.Text;
                    if (string.IsNullOrWhiteSpace(con))
                    {
                        MessageBox.Show("请填写连接池信息", "友情提醒", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        textBox2.Focus();
                    }
                    else
                    {
                        开启.Text = "停止";
                        // Setting the due time to now lets the first tick start a pass at once.
                        nextDatetime = DateTime.Now;
                        timer1.Enabled = true;
                    }

                }

            }
        }

        /// <summary>
        /// The timer stays off while the worker runs, so passes never overlap; RunWorkerCompleted
        /// turns it back on while the passes are meant to run (the button says 停止). A pass starts
        /// only after nextDatetime has passed.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws InvalidOperationException when the worker is busy, so IsBusy
            // is checked before it.
            if (!backgroundWorker1.IsBusy && nextDatetime < DateTime.Now)
            {
                timer1.Enabled = false;
                backgroundWorker1.RunWorkerAsync();
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // These two calls run first on every pass, before any calendar or time check; if
            // either throws, the rest of the pass is skipped.
            DoAtuoLoopTSent(con);
            seleseedling();
            string scbstr = string.Empty;//出班上班时间
            string scbstrx = string.Empty;//出班上班时间


            string scbstr2 = string.Empty;//出班上班时间
            string scbstrx2 = string.Empty;//出班上班时间
            string scbstrx10 = string.Empty;//出班上班时间
            string mess2 = string.Empty;//消息2
            string mess1 = string.Empty;//消息1
            string jxrareacgbstr = string.Empty;//镇街消息
            string jxrareacgbm = string.Empty;//镇街消息模板

            string fjxrareacgbstr = string.Empty;//副局消息
            string fjxrareacgbstr10 = string.Empty;//副局消息
            string fjxrareacgbm = string.Empty;//副局消息模板
            string fjxrmessage = string.Empty;//副局消息

            string cbtxt = string.Empty;//出班原文
            string cbtxt2 = string.Empty;//出班原文2
            string cbtxtx10 = string.Empty;//出班原文
            string curphone = string.Empty;//当前所有学校
            string schooltype = string.Empty;//幼儿园
            string miaomessage = string.Empty;//农民工消息
            string jiumessage = string.Empty;//舅舅消息
            string checkmessage = string.Empty;//普通消息
            string kbtime = string.Empty;//开班群时间
            string kbtimex = string.Empty;//开班领导时间
            string kbsm = string.Empty;//开班时提示消息
            string kbsmx = string.Empty;//开班时提示消息
            string sphone = string.Empty;//收信人
            int ispressreport = 0;//是否开启因病新增缺勤填报漏报提示消息

            // ispressreport keeps 0 when report_configure has no rows; only the first row is read.
            using (MAction ma = new MAction("report_configure", con))
            {
                MDataTable dt1 = ma.Select();
                if (dt1.Rows.Count > 0)
                {
                    ispressreport = dt1.Rows[0].Get<int>("ispressreport");
                }
            }
            // Each setting is its own adf_datadic row keyed by diccode and read from Rows[0]; the
            // empty-string default of Get covers a row whose dicvalue is null.
            using (MAction ma = new MAction("adf_datadic", con))
            {
                MDataTable dt9 = ma.Select("diccode = 'mrsprphone' ");
                sphone = dt9.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt1 = ma.Select("diccode = 'cbtime' ");
                scbstr = dt1.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt3 = ma.Select("diccode = 'cbtimex' ");
                scbstrx = dt3.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt5 = ma.Select("diccode = 'cbmb' ");
                cbtxt = dt5.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt6 = ma.Select("diccode = 'cbmbx' ");
                cbtxt2 = dt6.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt7 = ma.Select("diccode = 'jxrareacbtime' ");
                jxrareacgbstr = dt7.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt8 = ma.Select("diccode = 'jxrareacbmb' ");
                jxrareacgbm = dt8.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt9X = ma.Select("diccode = 'fjxrcbtime' ");
                fjxrareacgbstr = dt9X.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt10 = ma.Select("diccode = 'fjxrcbmb' ");
                fjxrareacgbm = dt10.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt11 = ma.Select("diccode = 'fjxrcbtime10' ");
                fjxrareacgbstr10 = dt11.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt12 = ma.Select("diccode = 'fjxrareacbtime' ");
                scbstrx2 = dt12.Rows[0].Get<string>("dicvalue", ""); ;

                MDataTable dt13x = ma.Select("diccode = 'fjxrareacbmb' ");
                mess2 = dt13x.Rows[0].Get<string>("dicvalue", "");

                // Text put in place of {date} in the templates: month and day, each two digits,
                // followed by 月 and 日.
                string nowdaystr = DateTime.Now.ToString("MM 月 dd 日");
                MDataTable dt2 = ma.Select("diccode = 'cbtime10' ");
                scbstr2 = dt2.Rows[0].Get<string>("dicvalue", "");
                MDataTable dtx = ma.Select("diccode = 'cbtimex10' ");
                scbstrx10 = dtx.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt4 = ma.Select("diccode = 'cbmb10' ");
                mess1 = dt4.Rows[0].Get<string>("dicvalue", "");
                MDataTable dtm = ma.Select("diccode = 'cbmbx10' ");
                cbtxtx10 = dtm.Rows[0].Get<string>("dicvalue", "");

                // Stored send times get today's yyyy-MM-dd in front so the later
                // Convert.ToDateTime calls compare against today; a stored 08:30 thus becomes
                // 08:30 of the current day.
                scbstr2 = DateTime.Now.ToString("yyyy-MM-dd") + " " + scbstr2;
                scbstrx10 = DateTime.Now.ToString("yyyy-MM-dd") + " " + scbstrx10;

                // Only mess1, cbtxt, cbtxtx10, cbtxt2, kbsm, kbsmx and fjxrareacgbm get {date}
                // replaced; mess2, jxrareacgbm and miaomessage are used without it.
                mess1 = mess1.Replace("{date}", nowdaystr);
                cbtxt = cbtxt.Replace("{date}", nowdaystr);

                cbtxtx10 = cbtxtx10.Replace("{date}", nowdaystr);
                cbtxt2 = cbtxt2.Replace("{date}", nowdaystr);

                MDataTable dt13 = ma.Select("diccode = 'curphone' ");
                curphone = dt13.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt14 = ma.Select("diccode = 'schooltypenamex' ");
                schooltype = dt14.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt15 = ma.Select("diccode = 'miaomessage' ");
                miaomessage = dt15.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt16 = ma.Select("diccode = 'jiumessage' ");
                jiumessage = dt16.Rows[0].Get<string>("dicvalue", "");

                MDataTable dt17 = ma.Select("diccode = 'checkmessage' ");
                checkmessage = dt17.Rows[0].Get<string>("dicvalue", "");

                scbstr = DateTime.Now.ToString("yyyy-MM-dd") + " " + scbstr;

                scbstrx = DateTime.Now.ToString("yyyy-MM-dd") + " " + scbstrx;
                MDataTable dt18 = ma.Select("diccode = 'kbtime' ");
                kbtime = dt18.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt19 = ma.Select("diccode = 'kbtimex' ");
                kbtimex = dt19.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt22 = ma.Select("diccode = 'kbmb' ");
                kbsm = dt22.Rows[0].Get<string>("dicvalue", "");
                MDataTable dt23 = ma.Select("diccode = 'kbmbx' ");
                kbsmx = dt23.Rows[0].Get<string>("dicvalue", "");
                kbsm = kbsm.Replace("{date}", nowdaystr);
                kbsmx = kbsmx.Replace("{date}", nowdaystr);
                fjxrareacgbm = fjxrareacgbm.Replace("{date}", nowdaystr); ;
                // fjxrmessage takes the dated fjxrareacgbm text and is sent through
                // DoCLetterAllSent2 on 休假 days.
                fjxrmessage = fjxrareacgbm;


                kbtime = DateTime.Now.ToString("yyyy-MM-dd") + " " + kbtime;
                kbtimex = DateTime.Now.ToString("yyyy-MM-dd") + " " + kbtimex;
                fjxrareacgbstr = DateTime.Now.ToString("yyyy-MM-dd") + " " + fjxrareacgbstr;

                fjxrareacgbstr10 = DateTime.Now.ToString("yyyy-MM-dd") + " " + fjxrareacgbstr10;
                jxrareacgbstr = DateTime.Now.ToString("yyyy-MM-dd") + " " + jxrareacgbstr;
            }

            using (MAction ma = new MAction("report_teaching_calendar", con))
            {


                // Today's calendar rows decide the branch: a 开课 row enables the block below and a
                // 休假 row the next one; with no row for today neither runs, and with both kinds
                // both run.
                MDataTable dtt1 = ma.Select("IsClasses = '开课' and teachingdate='" + DateTime.Now.ToString("yyyy-MM-dd") + "' ");
                if (dtt1.Rows.Count > 0)
                {
                    // Both bounds are exclusive, giving a window from just after 09:54:59 to just
                    // before 09:56:00; whether a pass lands inside it, and how many do, depends on
                    // 执行间隔.
                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 09:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 09:56:00"))//每天9:55执行
                    {
                        try
                        {
                            // The message column of every row but the last is concatenated, then a
                            // newline and the last row follow: rows A, B, C give "AB\nC" and a
                            // single row A gives "\nA".
                            MDataTable dt = GetDayList(con, 0);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount == ii)
                                {
                                    // 如果是最后一行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            //以防万一把最后一行加上
                            string message = dt.Rows[rowCount - 1].Get<string>("message", "");
                            NoSendStr = NoSendStr + "\n" + message;
                            // On 开课 days the fourth argument is 因病数据报送群; the 休假 branch passes an
                            // empty string instead.
                            DoSentAllDayReport(con, sphone, NoSendStr, "因病数据报送群");
                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged and the pass goes on to the later checks
                            // instead of ending.
                            LogHelper.WriteLog(DateTime.Now.ToString() + "10：00短信报错：" + ex.ToString());
                        }
                    }

                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 14:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 14:56:00"))//每天14:55执行
                    {
                        try
                        {
                            // Same join and send as the 09:55 block, inside the 14:55 window.
                            MDataTable dt = GetDayList(con, 0);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount == ii)
                                {
                                    // 如果是最后一行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            string message = dt.Rows[rowCount - 1].Get<string>("message", "");
                            NoSendStr = NoSendStr + "\n" + message;
                            DoSentAllDayReport(con, sphone, NoSendStr, "因病数据报送群");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(DateTime.Now.ToString() + "14:55短信报错：" + ex.ToString());
                        }

                    }

                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 15:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 15:56:00"))//每天15:55执行
                    {
                        try
                        {
                            // Here the loop stops one row earlier and the last two rows are joined
                            // after the newline: rows A, B, C, D give "AB\nCD", two rows give
                            // "\nAB", and fewer than two make an index negative and throw into the
                            // catch.
                            MDataTable dt = GetDayList(con, 5);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount - 1 == ii)
                                {
                                    // 如果是倒数第二行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            string message = dt.Rows[rowCount - 2].Get<string>("message", "") + dt.Rows[rowCount - 1].Get<string>("message", "");

                            NoSendStr = NoSendStr + "\n" + message;
                            DoSentAllDayReport(con, sphone, NoSendStr, "因病数据报送群");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(DateTime.Now.ToString() + "15:54短信报错：" + ex.ToString());
                        }

                    }
                    // This check and the next three have no upper bound, so once the configured
                    // time of day has passed, each later pass on that day calls the helper again.
                    if (DateTime.Now > Convert.ToDateTime(scbstr))//开班群
                    {
                        DoCLetterAllSent(con, cbtxt, schooltype);
                    }
                    if (DateTime.Now > Convert.ToDateTime(scbstrx))
                    {
                        DoCLetterAllLeaderSent(con, cbtxt2, schooltype);//开班领导群
                    }


                    if (DateTime.Now > Convert.ToDateTime(kbtime))//开班群
                    {
                        DoCLetterAllSentK(con, kbsm, schooltype);
                    }
                    if (DateTime.Now > Convert.ToDateTime(kbtimex))
                    {
                        DoCLetterAllLeaderSentK(con, kbsmx, schooltype);//开班领导群
                    }
                    // Only the time of day of jxrareacgbstr is used: the window runs from one
                    // second before it to one minute after, both exclusive, so a stored 16:00:00
                    // gives 15:59:59 to 16:01:00 today.
                    var time = Convert.ToDateTime(jxrareacgbstr);
                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + time.AddSeconds(-1).ToString("HH:mm:ss")) && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + time.AddMinutes(1).ToString("HH:mm:ss")))
                    {
                        DoSendJXRAreaLeaderMessage(con, jxrareacgbm);
                    }
                }

                // The 休假 sends at 09:55 and 14:55 match the 开课 ones except for the empty fourth
                // argument; the 15:55 send uses GetDayList(con, 7) with the single-last-row join
                // instead of 5 with the two-row join.
                MDataTable dtt2 = ma.Select("IsClasses = '休假' and teachingdate='" + DateTime.Now.ToString("yyyy-MM-dd") + "' ");
                if (dtt2.Rows.Count > 0)
                {
                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 09:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 09:56:00"))//每天9：55执行
                    {
                        try
                        {
                            MDataTable dt = GetDayList(con, 0);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount == ii)
                                {
                                    // 如果是最后一行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            string message = dt.Rows[rowCount - 1].Get<string>("message", "");
                            NoSendStr = NoSendStr + "\n" + message;
                            DoSentAllDayReport(con, sphone, NoSendStr, "");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(DateTime.Now.ToString() + "09:55短信报错：" + ex.ToString());
                        }

                    }

                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 14:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 14:56:00"))//每天14:55执行
                    {
                        try
                        {
                            MDataTable dt = GetDayList(con, 0);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount == ii)
                                {
                                    // 如果是最后一行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            string message = dt.Rows[rowCount - 1].Get<string>("message", "");
                            NoSendStr = NoSendStr + "\n" + message;
                            DoSentAllDayReport(con, sphone, NoSendStr, "");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(DateTime.Now.ToString() + "14:55短信报错：" + ex.ToString());
                        }

                    }

                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 15:54:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 15:56:00"))//每天15:55执行
                    {
                        try
                        {
                            MDataTable dt = GetDayList(con, 7);
                            int ii = 1;
                            string NoSendStr = string.Empty;
                            int rowCount = dt.Rows.Count;
                            foreach (MDataRow row in dt.Rows)
                            {
                                if (rowCount == ii)
                                {
                                    // 如果是最后一行，则退出循环
                                    break;
                                }
                                NoSendStr += row.Get<string>("message", "");
                                ii++;
                            }
                            string message = dt.Rows[rowCount - 1].Get<string>("message", "");
                            NoSendStr = NoSendStr + "\n" + message;
                            DoSentAllDayReport(con, sphone, NoSendStr, "");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(DateTime.Now.ToString() + "15:55短信报错：" + ex.ToString());
                        }
                    }

                    // On 休假 days the 副局 times and templates are used, each through its own helper
                    // on every pass after its time.
                    if (DateTime.Now > Convert.ToDateTime(fjxrareacgbstr))
                    {
                        DoCLetterAllSent(con, fjxrareacgbm, schooltype);
                    }
                    if (DateTime.Now > Convert.ToDateTime(fjxrareacgbstr10))
                    {
                        DoCLetterAllSent2(con, fjxrmessage, schooltype);
                    }
                    // Same one-second-before to one-minute-after window as for jxrareacgbstr,
                    // built from the fjxrareacbtime setting, which has no date in front; only its
                    // time of day is used.
                    var time2 = Convert.ToDateTime(scbstrx2);
                    if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + time2.AddSeconds(-1).ToString("HH:mm:ss")) && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + time2.AddMinutes(1).ToString("HH:mm:ss")))
                    {
                        // Each row gives a 区 value and the counts 未报中小学 and 未报幼儿园; each positive
                        // count adds a user name made of the 区 value plus 中小学 or 托幼. A count that
                        // is not integer text makes Convert.ToInt32 throw out of the pass.
                        MDataTable dt = GetDayList(con, 12);
                        List<string> phones = new List<string>();
                        foreach (MDataRow row in dt.Rows)
                        {
                            string area = row.Get<string>("区", "");
                            if (Convert.ToInt32(row.Get<string>("未报中小学", "0")) > 0)
                            {
                                phones.Add(area + "中小学");
                            }
                            if (Convert.ToInt32(row.Get<string>("未报幼儿园", "0")) > 0)
                            {
                                phones.Add(area + "托幼");
                            }
                        }
                        if (phones != null && phones.Count > 0)
                        {
                            using (MAction mau = new MAction("adf_user", con))
                            {
                                foreach (string user in phones)
                                {
                                    // Single quotes in the name are doubled so it stays inside the
                                    // quoted SQL literal; a name with no adf_user row is passed
                                    // over.
                                    MDataTable dt1 = mau.Select("username= '" + user.Replace("'", "''") + "'");
                                    if (dt1 != null && dt1.Rows.Count > 0)
                                    {
                                        // Up to three fzcellphone fields of the first matching
                                        // user are joined with commas and empty ones dropped, so
                                        // values a, empty, c give "a,c".
                                        string sphones = string.Join(",", new List<string> { dt1.Rows[0].Get<string>("fzcellphone1", ""), dt1.Rows[0].Get<string>("fzcellphone2", ""), dt1.Rows[0].Get<string>("fzcellphone3", "") }.Where(o => !string.IsNullOrEmpty(o)));
                                        // The {XX区} placeholder in mess2 is replaced by the whole
                                        // user name, that is the 区 value followed by 中小学 or 托幼.
                                        string kabaomessage = mess2.Replace("{XX区}", user);
                                        InsertPhoneMessage(dt1.Rows[0], sphones, kabaomessage);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Runs on every pass whatever the calendar says, after both calendar branches.
            DoQLetterAllSent(con, curphone, miaomessage);

            // Two exclusive windows of about a minute each, around 07:30 and 13:30; a pass must
            // reach this check inside one of them for the sync to run.
            if ((DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 07:29:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 07:31:00")) ||
               (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 13:29:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 13:31:00")))//每天07:30或13:30过1分钟执行
            {
                SyncDataHelper.Instance.GetJKBasicsAndUpdateYQZBBasic(con);
            }

            // Checked on every pass like the sync above, within a window from just after 06:59:59
            // to just before 07:01:00.
            if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 06:59:59") && DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 07:01:00"))//每天07:00执行
            {
                SyncDataHelper.Instance.SendJKBasicAbsenceData(con);
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This also runs when DoWork threw, such as when a dictionary row is missing, so the
            // loop keeps going, unless 停止 was pressed while the pass ran.
            timer1.Enabled = 开启.Text == "停止";
            // With an interval of 60 started at 10:00:00, passes are due at 10:01:00, 10:02:00 and
            // so on; if a pass ends after the next due time, the next tick starts another at once,
            // and a later 开启 resets the due time to now.
            nextDatetime = nextDatetime.AddSeconds(执行间隔);
        }
    }
}
