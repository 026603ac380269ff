// Stand-in for the host system's data access (VNDBUtils): statements are kept as their parts and
// run over the store's records and tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace VNDBUtils
{
    public enum OrderDirection { Ascending, Descending }

    public class SQLStatementBuilder
    {
        private List<KeyValuePair<string, string>> _conditions = new List<KeyValuePair<string, string>>();
        private string _sortColumn;
        private OrderDirection _sortDirection;
        private int _top;

        internal string Table { get; private set; }
        internal string Column { get; private set; }

        public void SelectAll(string table)
        {
            Table = table;
        }

        public void Select(string column, string table, int top)
        {
            Column = column;
            Table = table;
            _top = top;
        }

        public void AddEqualCondition(string column, object value)
        {
            _conditions.Add(new KeyValuePair<string, string>(column, MqCenUtils.IfNull(value)));
        }

        public void AddEqualCondition(DtsFieldDef field, object value)
        {
            AddEqualCondition(field.Name, value);
        }

        /// <summary>An empty value counts as null.</summary>
        public void AddCondition_IsNull(string column)
        {
            _conditions.Add(new KeyValuePair<string, string>(column, ""));
        }

        public void Sort(string column, OrderDirection direction)
        {
            _sortColumn = column;
            _sortDirection = direction;
        }

        internal IEnumerable<T> Apply<T>(IEnumerable<T> rows, Func<T, string, string> get)
        {
            IEnumerable<T> result = rows.Where(r => _conditions.All(c => string.Equals(get(r, c.Key), c.Value, StringComparison.OrdinalIgnoreCase)));
            if (_sortColumn != null)
                result = _sortDirection == OrderDirection.Descending ? result.OrderByDescending(r => get(r, _sortColumn)) : result.OrderBy(r => get(r, _sortColumn));
            return _top > 0 ? result.Take(_top) : result;
        }
    }

    public class VNDataRow
    {
        public VNDataRow(DataRow row)
        {
            DataRow = row;
        }

        public DataRow DataRow { get; }

        public string Get(string column)
        {
            return Get(DataRow, column);
        }

        public int GetL(string column)
        {
            return MqCenUtils.IfNullL(Get(column));
        }

        public static string Get(DataRow row, string column)
        {
            return ColumnExists(row, column) ? MqCenUtils.IfNull(row[column]) : "";
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            return row != null && !string.IsNullOrEmpty(column) && row.Table.Columns.Contains(column);
        }
    }

    public class VNDataStore
    {
        public enum DataStoreType { Main }

        private MqCensusSessionCore _session;

        internal VNDataStore(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The rows of the store's table that the statement selects.</summary>
        public List<VNDataRow> ExecuteQuery_GetRows(SQLStatementBuilder sql)
        {
            List<Dictionary<string, string>> rows;
            if (!_session.Store.Tables.TryGetValue(sql.Table, out rows))
                rows = new List<Dictionary<string, string>>();
            DataTable table = new DataTable(sql.Table);
            foreach (string col in rows.SelectMany(r => r.Keys).Distinct())
                table.Columns.Add(col);
            foreach (Dictionary<string, string> row in sql.Apply(rows, (r, col) => r.TryGetValue(col, out string v) ? v : ""))
            {
                DataRow dr = table.NewRow();
                foreach (KeyValuePair<string, string> kv in row)
                    dr[kv.Key] = kv.Value;
                table.Rows.Add(dr);
            }
            return table.Rows.Cast<DataRow>().Select(r => new VNDataRow(r)).ToList();
        }
    }

    public static class DtsField_Text
    {
        /// <summary>Text values are equal ignoring case, null being empty.</summary>
        public static bool Equal(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class MqDbUtils
    {
        public static DateTime Now { get { return DateTime.Now; } }
    }
}
