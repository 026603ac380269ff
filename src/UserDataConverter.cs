/*
 * Rewrites the values of imported user rows in place, one mapped column at a time, before they are
 * stored. For the department and job title fields it can first register missing values as roles,
 * then, for any choice-type field of the users project, it swaps incoming text for the matching
 * choice name. Every step reads and writes the same cell of the DataRow, found by the external
 * field name, so each step sees the one before it. Object-to-row conversion is turned down and
 * every source object is accepted, so only the column hook changes data.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using MqCenCore;
using MqRulesNET;
using VNDBUtils;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Converter for user records
    /// </summary>
    class UserDataConverter
        : MqCenCore.IImportRecordConverter
    {

        /// <summary>
        /// Set once by the constructor; the role and project lookups below use it.
        /// </summary>
        private MqCensusSessionCore _session = null;

        #region IImportRecordConverter Members

        public List<MappedField> RequiredMappedFields { get; set; }

        /// <summary>
        /// For User account, the conversion is done in user objects level, not lower levels
        /// </summary>
        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }

        public ImportRule ImportRule { get; set; }

        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Convert the initial column?
        /// </summary>
        /// <param name="col"></param>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                // If any argument or the underlying DataRow is missing, nothing is converted and
                // nothing is logged.
                if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
                {

                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" +
                        MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);

                    // The two role checks are separate ifs, not else-if, and both run before the
                    // choice mapping. So a value that a role step changes is then passed through
                    // the alias lookup too.
                    if (mappedField.FieldID == UserAccount.DtsFields.Department.ID)
                    {
                        ConvertRecordField_Department(col, record, mappedField, this.ImportRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.JobTitle.ID)
                    {
                        ConvertRecordField_Job(col, record, mappedField, this.ImportRule);
                    }

                    ConvertMappedField_ChoiceValue(col, record, mappedField);

                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" +
                        MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and not rethrown. The cell keeps whatever the earlier
                // steps had already written.
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    // Without CreateChoiceValIfMissing the department value is left exactly as
                    // imported.
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        string val = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                        // An empty value skips the role check but is still written back below.
                        if (val != "")
                        {
                            RolesMgr mgr = new RolesMgr(_session);
                            // The value returned by Add, turned into a string, replaces the
                            // department text in the cell. An existing department keeps its
                            // original text.
                            if (!mgr.Exists(Role.Type.Department, val))
                                val = mgr.Add(Role.Type.Department, val).ToString();
                        }
                        // This runs even when no role was added, so the cell always ends up
                        // holding the normalised string.
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Same steps as the department conversion, but they check and create Job roles.
        /// </summary>
        private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        string val = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                        if (val != "")
                        {
                            RolesMgr mgr = new RolesMgr(_session);
                            if (!mgr.Exists(Role.Type.Job, val))
                                val = mgr.Add(Role.Type.Job, val).ToString();
                        }
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Convert one field from object to Datarow
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="convertedRow"></param>
        /// <param name="property"></param>
        /// <param name="sourceObject"></param>
        /// <returns></returns>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            // Returning false means this converter never fills row columns from source object
            // properties.
            return false;
        }

        /// <summary>
        /// Some custom conversion at the project level for every record
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceObject"></param>
        /// <returns></returns>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            // No source object is ever rejected here.
            return true;
        }

        /// <summary>
        /// Unlike the role steps, this has no try block of its own. An exception from the project
        /// or field lookup goes up to the caller's handler.
        /// </summary>
        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (col != null && record != null)
            {
                // The users project is looked up again on every call, once for each mapped column
                // of each row.
                VNProject project = _session.Projects.GetUsersProject();
                if (project != null)
                {
                    Field field = project.Fields.GetField(mappedField.FieldID);
                    if (field != null)
                    {
                        // Other data types leave the cell untouched and are not written back.
                        if (field.DataType == DataType.dtBigChoice || field.DataType == DataType.dtChoice)
                        {
                            string val = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                            if (val != "")
                            {
                                // The incoming text is matched against choice aliases. For
                                // example, if a choice's aliases include the incoming text, the
                                // cell gets that choice's name. With no match, the text stays as
                                // it came.
                                string choiceValue = field.ChoiceValues.FirstNameFromAlias(val, out var rcode);
                                // Result code 0 means a choice matched: its name replaces the
                                // value; otherwise the incoming text is kept as is.
                                if (rcode == 0)
                                {
                                    val = choiceValue;
                                }
                            }
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = val;
                        }
                    }
                }
            }
        }

        #endregion
    }

}
