using CYQ.Data;
using CYQ.Data.Table;

namespace Adf.Core.Db
{
    /// <summary>Reads through CYQ.Data on the default connection Conn.</summary>
    public static class DbService
    {
        /// <summary>The first row of a table or SQL text that matches where, or null.</summary>
        public static MDataRow GetOne(string tableOrSql, string where, string orderBy, bool isCache)
        {
            MDataTable table = GetTable(tableOrSql, 1, where, orderBy, isCache);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>The first top rows (all when top is 0) of a table or SQL text that match where.</summary>
        public static MDataTable GetTable(string tableOrSql, int top, string where, string orderBy, bool isCache)
        {
            using (MAction action = new MAction(tableOrSql))
            {
                return action.Select(1, top, where + (string.IsNullOrWhiteSpace(orderBy) ? "" : " order by " + orderBy), out int count);
            }
        }

        /// <summary>The value as a quoted SQL literal, quotes doubled.</summary>
        public static string SetQuotesValue(string value, bool isQuotes)
        {
            value = (value ?? "").Replace("'", "''");
            return isQuotes ? "'" + value + "'" : value;
        }
    }
}

namespace Adf.Core.Entity
{
    public class ExeMsgInfo
    {
        public int RetStatus { get; set; }
        public string RetValue { get; set; }
    }

    public static class ResultType
    {
        public const int Error = 400;
    }
}
