using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Imports rows of users through an import rule: each row becomes a user account of the users
    /// project, from the rule's mapped fields and default values, and joins the given user groups.
    /// </summary>
    class UserImportRule
    {
        private MqCensusSessionCore _session;

        public ImportRule ImpRuleDefinition { get; set; }

        public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
        {
            _session = session;
            ImpRuleDefinition = impRuleDefinition;
        }

        /// <summary>
        /// Drops the default values added for the previous batch.
        /// </summary>
        public void Reset()
        {
            ImpRuleDefinition.ResetDefaultValues();
        }

        public void Import(DataTable records, string[] groupNames)
        {
            try
            {
                if (records != null)
                {
                    VNProject usersProject = _session.Projects.GetUsersProject();
                    foreach (DataRow row in records.Rows)
                    {
                        ImportUser(usersProject, new MappedDataRow(ImpRuleDefinition.MappedFields, row), groupNames);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// A user is matched by the PowerSchool ID, then by login name; mapped values win over the
        /// default values, and a user without a login name is counted as an error.
        /// </summary>
        private void ImportUser(VNProject usersProject, MappedDataRow record, string[] groupNames)
        {
            try
            {
                FieldValueCollection values = usersProject.FieldValuesToSave();
                values.Load(record.VNDataRow, ImpRuleDefinition.MappedFields);
                foreach (FieldValue defaultValue in ImpRuleDefinition.GetDefaultValues(usersProject).List)
                {
                    if (values.GetValueS(defaultValue.Field) == "")
                        values.Add(defaultValue.Field, defaultValue.Value);
                }
                string name = values.GetValueS(UserAccount.DtsFields.Name);
                DtsRecord user = FindUser(usersProject, values);
                IEnumerable<string> groups = (user == null ? "" : user.GetFieldValueS(UserAccount.DtsFields.UserGroups)).Split(';').Where(g => g != "");
                values.Add(UserAccount.DtsFields.UserGroups, string.Join(";", groups.Union(groupNames)));
                if (user != null)
                {
                    user.Update(values);
                    ImpRuleDefinition.TotalSynchronized += 1;
                    ImpRuleDefinition.Logger.LogInformation("User " + name + " synchronized (ID " + user.ID + ")", MqEventLog.EventLogLevel.Verbose);
                }
                else if (name != "")
                {
                    int id = usersProject.Records.Add(values);
                    ImpRuleDefinition.TotalAdded += 1;
                    ImpRuleDefinition.Logger.LogInformation("User " + name + " added (ID " + id + ")", MqEventLog.EventLogLevel.Verbose);
                }
                else
                {
                    ImpRuleDefinition.TotalErrors += 1;
                    ImpRuleDefinition.Logger.LogInformation("A user without a login name was not imported");
                }
            }
            catch (Exception ex)
            {
                ImpRuleDefinition.TotalErrors += 1;
                MqEventLog.LogError(ex);
            }
        }

        private DtsRecord FindUser(VNProject usersProject, FieldValueCollection values)
        {
            foreach (DtsFieldDef key in new[] { UserAccount.DtsFields.ExternalID_PowerSchool, UserAccount.DtsFields.Name })
            {
                string value = values.GetValueS(key);
                DtsRecord user = value == "" ? null : usersProject.Records.GetRecord(key, value);
                if (user != null)
                    return user;
            }
            return null;
        }
    }
}
