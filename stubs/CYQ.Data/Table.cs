// Stand-in for CYQ.Data (the ORM the program was written for, not served by any registry):
// rows and tables, written from how the program calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace CYQ.Data.Table
{
    /// <summary>Column names of a table, in order.</summary>
    public class MDataColumn : List<string>
    {
    }

    public class MDataCell
    {
        public string ColumnName { get; set; }
        public object Value { get; set; }

        /// <summary>True when the cell holds a value (not unset, not NULL).</summary>
        internal bool HasValue => Value != null && !(Value is DBNull);

        public override string ToString() => MDataRow.ConvertTo(Value, typeof(string)) as string ?? "";
    }

    public class MDataRow
    {
        private readonly List<MDataCell> cells = new List<MDataCell>();

        public MDataRow()
        {
        }

        /// <summary>A row of these columns, none set.</summary>
        public MDataRow(MDataColumn columns)
        {
            foreach (string name in columns)
            {
                cells.Add(new MDataCell { ColumnName = name });
            }
        }

        internal IEnumerable<MDataCell> Cells => cells;

        public MDataCell this[string name] => Find(name) ?? new MDataCell { ColumnName = name };

        internal MDataCell Find(string name) => cells.FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));

        public MDataRow Set(string name, object value)
        {
            MDataCell cell = Find(name);
            if (cell == null)
            {
                cell = new MDataCell { ColumnName = name };
                cells.Add(cell);
            }
            cell.Value = value;
            return this;
        }

        public T Get<T>(string name) => Get(name, default(T));

        /// <summary>The cell converted to T; missing, NULL or not convertible gives the default.</summary>
        public T Get<T>(string name, T defaultValue)
        {
            object value = ConvertTo(Find(name)?.Value, typeof(T));
            return value == null ? defaultValue : (T)value;
        }

        /// <summary>Copies the cells of the other row that hold a value and that this row has.</summary>
        public void LoadFrom(MDataRow other)
        {
            foreach (MDataCell cell in other.cells.Where(c => c.HasValue))
            {
                MDataCell mine = Find(cell.ColumnName);
                if (mine != null)
                {
                    mine.Value = cell.Value;
                }
            }
        }

        public string ToJson()
        {
            var dict = new Dictionary<string, object>();
            foreach (MDataCell cell in cells)
            {
                dict[cell.ColumnName] = cell.HasValue ? cell.ToString() : null;
            }
            return new JavaScriptSerializer().Serialize(dict);
        }

        /// <summary>Converts between text, numbers and dates; null when it cannot.</summary>
        public static object ConvertTo(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            try
            {
                if (target == typeof(DateTime))
                {
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? (object)date : null;
                }
                if (target == typeof(bool))
                {
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                if (target.IsEnum)
                {
                    return Enum.Parse(target, text, true);
                }
                if (value is string && (target == typeof(int) || target == typeof(long)) && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number))
                {
                    return Convert.ChangeType(decimal.Truncate(number), target, CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class MDataTable
    {
        public MDataColumn Columns { get; } = new MDataColumn();

        public List<MDataRow> Rows { get; } = new List<MDataRow>();

        /// <summary>One T per row, its properties filled from the columns of the same name.</summary>
        public List<T> ToList<T>() where T : new()
        {
            var list = new List<T>();
            foreach (MDataRow row in Rows)
            {
                T item = new T();
                foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                {
                    MDataCell cell = row.Find(property.Name);
                    if (cell != null && cell.HasValue)
                    {
                        property.SetValue(item, MDataRow.ConvertTo(cell.Value, property.PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }
    }
}
