using System;
using System.Collections.Generic;
using System.Linq;
using CYQ.Data;
using CYQ.Data.Table;
using Adf.Core.Util;

namespace CompanyServer
{
    public partial class 上海直报
    {
        /// <summary>
        /// Ends with a backslash so a file name can be appended directly.
        /// </summary>
        private static string logpath = System.Windows.Forms.Application.StartupPath + "\\log\\";

        /// <summary>
        /// Today's report rows of one type, all values text, column names the sheet headers.
        /// 0 and 7: a row per county (message: its unreported count) and a last row with the city
        /// totals; 5: as 0 plus a last row with the city's noon check-in totals; 12: unreported
        /// schools per county; 13: as 12 plus unchecked schools and the county's names; 6: today's
        /// 发热 signals; 8: check-ins per county; 9: report status per county; 10: 发热 signals of
        /// the last 30 days per county; 11: those signals one row each. Any other type is empty.
        /// </summary>
        public MDataTable GetDayList(string conn, int typeindex)
        {
            // yyyy-MM-dd matches SQL Server style 23, which the date comparisons use.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            int recordCount = 0, pageCount = 0;
            List<MDataRow> reports = new List<MDataRow>();
            List<MDataRow> signIns = new List<MDataRow>();
            // Only the types that show report status query it. For the other types the list stays
            // empty and its counts are zero.
            if (new[] { 0, 5, 7, 9, 12, 13 }.Contains(typeindex))
            {
                reports = GetNotTimelyList(conn, today, "", "", 1, 0, "", ref recordCount, ref pageCount).Rows;
            }
            if (new[] { 5, 8, 13 }.Contains(typeindex))
            {
                signIns = NoonSignInList(conn, today, "");
            }
            // Counties are taken from either list and sorted, so a county found in only one list
            // still gets a row, with zero counts from the other list.
            var counties = reports.Concat(signIns).Select(o => o.Get<string>("CountyName", "")).Distinct().OrderBy(o => o).ToList();
            Func<MDataRow, bool> kindergarten = o => o.Get<string>("SchoolTypeName", "") == "幼儿园" || o.Get<string>("SchoolTypeName", "") == "托育点";
            Func<MDataRow, bool> unreported = o => o.Get<string>("ReportStatus", "") == "未报";
            Func<MDataRow, bool> notCheckedIn = o => o.Get<string>("isSiginStr", "") == "未午检打卡";
            Func<List<MDataRow>, string, IEnumerable<MDataRow>> inCounty = (rows, county) => rows.Where(o => o.Get<string>("CountyName", "") == county);
            MDataTable table;
            switch (typeindex)
            {
                case 0:
                case 5:
                case 7:
                    table = NewTable("message");
                    foreach (string county in counties)
                    {
                        AddRow(table, county + "未报" + inCounty(reports, county).Count(unreported) + "所；");
                    }
                    // Every status other than 未报 counts as reported here. For example, 10 schools
                    // with 7 已报, 1 未及时报告 and 2 未报 give 已报8 and 未报2.
                    AddRow(table, "全市共" + reports.Count + "所学校，已报" + reports.Count(o => !unreported(o)) + "所，未报" + reports.Count(unreported) + "所。");
                    // Check-ins are read only for type 5, so only that type gets this line.
                    if (typeindex == 5)
                    {
                        AddRow(table, "全市午检打卡" + signIns.Count(o => !notCheckedIn(o)) + "所，未打卡" + signIns.Count(notCheckedIn) + "所。");
                    }
                    return table;
                case 12:
                case 13:
                    table = typeindex == 12 ? NewTable("区", "未报中小学", "未报幼儿园")
                        : NewTable("区", "未报中小学", "未报幼儿园", "未打卡中小学", "未打卡幼儿园", "CityName", "CountyName", "CommunityName");
                    foreach (string county in counties)
                    {
                        var schools = inCounty(reports, county).Where(unreported).ToList();
                        var signs = inCounty(signIns, county).Where(notCheckedIn).ToList();
                        // AddRow reads only as many values as the table has columns, so type 12
                        // drops the last five. CityName comes from the county's first check-in
                        // row, and becomes an empty string when there is none. Both CountyName and
                        // CommunityName receive the county name.
                        AddRow(table, county, schools.Count(o => !kindergarten(o)), schools.Count(kindergarten), signs.Count(o => !kindergarten(o)), signs.Count(kindergarten),
                            inCounty(signIns, county).Select(o => o.Get<string>("CityName", "")).FirstOrDefault(), county, county);
                    }
                    return table;
                case 8:
                    table = NewTable("区", "学校数", "已打卡", "未打卡");
                    foreach (string county in counties)
                    {
                        var signs = inCounty(signIns, county).ToList();
                        AddRow(table, county, signs.Count, signs.Count(o => !notCheckedIn(o)), signs.Count(notCheckedIn));
                    }
                    return table;
                case 9:
                    table = NewTable("区", "学校数", "已报", "未及时报告", "未报");
                    foreach (string county in counties)
                    {
                        var schools = inCounty(reports, county).ToList();
                        // When every school has one of the three statuses, 学校数 equals 已报 plus
                        // 未及时报告 plus 未报.
                        AddRow(table, county, schools.Count, schools.Count(o => o.Get<string>("ReportStatus", "") == "已报"),
                            schools.Count(o => o.Get<string>("ReportStatus", "") == "未及时报告"), schools.Count(unreported));
                    }
                    return table;
                case 6:
                case 10:
                case 11:
                    List<MDataRow> signals;
                    // Type 6 matches today's date part. Types 10 and 11 reach back 30 days from
                    // the database server's current time, not from midnight.
                    using (MAction action = new MAction("select * from Report_Seedling where SeedlingClaim like '%发热%' and " + (typeindex == 6
                        ? "CONVERT(varchar(10),CreateDate,23)=@day" : "CONVERT(datetime,CreateDate)>=dateadd(day, -30, getdate())"), conn))
                    {
                        action.SetPara("day", today);
                        signals = action.Select("1=1 order by CountyName,CreateDate").Rows;
                    }
                    // A missing ResultStatues counts as "0", which means not closed.
                    Func<MDataRow, bool> closed = o => o.Get<string>("ResultStatues", "0") != "0";
                    if (typeindex == 10)
                    {
                        table = NewTable("区", "发热苗头数", "已闭环", "未闭环");
                        // Distinct keeps first-seen order, which is CountyName order from the
                        // query.
                        foreach (string county in signals.Select(o => o.Get<string>("CountyName", "")).Distinct())
                        {
                            var inThis = inCounty(signals, county).ToList();
                            AddRow(table, county, inThis.Count, inThis.Count(closed), inThis.Count(o => !closed(o)));
                        }
                        return table;
                    }
                    // The two layouts order their columns differently: type 6 puts the count
                    // before the time, and type 11 puts the time before the status.
                    table = typeindex == 6 ? NewTable("区", "学校名称", "苗头名称", "人数", "时间") : NewTable("区", "学校名称", "苗头名称", "时间", "状态");
                    foreach (MDataRow signal in signals)
                    {
                        // A missing CreateDate shows the current time.
                        string time = signal.Get<DateTime>("CreateDate", DateTime.Now).ToString("yyyy-MM-dd HH:mm");
                        AddRow(table, signal.Get<string>("CountyName", ""), signal.Get<string>("SchoolName", ""), signal.Get<string>("SeedlingClaim", ""),
                            typeindex == 6 ? signal.Get<string>("DiseaseNumber", "") : time, typeindex == 6 ? time : closed(signal) ? "已闭环" : "未闭环");
                    }
                    return table;
                default:
                    return new MDataTable();
            }
        }

