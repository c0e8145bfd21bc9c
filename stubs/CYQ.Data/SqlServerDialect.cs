// Stand-in for CYQ.Data (not served by any registry): the SQL Server forms that the program's SQL
// uses, rewritten for SQLite, and the T-SQL functions it calls, registered on SQLite.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace CYQ.Data
{
    public static class SqlServerDialect
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static bool registered;

        internal static string ToSqlite(string sql)
        {
            sql = StripCommentsAndConcat(sql);
            sql = Regex.Replace(sql, @"\bdbo\.", "", Options);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", Options);
            // The unit of DATEDIFF / DATEADD and the type of CONVERT become text arguments.
            sql = Regex.Replace(sql, @"\b(datediff|dateadd)\s*\(\s*(\w+)\s*,", "$1('$2',", Options);
            sql = Regex.Replace(sql, @"\bconvert\s*\(\s*(varchar\s*\(\s*\d+\s*\)|datetime)\s*,", "convert('$1',", Options);
            // (select x from ... FOR XML PATH('')) concatenates x over the rows.
            Match forXml;
            while ((forXml = Regex.Match(sql, @"\s*for\s+xml\s+path\s*\(\s*''\s*\)\s*\)", RegexOptions.IgnoreCase)).Success)
            {
                int select = sql.LastIndexOf("select", forXml.Index, StringComparison.OrdinalIgnoreCase);
                int open = sql.LastIndexOf('(', select);
                Match from = Regex.Match(sql.Substring(select, forXml.Index - select), @"\sfrom\s", RegexOptions.IgnoreCase);
                string rows = sql.Substring(select + from.Index, forXml.Index - select - from.Index);
                // The text is joined with group_concat and an empty separator, unlike SQL Server's
                // FOR XML PATH(''), which turns characters such as & and < into XML entities.
                sql = sql.Substring(0, open) + "(select group_concat(" + sql.Substring(select + 6, from.Index - 6) + ",'')" + rows + ")" + sql.Substring(forXml.Index + forXml.Length);
            }
            return sql;
        }

        /// <summary>Drops -- comments and turns + beside a string literal into ||.</summary>
        private static string StripCommentsAndConcat(string sql)
        {
            var text = new StringBuilder();
            bool afterLiteral = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && (sql[end] != '\'' || (end + 1 < sql.Length && sql[end + 1] == '\'')))
                    {
                        end += sql[end] == '\'' ? 2 : 1;
                    }
                    end = Math.Min(end, sql.Length - 1);
                    text.Append(sql, i, end - i + 1);
                    i = end;
                    afterLiteral = true;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    text.Append('\n');
                    continue;
                }
                if (c == '+' && (afterLiteral || sql.Substring(i + 1).TrimStart().StartsWith("'")))
                {
                    text.Append("||");
                    afterLiteral = false;
                    continue;
                }
                if (!char.IsWhiteSpace(c))
                {
                    afterLiteral = false;
                }
                text.Append(c);
            }
            return text.ToString();
        }

        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            SqliteFunction.RegisterFunction(typeof(GetDate));
            SqliteFunction.RegisterFunction(typeof(DateDiff));
            SqliteFunction.RegisterFunction(typeof(DateAdd));
            SqliteFunction.RegisterFunction(typeof(ConvertTo));
            SqliteFunction.RegisterFunction(typeof(ConvertStyled));
            SqliteFunction.RegisterFunction(typeof(Stuff));
        }

        internal static DateTime? ToDate(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (DateTime?)null;
        }

        internal static string Text(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            /// <summary>
            /// This gives text to the second, where SQL Server's GETDATE gives a datetime that
            /// keeps fractions of a second.
            /// </summary>
            public override object Invoke(object[] args) => Text(DateTime.Now);
        }

        /// <summary>DATEDIFF(unit, a, b): the second (SECOND) or day (DAY, dd) boundaries crossed from a to b.</summary>
        [SqliteFunction(Name = "datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? from = ToDate(args[1]), to = ToDate(args[2]);
                if (from == null || to == null)
                {
                    return null;
                }
                if (args[0].ToString().Equals("second", StringComparison.OrdinalIgnoreCase))
                {
                    return (long)(to.Value.AddTicks(-to.Value.Ticks % TimeSpan.TicksPerSecond) - from.Value.AddTicks(-from.Value.Ticks % TimeSpan.TicksPerSecond)).TotalSeconds;
                }
                // Every unit other than second counts days here, unlike SQL Server, which counts
                // the boundaries of the named unit, such as month or hour.
                return (long)(to.Value.Date - from.Value.Date).TotalDays;
            }
        }

        /// <summary>DATEADD(day, n, d).</summary>
        [SqliteFunction(Name = "dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? date = ToDate(args[2]);
                if (date == null)
                {
                    return null;
                }
                // The unit in args[0] is ignored and n is always added as days, unlike SQL Server,
                // which adds n of the named unit.
                return Text(date.Value.AddDays(Convert.ToDouble(args[1], CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>CONVERT(type, x [, style]): datetime gives the date as text; varchar(N) cuts to N,
        /// a date styled 20/120 as yyyy-MM-dd HH:mm:ss and 23 as yyyy-MM-dd.</summary>
        internal static object ConvertValue(object[] args)
        {
            string type = args[0].ToString().ToLowerInvariant();
            object value = args[1];
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (type == "datetime")
            {
                DateTime? date = ToDate(value);
                return date == null ? null : Text(date.Value);
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (args.Length > 2 && ToDate(value) is DateTime styled)
            {
                // Any style other than 23 gives yyyy-MM-dd HH:mm:ss, unlike SQL Server, where each
                // style number has its own format.
                text = Convert.ToInt32(args[2]) == 23 ? styled.ToString("yyyy-MM-dd") : Text(styled);
            }
            Match length = Regex.Match(type, @"\d+");
            return length.Success && text.Length > int.Parse(length.Value) ? text.Substring(0, int.Parse(length.Value)) : text;
        }

        [SqliteFunction(Name = "convert", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class ConvertTo : SqliteFunction
        {
            public override object Invoke(object[] args) => ConvertValue(args);
        }

        [SqliteFunction(Name = "convert", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class ConvertStyled : SqliteFunction
        {
            public override object Invoke(object[] args) => ConvertValue(args);
        }

        /// <summary>STUFF(text, start, length, insert): replaces length characters from start (1-based).</summary>
        [SqliteFunction(Name = "stuff", Arguments = 4, FuncType = FunctionType.Scalar)]
        private class Stuff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull)
                {
                    return null;
                }
                string text = args[0].ToString();
                int start = Convert.ToInt32(args[1]) - 1, length = Convert.ToInt32(args[2]);
                // A 1-based start one past the end passes this check and appends the insert text,
                // whereas SQL Server returns NULL for any start beyond the text's length.
                if (start < 0 || start > text.Length)
                {
                    return null;
                }
                return text.Remove(start, Math.Min(length, text.Length - start)).Insert(start, Convert.ToString(args[3]));
            }
        }
    }
}
