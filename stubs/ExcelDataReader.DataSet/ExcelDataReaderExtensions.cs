// Stand-in for the ExcelDataReader.DataSet package (not served): AsDataSet over the real
// ExcelDataReader reader, one table per worksheet, the first row as headers when asked.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// Only UseHeaderRow exists in this stub; the package also offers EmptyColumnNamePrefix,
        /// ReadHeaderRow, FilterRow and FilterColumn.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            DataSet result = new DataSet();
            do
            {
                ExcelDataTableConfiguration tableConfig = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                DataTable table = new DataTable(reader.Name);
                bool first = true;
                while (reader.Read())
                {
                    if (first)
                    {
                        first = false;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = tableConfig.UseHeaderRow ? Convert.ToString(reader.GetValue(i)) : "";
                            if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
                                name = "Column" + i;
                            // Columns are always typed object here, whereas the package by default
                            // sets their types from the data (UseColumnDataType).
                            table.Columns.Add(name, typeof(object));
                        }
                        if (tableConfig.UseHeaderRow)
                            continue;
                    }
                    object[] values = new object[table.Columns.Count];
                    for (int i = 0; i < values.Length && i < reader.FieldCount; i++)
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
                result.Tables.Add(table);
            } while (reader.NextResult());
            return result;
        }
    }
}