        /// <summary>
        /// The noon check-in status of each school on each of the dates, filtered by the status
        /// (已午检打卡 / 未午检打卡) and by the other filters that are not empty, then paged like
        /// GetNotTimelyList.
        /// </summary>
        public MDataTable GetCensusList(string conn, string isSiginStr, string countyname, string communityname, string schoolname,
                                        string schooltypename, string[] dates, string expWhere, int pageIndex, int pageSize, string orderBy,
                                        ref int recordCount, ref int pageCount, string gradesStr = "", string isinternational = "")
        {
            // A non-empty expWhere is appended directly after "1=1", so it must begin with its own
            // " and ". Each school type gets its own parameter, so "A,B" gives SchoolTypeName
            // in(@type0,@type1). Grades match as substrings, so '1' also matches '11'.
            string where = (string.IsNullOrEmpty(expWhere) ? "" : expWhere)
                + (string.IsNullOrEmpty(isSiginStr) ? "" : " and isSiginStr=@isSiginStr")
                + (string.IsNullOrEmpty(countyname) ? "" : " and CountyName like '%'+@countyname+'%'")
                + (string.IsNullOrEmpty(communityname) ? "" : " and CommunityName=@communityname")
                + (string.IsNullOrEmpty(schoolname) ? "" : " and SchoolName like '%'+@schoolname+'%'")
                + (string.IsNullOrEmpty(isinternational) ? "" : " and isnull(isInternational,'0')=@isinternational")
                + (string.IsNullOrEmpty(schooltypename) ? "" : " and SchoolTypeName in(" + string.Join(",", schooltypename.Split(',').Select((o, i) => "@type" + i)) + ")")
                + (string.IsNullOrEmpty(gradesStr) ? "" : " and SchoolCode in(select schoolcode from report_student where " + string.Join(" or ", gradesStr.Split(',').Select((o, i) => "grade like '%'+@grade" + i + "+'%'")) + ")");
            // Every parameter is set even when its filter is not in the where text.
            var paras = new Dictionary<string, object> { { "isSiginStr", isSiginStr }, { "countyname", countyname }, { "communityname", communityname }, { "schoolname", schoolname }, { "isinternational", isinternational } };
            foreach (var type in (schooltypename ?? "").Split(',').Select((o, i) => new { o, i }))
            {
                // Quotes and spaces are trimmed, so "'A','B'" and "A,B" bind the same values.
                paras["type" + type.i] = type.o.Trim('\'', ' ');
            }
            foreach (var grade in (gradesStr ?? "").Split(',').Select((o, i) => new { o, i }))
            {
                paras["grade" + grade.i] = grade.o;
            }
            var rows = new List<MDataRow>();
            foreach (string day in dates ?? new string[0])
            {
                // One query runs per date, and the rows are appended in the order of the dates.
                // orderBy therefore sorts only within each day.
                rows.AddRange(NoonSignInList(conn, day, "1=1" + where + (string.IsNullOrEmpty(orderBy) ? " order by CountyName,CommunityNames,SchoolName" : " order by " + orderBy), paras));
            }
            // The total covers all dates and is taken before paging.
            recordCount = rows.Count;
            // With pageSize 0 or less, every row is returned and pageCount keeps the caller's
            // value.
            if (pageSize > 0)
            {
                pageCount = MathHelper.DivisionForMinInt(recordCount, pageSize);
                // A pageIndex below 1 is treated as 1. Page 3 with pageSize 20 skips 40 rows and
                // takes at most 20.
                rows = rows.Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize).ToList();
            }
            MDataTable table = NewTable("日期", "区", "街镇", "学校名称", "学校类型", "联系人", "联系电话", "午检打卡");
            foreach (MDataRow row in rows)
            {
                AddRow(table, row.Get<string>("daytime", ""), row.Get<string>("CountyName", ""), row.Get<string>("CommunityNames", ""), row.Get<string>("SchoolName", ""),
                    row.Get<string>("SchoolTypeName", ""), row.Get<string>("Contacts", ""), row.Get<string>("ContactsPhone", ""), row.Get<string>("isSiginStr", ""));
            }
            return table;
        }

