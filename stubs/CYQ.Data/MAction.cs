// Stand-in for CYQ.Data (the ORM the program was written for, not served by any registry).
// MAction reads and writes one table, or the result of a SQL text, on SQLite through
// Mono.Data.Sqlite; the SQL Server forms of the program's SQL are rewritten by SqlServerDialect.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using CYQ.Data.Table;
using Mono.Data.Sqlite;

namespace CYQ.Data
{
    public enum InsertOp
    {
        None,
        ID
    }

    public class MAction : IDisposable
    {
        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;
        private readonly Dictionary<string, object> paras = new Dictionary<string, object>();
        private string source;
        private bool isSql;

        /// <summary>Uses the connection string named Conn in the config file.</summary>
        public MAction(string tableNamesOrSql) : this(tableNamesOrSql, "Conn")
        {
        }

        /// <summary>conn is a connection string, or the name of one in the config file.</summary>
        public MAction(string tableNamesOrSql, string conn)
        {
            connection = Open(conn);
            ResetTable(tableNamesOrSql);
        }

        /// <summary>The row being built for Insert and Update.</summary>
        public MDataRow Data { get; private set; }

        internal static SqliteConnection Open(string conn)
        {
            if (!string.IsNullOrEmpty(conn) && !conn.Contains("="))
            {
                conn = ConfigurationManager.ConnectionStrings[conn]?.ConnectionString ?? throw new ArgumentException("No connection string named " + conn);
            }
            var builder = new SqliteConnectionStringBuilder(conn.Replace("|DataDirectory|", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/"));
            builder.FailIfMissing = true;
            SqlServerDialect.Register();
            var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            using (var command = new SqliteCommand("PRAGMA busy_timeout=10000", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>Points the action at another table or SQL text, with a fresh row.</summary>
        public void ResetTable(string tableNamesOrSql)
        {
            source = tableNamesOrSql.Trim();
            isSql = source.Any(char.IsWhiteSpace);
            Data = isSql ? new MDataRow() : new MDataRow(Tool.DBTool.GetColumns(source, connection));
            paras.Clear();
        }

        /// <summary>Sets a cell of the row; names the table does not have are ignored.</summary>
        public MAction Set(string name, object value)
        {
            if (Data.Find(name) != null)
            {
                Data.Set(name, value);
            }
            return this;
        }

        /// <summary>A parameter (@name) for the SQL of the next call.</summary>
        public MAction SetPara(string name, object value)
        {
            paras[name.TrimStart('@')] = value;
            return this;
        }

        public MDataTable Select() => Select(1, 0, "", out _);

        public MDataTable Select(string where) => Select(1, 0, where, out _);

        /// <summary>Page pageIndex (from 1) of pageSize rows; pageSize 0 gives all rows.</summary>
        public MDataTable Select(int pageIndex, int pageSize, string where, out int rowCount)
        {
            SplitOrderBy(where, out string filter, out string orderBy);
            string from = " from " + From() + (filter.Length > 0 ? " where " + filter : "");
            var parameters = new Dictionary<string, object>(paras);
            rowCount = Convert.ToInt32(Scalar("select count(*)" + from, parameters));
            string sql = "select *" + from + (orderBy.Length > 0 ? " order by " + orderBy : "");
            if (pageSize > 0)
            {
                sql += " limit " + pageSize + " offset " + (Math.Max(pageIndex, 1) - 1) * pageSize;
            }
            var table = new MDataTable();
            using (SqliteCommand command = Command(sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i));
                }
                while (reader.Read())
                {
                    var row = new MDataRow(table.Columns);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row.Set(reader.GetName(i), Read(reader, i));
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        public bool Exists(string where)
        {
            return Convert.ToInt32(Scalar("select count(*) from " + From() + (string.IsNullOrWhiteSpace(where) ? "" : " where " + where), new Dictionary<string, object>(paras))) > 0;
        }

        public bool Insert() => Insert(InsertOp.ID);

        public bool Insert(InsertOp option)
        {
            var values = Data.Cells.Where(c => c.HasValue).ToList();
            string sql = "insert into " + source + " (" + string.Join(",", values.Select(c => "[" + c.ColumnName + "]")) + ") values (" +
                string.Join(",", values.Select((c, i) => "@v" + i)) + ")";
            return Execute(sql, values) > 0;
        }

        /// <summary>Writes the set cells to the rows matching where; true when a row changed.</summary>
        public bool Update(string where)
        {
            var values = Data.Cells.Where(c => c.HasValue).ToList();
            if (values.Count == 0)
            {
                return false;
            }
            string sql = "update " + source + " set " + string.Join(",", values.Select((c, i) => "[" + c.ColumnName + "]=@v" + i)) +
                (string.IsNullOrWhiteSpace(where) ? "" : " where " + where);
            return Execute(sql, values) > 0;
        }

        public bool Delete(string where)
        {
            return Execute("delete from " + source + (string.IsNullOrWhiteSpace(where) ? "" : " where " + where), new List<MDataCell>()) > 0;
        }

        public bool BeginTransation()
        {
            if (transaction == null)
            {
                transaction = connection.BeginTransaction();
            }
            return true;
        }

        public void RollBack()
        {
            transaction?.Rollback();
            transaction = null;
        }

        /// <summary>Commits, unless the transaction was rolled back.</summary>
        public bool EndTransation()
        {
            transaction?.Commit();
            transaction = null;
            return true;
        }

        public void Dispose()
        {
            RollBack();
            connection.Dispose();
        }

        private string From() => isSql ? "(" + source + ") v" : source;

        /// <summary>Inserts, updates and deletes answer false on a failing statement, as the callers expect.</summary>
        private int Execute(string sql, List<MDataCell> values)
        {
            var parameters = new Dictionary<string, object>(paras);
            for (int i = 0; i < values.Count; i++)
            {
                parameters["v" + i] = values[i].Value;
            }
            try
            {
                using (SqliteCommand command = Command(sql, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (SqliteException ex)
            {
                Console.Error.WriteLine("CYQ.Data: " + ex.Message + " : " + sql);
                return 0;
            }
        }

        private object Scalar(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = Command(sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            paras.Clear();
            var command = new SqliteCommand(SqlServerDialect.ToSqlite(sql), connection, transaction);
            foreach (var para in parameters)
            {
                object value = para.Value;
                if (value is DateTime date)
                {
                    value = date.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else if (value is bool flag)
                {
                    value = flag ? 1 : 0;
                }
                else if (value is MDataCell cell)
                {
                    value = cell.Value;
                }
                command.Parameters.Add(new SqliteParameter("@" + para.Key, value ?? DBNull.Value));
            }
            return command;
        }

        /// <summary>A cell as stored; a text in a date column that is not a date stays text.</summary>
        private static object Read(SqliteDataReader reader, int i)
        {
            try
            {
                return reader.GetValue(i);
            }
            catch (FormatException)
            {
                return reader.GetString(i);
            }
        }

        /// <summary>Splits a trailing "order by ..." (outside quotes and brackets) off a where text.</summary>
        private static void SplitOrderBy(string where, out string filter, out string orderBy)
        {
            filter = (where ?? "").Trim();
            orderBy = "";
            int at = filter.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                string head = filter.Substring(0, at);
                if (head.Count(c => c == '\'') % 2 == 0 && head.Count(c => c == '(') == head.Count(c => c == ')'))
                {
                    orderBy = filter.Substring(at + 8).Trim();
                    filter = head.Trim();
                }
            }
        }
    }
}
