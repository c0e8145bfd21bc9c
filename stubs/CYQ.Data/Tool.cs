// Stand-in for CYQ.Data (not served by any registry): table columns and the cache switch.
using System;
using CYQ.Data.Table;
using Mono.Data.Sqlite;

namespace CYQ.Data.Tool
{
    public static class DBTool
    {
        /// <summary>The columns of a table (or view) of the Conn database.</summary>
        public static MDataColumn GetColumns(string tableName)
        {
            using (SqliteConnection connection = MAction.Open("Conn"))
            {
                return GetColumns(tableName, connection);
            }
        }

        internal static MDataColumn GetColumns(string tableName, SqliteConnection connection)
        {
            var columns = new MDataColumn();
            using (var command = new SqliteCommand("PRAGMA table_info(" + tableName + ")", connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(Convert.ToString(reader["name"]));
                }
            }
            return columns;
        }
    }
}

namespace CYQ.Data.Cache
{
    /// <summary>The stand-in caches nothing, so there is nothing to clear.</summary>
    public class CacheManage
    {
        public static CacheManage Instance { get; } = new CacheManage();

        public void Clear()
        {
        }
    }
}
