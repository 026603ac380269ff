/*
 * Supplies the step that gives each import table column a field mapping before conversion, and
 * serves as the base class of ExcelAssetsDataConverter.
 */
using System;
using System.Data;
using MqCenCore;
using VNDBUtils;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Prepares import data for an import rule.
    /// </summary>
    class ExcelDataConverter
    {
        /// <summary>
        /// Adds in-memory mappings for columns that the import rule does not map.
        /// </summary>
        public void LoadAdditionalMappings(DataTable records, VNProject tgtProject, ImportRule rule)
        {
            try
            {
                if (records != null)
                {
                    foreach (DataColumn col in records.Columns)
                    {
                        // A column counts as mapped when any mapping's ExternalFieldName equals
                        // its name exactly, using ordinal, case-sensitive string comparison.
                        if (!rule.MappedFields.Exists(x=>x.ExternalFieldName == col.ColumnName))
                        {
                            // The warning is logged for each unmapped column even when tgtProject
                            // is null or no field matches, in which case no mapping gets added.
                            MqEventLog.LogWarning("There is no mapping for " + col.ColumnName + " in the " + rule.Name + " import rule field mappings.", MqEventLog.EventLogLevel.High);
                            // Add mappins in memory.
                            if (tgtProject != null)
                            {
                                Field fld = tgtProject.Fields.GetField(col.ColumnName, true);
                                if (fld != null)
                                {
                                    MappedField mf = new MappedField(tgtProject.Session, rule.ID);
                                    mf.ExternalFieldName = col.ColumnName;
                                    mf.FieldID = fld.ID;
                                    MqEventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + fld.ID, MqEventLog.EventLogLevel.High);
                                    // Later lookups in rule.MappedFields, such as those in
                                    // ConvertAll on the same rule object, see this mapping.
                                    rule.MappedFields.Add(mf);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; mappings added before the failure stay on the
                // rule.
                MqEventLog.LogError(ex);
            }
                        
        }

    }
}
