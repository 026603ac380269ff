/*
 * Turns a list of source objects into a DataTable of text columns for import. Convert first adds
 * the converter's required mapped fields to the rule. It then builds columns from the first
 * object's public properties, using dotted names for nested ones when lower-level conversion is
 * on, and fills one row per accepted object up to the rule's item limit. After all rows exist,
 * each column of each row is offered to the optional IImportRecordConverter together with its
 * mapped field. The converter can also fill single property values itself and veto whole rows. The
 * table is a field, so every Convert call on one instance adds to the same table.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using VNDBUtils;

namespace RecordImporter
{
    public class ImportToDataTableConverter
    {
        private DataTable _dataTable;
        /// <summary>
        /// Copied from the converter at construction, and false when there is none. Nested
        /// properties are flattened only when it is true.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels;

        public IImportRecordConverter CustomConverter { get; set; }



        public ImportToDataTableConverter(IImportRecordConverter converter)
        {
            _dataTable = new DataTable();
            bool convertLowerLevelProp = false;
            if (converter != null)
            {
                this.CustomConverter = converter;
                convertLowerLevelProp = CustomConverter.ConvertPropertiesInLowerLevels;
            }

            ConvertPropertiesInLowerLevels = convertLowerLevelProp;
        }

        public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
        {
            try
            {
                // A value of zero or less means no limit, as the check after each row shows.
                int maxItemstoConv = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);
                AddMappedFieldsFromConverter(impRule);

                // Columns come from the runtime type of the first item only. With an empty list
                // this access fails, and the error is logged and the table returned with no new
                // rows.
                PropertyInfo[] propertyInfos = sourceCollectionObjects[0].GetType().GetProperties();
                propertyInfos = CreateDataTableStructure(_dataTable, propertyInfos, "");

                int recordNo = 1;
                foreach (T obj in sourceCollectionObjects)
                {
                    if (MqEventLog.CurrentLogLevel == (int)MqEventLog.EventLogLevel.Verbose)
                    {
                        string json = VNString.JSON_Serialize(obj);
                        MqEventLog.LogInformation("Converting source object:\n" + json + "\nto a data row.",
                            MqEventLog.EventLogLevel.Medium);
                    }
                    // Rows the converter rejects are not added and do not count toward the item
                    // limit.
                    if (CustomConverter == null || CustomConverter.ValidateAddDataRow<T>(obj))
                    {
                        DataRow dataRow = _dataTable.NewRow();
                        DataRow_LoadPropertyValues<T>(dataRow, propertyInfos, obj, "");
                        MqEventLog.LogInformation("Converted source object " + recordNo + " to a data row.",
                            MqEventLog.EventLogLevel.Medium);
                        _dataTable.Rows.Add(dataRow);
                        recordNo = recordNo + 1;
                    }

                    // recordNo starts at 1 and is advanced after each added row, so it passes the
                    // limit once that many rows are added. With a limit of 5, five rows are added. A
                    // limit of zero or less means no limit.
                    if (recordNo > maxItemstoConv && maxItemstoConv > 0)
                    {
                        MqEventLog.LogInformation("Exiting the import because there's a limit of " + maxItemstoConv,
                            MqEventLog.EventLogLevel.Minimum);
                        break;
                    }
                }
                // Runs after the loop, so column conversion sees every added row, including any
                // left from earlier calls.
                ConvertDataRows(_dataTable, impRule);
            }
            catch (Exception e)
            {

                // Errors are logged, not thrown. Rows added before the failure remain in the
                // returned table.
                MqEventLog.LogError(e);
            }

            return _dataTable;
        }

        /// <summary>
        /// After the collection check, only exact runtime types match. A long, bool or double gives
        /// Unknown, while a boxed nullable int gives IntegerType. The value must not be null, and
        /// the caller checks this first.
        /// </summary>
        public static PropertyValueType GetValueType(object value)
        {
            if (ObjectPropertiesCollection.IsList(value))
                return PropertyValueType.CollectionType;

            if (value.GetType() == typeof(DateTime))
                return PropertyValueType.DateTimeType;

            if (value.GetType() == typeof(int))
                return PropertyValueType.IntegerType;

            if (value.GetType() == typeof(string))
                return PropertyValueType.StringType;

            return PropertyValueType.Unknown;
        }

        private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName)
        {

            // Values are read from the top-level source object by their full dotted name, even
            // while recursing into nested properties.
            foreach (PropertyInfo prop in props)
            {
                bool converted = false;
                if (CustomConverter != null)
                    converted = CustomConverter.ConvertSourceValueToDataRowColumn<T>(row, prop, sourceObj);
                if (converted == false)
                {
                    // When nested conversion is on, every property that is neither a string nor a
                    // value type such as int or DateTime is walked into, and column names are
                    // joined with dots, such as "Address.City".
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && this.ConvertPropertiesInLowerLevels == true)
                    { // has sub classes
                        PropertyInfo[] subClasses = prop.PropertyType.GetProperties();

                        if (subClasses != null)
                        {
                            string propname = prop.Name;
                            if (parentName != "") propname = parentName + "." + propname;
                            DataRow_LoadPropertyValues(row, subClasses, sourceObj, propname);
                        }
                    }
                    else
                    {

                        string name = prop.Name;
                        MqEventLog.LogInformation("Converting property " + name + " normally.");
                        if (parentName != "")
                            name = parentName + "." + name;


                        if (FieldExists(row, name))
                        {
                            object obj = ObjectPropertiesCollection.GetPropValue(name, sourceObj);
                            if (obj != null)
                            {

                                switch (GetValueType(obj))
                                {
                                    // Only the first element of a collection is stored.
                                    case PropertyValueType.CollectionType:
                                        // just handle single items for now

                                        row[name] = ObjectPropertiesCollection.FirstInCollection(sourceObj, prop, obj);
                                        break;
                                    case PropertyValueType.DateTimeType:
                                        // Written as short date text in the current culture,
                                        // without the time of day.
                                        row[name] = ((DateTime)obj).ToShortDateString();
                                        break;
                                    case PropertyValueType.IntegerType:
                                        row[name] = ((int)obj);
                                        break;
                                    case PropertyValueType.StringType:
                                        row[name] = obj.ToString();
                                        break;
                                    case PropertyValueType.Unknown:
                                        // An unknown type leaves the cell unset and is logged at
                                        // critical level.
                                        MqEventLog.LogInformation(name + " is type unknown.", MqEventLog.EventLogLevel.Critical);
                                        break;
                                }
                            }
                            else
                            {
                                // A null value becomes an empty string rather than a missing
                                // value.
                                if (FieldExists(row, name))
                                    row[name] = string.Empty;

                            }
                            MqEventLog.LogInformation("Property " + name + " converted to: " + VNDataRow.Get(row, name));
                        }
                        else
                        { MqEventLog.LogInformation(name + " does not exist in the data table."); }
                    }
                }
            }
        }
        /// <summary>
        /// Returns false both when the column is absent and when the lookup throws.
        /// </summary>
        private bool FieldExists(DataRow row, string fieldName)
        {
            bool fExists = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                    fExists = true;
            }
            catch (Exception)
            {

                fExists = false;
            }
            return fExists;
        }
        /// <summary>
        /// Builds the columns in order: a tSID text column first, then one per leaf property, then
        /// one per required mapped field of the converter. AddColumn ignores names already present,
        /// so a property and a required field with the same name share one column, and repeated
        /// calls add only new names. It returns the array it was given, so the caller keeps the
        /// top-level properties for loading values.
        /// </summary>
        private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {

            if (props != null)
            {
                MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ");
                DataColumn newCol = new DataColumn("tSID");
                newCol.DataType = typeof(string);
                if (!dataTable.Columns.Contains(newCol.ColumnName))
                {
                    dataTable.Columns.Add(newCol);
                }
                foreach (PropertyInfo prop in props)
                {
                    MqEventLog.LogInformation("Processing property: " + prop.Name + ", Type: " + prop.PropertyType.ToString());
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && this.ConvertPropertiesInLowerLevels == true)
                    { // has sub classes
                        PropertyInfo[] subClasses = prop.PropertyType.GetProperties();

                        // A reference type without public properties gets no column at all.
                        if (subClasses != null && subClasses.Length > 0)
                        {
                            string propname = prop.Name;
                            if (parentName != "") propname = parentName + "." + propname;
                            subClasses = CreateDataTableStructure(dataTable, subClasses, propname);
                        }
                    }
                    else
                    {
                        string colNm = prop.Name;
                        if (parentName != "") colNm = parentName + "." + colNm;
                        AddColumn(dataTable, colNm);
                    }
                    
                }

                if (CustomConverter != null)
                {
                    if (CustomConverter.RequiredMappedFields != null)
                    {
                        foreach (MappedField fld in CustomConverter.RequiredMappedFields)
                        {
                            AddColumn(dataTable, fld.ExternalFieldName);   
                        }
                    }
                }
            }
            return props;
        }


        /// <summary>
        /// Returns true with the cast value when obj is a T. Otherwise, including for null, it
        /// returns false with the default of T.
        /// </summary>
        private static bool TryCast<T>(Object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }
            result = default(T);
            return false;
        }

        private static void AddColumn(DataTable dataTable, string colName)
        {
            if (!dataTable.Columns.Contains(colName))
            {
                DataColumn newCol = new DataColumn(colName);
                MqEventLog.LogInformation("Adding " + colName + " to the data table");
                // Every column holds text, whatever the property's type.
                newCol.DataType = typeof(string);
                dataTable.Columns.Add(newCol);
            }
        }
        /// <summary>
        /// Nothing is converted without a custom converter, though the message is still logged.
        /// </summary>
        private void ConvertDataRows(DataTable records, ImportRule impRule)
        {
            try
            {
                string debugOut = "Optional conversion of values in the data rows.";

                if (records != null)
                {
                    if (this.CustomConverter != null)
                    {
                        debugOut = debugOut + "# Rows: " + records.Rows.Count;
                        int recNo = 1;
                        foreach (DataRow rec in records.Rows)
                        {
                            MappedDataRow mRec = new MappedDataRow(impRule.MappedFields, rec);
                            foreach (DataColumn col in records.Columns)
                            {
                                //This LINQ below wants: A mapped field with the same External Field name as the column we are evaluating and do the conversion (if others passed).
                                MappedField fld = impRule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                                // Columns with no mapped field, matched by caption ignoring case,
                                // are still passed to the converter with a null field.
                                if (fld == null)
                                {
                                    debugOut = debugOut + "\nNo mapped field found for data column " + col.Caption;
                                }

                                this.CustomConverter.ConvertMappedDataRowColumn(col, mRec, fld);
                                // Per-column detail is kept only for the first ten records, which
                                // bounds the single log message written at the end.
                                if (recNo <= 10)
                                    debugOut = debugOut + "\nProcessed column [" + col.Caption + "] of record " + recNo;
                            }

                            recNo = recNo + 1;
                        }
                    }
                }
                MqEventLog.LogInformation(debugOut);
            }
            catch (Exception ex)
            {
                // Swallowed so that Convert still returns the filled table.
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Runs before any conversion so that ConvertDataRows can find mapped fields for the
        /// converter's required columns.
        /// </summary>
        private void AddMappedFieldsFromConverter(ImportRule impRule)
        {
            try
            {
                if (this.CustomConverter != null)
                {
                    if (CustomConverter.RequiredMappedFields != null)
                    {
                        foreach (MappedField mappFld in CustomConverter.RequiredMappedFields)
                        {
                            // A required field is skipped only when one with the same external
                            // name, ignoring case, and the same field ID is already present. A
                            // same-named field with another ID is added beside it. The rule object
                            // itself is changed, so later uses of it see the added fields.
                            if (impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower() && m.FieldID == mappFld.FieldID) == null)
                            {
                                // addd only if it doesn't exist
                                impRule.MappedFields.Add(mappFld);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