        /// <summary>
        /// Each school's noon check-in status on day, as in DoCLetterAllSentK: a check-in that day
        /// or a whole-school 停课 that day makes it 已午检打卡, else 未午检打卡.
        /// </summary>
        private List<MDataRow> NoonSignInList(string conn, string day, string where, Dictionary<string, object> paras = null)
        {
            // @day is also returned as daytime, so rows from several days stay distinguishable.
            // The inner join leaves out schools whose CommunityName has no matching CommunityCode.
            // CommunityNames holds the community's name, while CommunityName keeps the code.
            string sql = @"select @day as daytime,a.SchoolCode,a.CityName,a.CountyName,a.CommunityName,b.CommunityName as CommunityNames,a.SchoolName,a.SchoolTypeName,
a.Contacts,a.ContactsPhone,a.isInternational,
(case when (select COUNT(1) from Report_NoonSignIn c where c.SchoolCode=a.SchoolCode and CONVERT(varchar(100),c.CreateDate,23)=@day)
 +(select COUNT(1) from Report_Suspension d where d.SchoolCode=a.SchoolCode and d.SuspnDate=@day and d.IsClasses='停课' and d.SuspensionType='全校')>0
 then '已午检打卡' else '未午检打卡' end) as isSiginStr
from report_school a inner join report_community b on a.CommunityName=b.CommunityCode";
            using (MAction action = new MAction(sql, conn))
            {
                foreach (var para in paras ?? new Dictionary<string, object>())
                {
                    action.SetPara(para.Key, para.Value);
                }
                // This is set after the caller's parameters, so a "day" entry in paras is always
                // replaced by the day argument.
                action.SetPara("day", day);
                return action.Select(where).Rows;
            }
        }

        private static MDataTable NewTable(params string[] columns)
        {
            MDataTable table = new MDataTable();
            table.Columns.AddRange(columns);
            return table;
        }

        /// <summary>
        /// values must hold at least one item per column, or the indexing throws; extra items are
        /// ignored. Convert.ToString turns null into an empty string.
        /// </summary>
        private static void AddRow(MDataTable table, params object[] values)
        {
            MDataRow row = new MDataRow(table.Columns);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                row.Set(table.Columns[i], Convert.ToString(values[i]));
            }
            table.Rows.Add(row);
        }
    }
}
