// Stand-in for the host system's utility library (MqUtilsNET): the event log on standard
// output, value helpers, CSV and ADO XML readers, the installation folders beside the store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;

namespace MqUtilsNET
{
    /// <summary>
    /// Log lines go to standard output with the time, the kind and the level, and CurrentLogLevel
    /// filters nothing. The value helpers turn null and DBNull into "" and dates into the "s" form.
    /// Numbers and dates are parsed with invariant culture, falling back to 0 and
    /// DateTime.MinValue; a number is truncated to int. CSV files load into a table whose columns
    /// are made writable. The Profiler times nested steps on a stack and logs them at Verbose only
    /// when enabled, and the installation folders hang off Root.
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>Several names stand for the same level.</summary>
        public enum EventLogLevel
        {
            LogAlways = 0,
            Critical = 1,
            Error = 2,
            Minimum = 3,
            Minimal = 3,
            Normal = 4,
            Information = 4,
            Medium = 5,
            High = 6,
            Detail = 7,
            Verbose = 8
        }

        public static int CurrentLogLevel { get; set; } = (int)EventLogLevel.Normal;

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            Write("INFO", level, message);
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            Write("WARN", level, message);
        }

        public static void LogError(string message, EventLogLevel level = EventLogLevel.Error)
        {
            Write("ERROR", level, message);
        }

        public static void LogError(Exception ex, EventLogLevel level = EventLogLevel.Error)
        {
            Write("ERROR", level, ex.ToString());
        }

        private static void Write(string kind, EventLogLevel level, string message)
        {
            Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + kind + " [" + level + "] " + message);
        }
    }

    public static class MqCenUtils
    {
        /// <summary>The value as text; "" for null and DBNull.</summary>
        public static string IfNull(this object value)
        {
            if (value == null || value is DBNull)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int IfNullL(object value)
        {
            return double.TryParse(IfNull(value), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
        }

        public static DateTime IfNullDate(object value)
        {
            return DateTime.TryParse(IfNull(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue;
        }

        public static bool IsNumeric(string value)
        {
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double d);
        }

        public static string URLDecode(string value)
        {
            return WebUtility.UrlDecode(value);
        }

        public static bool FieldExistsInRec(ADODB.Recordset recordset, string fieldName)
        {
            return recordset.Fields.Any(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class DataTableExtensions
    {
        public static void TrimAllValues(this DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn col in table.Columns)
                {
                    if (row[col] is string)
                        row[col] = ((string)row[col]).Trim();
                }
            }
        }
    }

    public static class CSV
    {
        /// <summary>Reads a CSV file into a table of text columns, the first line as headers when asked.</summary>
        public static DataTable CSVFileToDataSet(string path, bool hasHeaders)
        {
            using (StreamReader reader = new StreamReader(path))
            using (CsvReader csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = hasHeaders }))
            using (CsvDataReader data = new CsvDataReader(csv))
            {
                DataTable table = new DataTable(Path.GetFileNameWithoutExtension(path));
                table.Load(data);
                foreach (DataColumn col in table.Columns)
                    col.ReadOnly = false;
                return table;
            }
        }
    }

    public static class XML
    {
        public static ADODB.Recordset ADOXMLToRecordset(string path)
        {
            ADODB.Recordset recordset = new ADODB.Recordset();
            recordset.Open(path);
            return recordset;
        }
    }

    /// <summary>Times nested steps and logs how long each took.</summary>
    public class Profiler
    {
        private bool _enabled;
        private Stack<KeyValuePair<string, Stopwatch>> _steps = new Stack<KeyValuePair<string, Stopwatch>>();
        private Stopwatch _total = Stopwatch.StartNew();

        public Profiler(bool enabled)
        {
            _enabled = enabled;
        }

        public void Start(string step)
        {
            _steps.Push(new KeyValuePair<string, Stopwatch>(step, Stopwatch.StartNew()));
        }

        public void Stop()
        {
            if (_steps.Count > 0)
            {
                KeyValuePair<string, Stopwatch> step = _steps.Pop();
                if (_enabled)
                    MqEventLog.LogInformation("Profiler: " + step.Key + " took " + step.Value.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Verbose);
            }
        }

        public void Finish()
        {
            while (_steps.Count > 0)
                Stop();
            if (_enabled)
                MqEventLog.LogInformation("Profiler: finished after " + _total.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Verbose);
        }
    }

    public class LocationBase
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }

    public static class ObjectPropertiesCollection
    {
        /// <summary>The value of a property path such as "name.first_name"; null when a part is missing or null.</summary>
        public static object GetPropValue(string path, object source)
        {
            object value = source;
            foreach (string part in path.Split('.'))
            {
                if (value == null)
                    return null;
                PropertyInfo prop = value.GetType().GetProperty(part)
                    ?? value.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null)
                    return null;
                value = prop.GetValue(value);
            }
            return value;
        }

        public static bool IsList(object value)
        {
            return value is IEnumerable && !(value is string);
        }

        /// <summary>The first item of the collection value, as text.</summary>
        public static string FirstInCollection(object source, PropertyInfo property, object value)
        {
            object first = ((IEnumerable)value).Cast<object>().FirstOrDefault();
            return MqCenUtils.IfNull(first);
        }
    }

    public static class VNString
    {
        public static string JSON_Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }
    }

    /// <summary>The installation folders, beside the store file.</summary>
    public static class BRAVOVIOInstallationPaths
    {
        public static string Root { get; internal set; } = ".";

        public static string ExternalImportsFolder()
        {
            return Path.Combine(Root, "ExternalImports");
        }
    }
}
