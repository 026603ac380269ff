/*
 * Rewrites three columns of an asset import table in place, turning location, asset type and
 * allocated person text into record IDs before the rows are imported. For every row, ConvertAll
 * looks up the rule's mapping for each of those fields. It touches a cell only when the rule maps
 * the field and the table has the mapped column. Locations and user accounts are matched through
 * the project's session, and asset types through an AssetTypeCollection built from the project; a
 * value without a match keeps its original text. Mappings that the inherited
 * LoadAdditionalMappings adds to rule.MappedFields are seen here as well.
 */
using System;
using MqUtilsNET;
using VNDBUtils;
using MqCenCore;
using System.Linq;
using System.Data;

namespace RecordImporter
{
    /// <summary>
    /// Converts asset import data to the target format:
    /// location, asset type and allocated person values are replaced by their IDs.
    /// </summary>
    class ExcelAssetsDataConverter : ExcelDataConverter
    {
        /// <summary>
        /// Replaces the location, asset type and allocated person values in each row, in place,
        /// with record IDs so the saved records reference existing entries. Does nothing when
        /// records is null. Any exception is logged and false is returned, so rows already converted
        /// stay converted and the rest keep their raw text.
        /// </summary>
        public bool ConvertAll(DataTable records, VNProject project, ImportRule rule)
        {
            // Stays false unless the loop finishes; a null table also counts as success, since the
            // loop is skipped and the flag is still set.
            bool converted = false;
            try
            {
                // Read once for all rows; it is used only by the fallback location lookup.
                Field locField = project.Fields.GetField(Asset.DtsFields.Location);
                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        // The mapping is looked up again for every row; FirstOrDefault takes the
                        // first mapping for the field if several exist, and null skips the
                        // location step.
                        MappedField locMap = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Location.ID).FirstOrDefault();
                        if (locMap != null)
                        {
                            // A mapped column missing from the table is left alone rather than
                            // added.
                            if (VNDataRow.ColumnExists(row, locMap.ExternalFieldName))
                            {
                                string locvalue = VNDataRow.Get(row, locMap.ExternalFieldName);
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = " + locvalue, MqEventLog.EventLogLevel.High);
                                // An empty value skips both the lookup and the write-back.
                                if (locvalue != "")
                                {
                                    VNLocationCollection locations = project.Session.Locations;
                                    MqEventLog.LogInformation("Looking by name for " + locvalue, MqEventLog.EventLogLevel.High);
                                    // A location found by any key wins; only when this returns
                                    // null is the second lookup tried with locField.
                                    VNLocation loc = locations.FirstWithAnyKey(locvalue);
                                    if (loc == null)
                                    {
                                        MqEventLog.LogInformation("Looking by alias for " + locvalue, MqEventLog.EventLogLevel.High);
                                        loc = locations.FindMatchOrCreateInLevel(locvalue, null, locField, false);
                                    }
                                    // When both lookups return null the raw text is written back
                                    // unchanged; for example a value matching a location with ID
                                    // 42 becomes "42", while an unknown name stays as typed.
                                    if (loc != null)
                                    {
                                        locvalue = loc.ID.ToString();
                                    }
                                    row[locMap.ExternalFieldName] = locvalue;
                                    MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[locMap.ExternalFieldName]), MqEventLog.EventLogLevel.High);
                                }
                            }
                        }
                        MappedField typeMap = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();
                        if (typeMap != null)
                        {
                            if (VNDataRow.ColumnExists(row, typeMap.ExternalFieldName))
                            {
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = " + MqCenUtils.IfNull(row[typeMap.ExternalFieldName]), MqEventLog.EventLogLevel.High);
                                string typeValue = VNDataRow.Get(row, typeMap.ExternalFieldName);
                                // Unlike the location step, an empty asset type is still written
                                // back below.
                                if (typeValue != "")
                                {
                                    // type was provided, look it up
                                    AssetTypeCollection types = new AssetTypeCollection(project);
                                    // A fresh AssetTypeCollection is built for each row with a
                                    // non-empty type; a null result from Get keeps the text.
                                    AssetType at = types.Get(typeValue);
                                    if (at != null)
                                    {
                                        typeValue = at.ID.ToString();
                                    }
                                }
                                row[typeMap.ExternalFieldName] = typeValue;
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = " + MqCenUtils.IfNull(row[typeMap.ExternalFieldName]), MqEventLog.EventLogLevel.High);
                            }
                        }
                        MappedField assPersonMap = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
                        if (assPersonMap != null)
                        {
                            if (VNDataRow.ColumnExists(row, assPersonMap.ExternalFieldName))
                            {
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = " + MqCenUtils.IfNull(row[assPersonMap.ExternalFieldName]), MqEventLog.EventLogLevel.High);
                                string assPersonValue = VNDataRow.Get(row, assPersonMap.ExternalFieldName);
                                // Empty values and the None macro's name skip the lookup and are
                                // written back as they are.
                                if (assPersonValue != "" && assPersonValue != UserMacros.None.Name)
                                {
                                    // A numeric value, or the None macro's ID, is taken to be an
                                    // ID already; only other text is looked up, so "17" stays "17"
                                    // while a login name matching account 17 becomes "17".
                                    if (assPersonValue != UserMacros.None.ID.ToString() && !MqCenUtils.IsNumeric(assPersonValue))
                                    {
                                        // allocated to person, was provided, but is not the ID, try find by key
                                        UserAccount ua = project.Session.UserAccounts.FirstWithAnyKey(assPersonValue);
                                        if (ua != null)
                                        {
                                            assPersonValue = ua.ID.ToString();
                                        }
                                    }
                                }
                                row[assPersonMap.ExternalFieldName] = assPersonValue;
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = " + MqCenUtils.IfNull(row[assPersonMap.ExternalFieldName]), MqEventLog.EventLogLevel.High);
                            }
                        }
                    }
                }
                converted = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return converted;
        }
    }
}
