/*
 * Turns Google ChromeOS devices into asset data for the import rule it is built with. Convert
 * fills one asset from a device, and ValidateAdd drops devices for resumed or incremental runs.
 * ConvertToXML builds a table by handing this object, with its row hooks ValidateAddDataRow and
 * ConvertSourceValueToDataRowColumn, to ImportToDataTableConverter, then writes the table as a
 * persisted ADO XML recordset. The resume serial number and the last-completed timestamp are set
 * once in the constructor and shared by every filter call.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Converts Google ChromeOS devices to assets, and writes devices to the ADO XML files that
    /// AssetImportRule.ImportFromFile reads.
    /// </summary>
    public class GoogleAssetDataConverter : IImportRecordConverter, IExternalEntityConverter<ChromeOsDevice, AssetBase>
    {
        /// <summary>
        /// These are the namespaces of ADO's persisted XML recordset. The ADODB Recordset reader
        /// finds schema, data and rows by the schema, rowset and row namespaces, so these strings
        /// must match exactly.
        /// </summary>
        static readonly XNamespace NS_SCHEMA = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        static readonly XNamespace NS_DATATYPE = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        static readonly XNamespace NS_ROWSET = "urn:schemas-microsoft-com:rowset";
        static readonly XNamespace NS_ROW = "#RowsetSchema";

        VNProject _project;
        MqCensusSessionCore _session;
        ImportRule _importRule;
        /// <summary>
        /// Serial number where an interrupted run stopped; null or empty turns resume filtering
        /// off.
        /// </summary>
        string _lastImportedItem;
        /// <summary>
        /// End of the last completed import; DateTime.MinValue turns the LastSync filter off.
        /// </summary>
        DateTime _lastCompletedImportTS;

        public GoogleAssetDataConverter(VNProject project, MqCensusSessionCore session, ImportRule importRule, string lastImportedItem, DateTime lastCompletedImportTS)
        {
            _project = project;
            _session = session;
            _importRule = importRule;
            _lastImportedItem = lastImportedItem;
            _lastCompletedImportTS = lastCompletedImportTS;
        }

        public IImportRecordConverter CustomConverter { get; set; }

        public FieldValueCollection AdditionalFieldValues { get; set; }

        public List<MappedField> RequiredMappedFields { get; set; }

        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }

        public void Convert(ChromeOsDevice device, AssetBase asset)
        {
            asset.ExternalID = device.DeviceId;
            asset.SerialNumber = device.SerialNumber;
            // The asset type does not come from the device. It is the rule's default value for the
            // AssetType field in this project, converted by MqCenUtils.IfNullL.
            asset.AssetType = MqCenUtils.IfNullL(_importRule.GetDefaultValues(_project).GetValueS(Asset.DtsFields.AssetType));
        }

        /// <summary>
        /// Leaves out a device the interrupted run already imported (its serial number is at or
        /// before the resume point), and one not synced since the last completed import.
        /// </summary>
        public bool ValidateAdd(ChromeOsDevice device)
        {
            // The comparison is ordinal and case-sensitive. Example: with resume point "5CD123",
            // devices "5CD122" and "5CD123" are skipped and "5CD124" is kept.
            if (!string.IsNullOrEmpty(_lastImportedItem) && string.CompareOrdinal(device.SerialNumber, _lastImportedItem) <= 0)
            {
                return false;
            }
            // A device with no LastSync is never dropped by this check. Example: the last import
            // finished at 10:00, so devices synced at 09:59 or exactly 10:00 are dropped and one
            // synced at 10:01 is kept.
            if (_lastCompletedImportTS > DateTime.MinValue && device.LastSync.HasValue && device.LastSync.Value <= _lastCompletedImportTS)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Values are taken as the device gives them.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
        }

        /// <summary>
        /// Puts the device ID in the external ID column as well; the property itself is still
        /// converted normally.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            ChromeOsDevice device = sourceObject as ChromeOsDevice;
            // The Contains check keeps the DataRow indexer from throwing when the table has no
            // ExternalID column; other properties and source types are left untouched.
            if (device != null && property.Name == "DeviceId" && convertedRow.Table.Columns.Contains(Asset.DtsFields.ExternalID.Name))
            {
                convertedRow[Asset.DtsFields.ExternalID.Name] = device.DeviceId;
            }
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            ChromeOsDevice device = sourceObject as ChromeOsDevice;
            return device == null || ValidateAdd(device);
        }

        /// <summary>
        /// Writes the devices as a recordset in ADO's XML form, one attribute per column, values URL
        /// encoded. The additional fields are added as columns with their values from
        /// AdditionalFieldValues. Returns the file's path, or null when nothing was written.
        /// </summary>
        public string ConvertToXML<T>(IList<T> items, ExtDataConversionParams extParams)
        {
            string path = null;
            try
            {
                DataTable table = new ImportToDataTableConverter(this).Convert(items, _importRule);
                // Columns keep the table's order, followed by additional fields not already in the
                // table; each column's position plus one becomes its rs:number.
                List<string> columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                Dictionary<string, string> additional = new Dictionary<string, string>();
                // A null AdditionalFields list adds nothing. A name with no value in
                // AdditionalFieldValues, or with that collection null, still gets a column with an
                // empty value, and a repeated name is kept once.
                foreach (string name in extParams.AdditionalFields ?? new string[0])
                {
                    FieldValue value = AdditionalFieldValues == null ? null : AdditionalFieldValues.List.FirstOrDefault(f => f.Field.Name == name);
                    additional[name] = value == null ? "" : MqCenUtils.IfNull(value.Value);
                }
                // An additional field that shares a table column's name keeps that column's place,
                // and its row values come from the table rather than from AdditionalFieldValues.
                columns.AddRange(additional.Keys.Where(k => !columns.Contains(k)));

                // Every column is declared as a string. Example: columns SerialNumber and DeviceId
                // plus an additional Site of "North Campus" get numbers 1 to 3, and each row reads
                // z:row SerialNumber="5CD1" DeviceId="abc" Site="North+Campus". An empty value
                // leaves its attribute out, so a reader sees it as absent.
                XElement xml = new XElement("xml",
                    new XAttribute(XNamespace.Xmlns + "s", NS_SCHEMA),
                    new XAttribute(XNamespace.Xmlns + "dt", NS_DATATYPE),
                    new XAttribute(XNamespace.Xmlns + "rs", NS_ROWSET),
                    new XAttribute(XNamespace.Xmlns + "z", NS_ROW),
                    new XElement(NS_SCHEMA + "Schema", new XAttribute("id", "RowsetSchema"),
                        new XElement(NS_SCHEMA + "ElementType", new XAttribute("name", "row"), new XAttribute("content", "eltOnly"),
                            columns.Select((c, i) => new XElement(NS_SCHEMA + "AttributeType", new XAttribute("name", c), new XAttribute(NS_ROWSET + "number", i + 1),
                                new XElement(NS_SCHEMA + "datatype", new XAttribute(NS_DATATYPE + "type", "string")))))),
                    new XElement(NS_ROWSET + "data",
                        table.Rows.Cast<DataRow>().Select(r => new XElement(NS_ROW + "row",
                            columns.Select(c => new { Name = c, Value = table.Columns.Contains(c) ? MqCenUtils.IfNull(r[c]) : additional[c] })
                                .Where(v => v.Value != "")
                                .Select(v => new XAttribute(v.Name, WebUtility.UrlEncode(v.Value)))))));

                // CreateDirectory does nothing for an existing folder, and Save replaces any
                // earlier file of the same name.
                Directory.CreateDirectory(extParams.OutputFolderPath);
                path = Path.Combine(extParams.OutputFolderPath, extParams.OutputFileName);
                xml.Save(path);
                MqEventLog.LogInformation("Wrote " + table.Rows.Count + " devices to " + path);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return path;
        }
    }
}
