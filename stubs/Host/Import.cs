// Stand-in for the host system's import rules: each rule is a record of the actions project,
// with its mapped fields, mapped groups and default values in the JSON store.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;

namespace MqRulesNET
{
    public enum ImportRuleType
    {
        tByFileExcelUsers = 1,
        tByFileExcelAssets = 2
    }
}

namespace MqCenCore
{
    using Fld = ConfigurationItem.DtsFields;

    public class ImportRule
    {
        /// <summary>User and Users name the same entity type.</summary>
        public enum ImportEntityType { User = 1, Users = 1, Assets = 2 }
        public enum SourceSystemType { Excel = 1, Google = 2, PowerSchool = 3, MS_Azure = 4 }
        public enum ImportNewEnum { Group_Yes = 0, Group_No = 1, Group_OnlyNew = 2 }

        private MqCensusSessionCore _session;
        private List<DefaultValueData> _addedDefaults = new List<DefaultValueData>();
        private bool _runOpen;

        internal ImportRule(MqCensusSessionCore session, DtsRecord record)
        {
            _session = session;
            DtsRecord = record;
            MappedFields = session.Store.MappedFields.Where(m => m.RuleID == record.ID).ToList();
            MappedGroups = new MappedGroups { List = session.Store.MappedGroups.Where(m => m.RuleID == record.ID).ToList() };
            Logger = new ImportRuleLogger();
        }

        public DtsRecord DtsRecord { get; }
        public List<MappedField> MappedFields { get; }
        public MappedGroups MappedGroups { get; }
        public ImportRuleLogger Logger { get; }
        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }

        public int ID { get { return DtsRecord.ID; } }
        public string Name { get { return DtsRecord.GetFieldValueS(Fld.Name); } }
        public string TenantID { get { return DtsRecord.GetFieldValueS(Fld.TenantID); } }
        public string ClientID { get { return DtsRecord.GetFieldValueS(Fld.ClientID); } }
        public string SecretKey { get { return DtsRecord.GetFieldValueS(Fld.SecretKey); } }
        public string ServiceURL { get { return DtsRecord.GetFieldValueS(Fld.ServiceURL); } }
        public string Source_Filter_2 { get { return DtsRecord.GetFieldValueS(Fld.Source_Filter_2); } }
        public string UniqueFields { get { return DtsRecord.GetFieldValueS(Fld.UniqueFields); } }
        public int ImportNewItems { get { return DtsRecord.GetFieldValueL(Fld.ImportNewItems); } }
        public int ImportSource { get { return DtsRecord.GetFieldValueL(Fld.ImportSource); } }
        public int MaxToProcess { get { return DtsRecord.GetFieldValueL(Fld.MaxToProcess); } }
        public bool Enabled { get { return DtsRecord.GetFieldValueL(Fld.Enabled) == 1; } }

        public OrganizationAccount Organization
        {
            get { return _session.Store.Organizations.FirstOrDefault(o => o.ID == DtsRecord.GetFieldValueL(Fld.Organization)); }
        }

        /// <summary>The rule's import file, an attachment of the rule record.</summary>
        public VNAttachment ImportFile
        {
            get
            {
                return new VNAttachment(DtsRecord.Project)
                {
                    ID = ID,
                    Name = DtsRecord.GetFieldValueS(Fld.ImportFiles),
                    Source = AttachmentSource.tFile
                };
            }
        }

        public DateTime LastRunDate
        {
            get { return DtsRecord.GetFieldValueD(Fld.LastRun); }
            set { Write(Fld.LastRun, value); }
        }

        public ScheduledTask ScheduledTask { get { return GetScheduledTask(); } }

        public ScheduledTask GetScheduledTask()
        {
            return new ScheduledTask(this);
        }

        public bool IsTimeToRun()
        {
            return GetScheduledTask().IsTimeToRun();
        }

        public List<MappedField> GetMappedFields(bool includeDisabled)
        {
            return MappedFields.Where(m => includeDisabled || !m.Disabled).ToList();
        }

        /// <summary>Starts a run: the totals and the logger start empty.</summary>
        public void InitializeImport()
        {
            TotalProcessed = TotalAdded = TotalSynchronized = TotalErrors = 0;
            Logger.Clear();
            _runOpen = true;
        }

        /// <summary>Ends the run: writes its totals and log to the rule record.</summary>
        public void FinalizeImport()
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(Fld.Total_Processed, TotalProcessed);
            values.Add(Fld.Total_Added, TotalAdded);
            values.Add(Fld.Total_Synchronized, TotalSynchronized);
            values.Add(Fld.Total_Errors, TotalErrors);
            if (Logger.GetContents() != "")
                values.Add(Fld.Log, Logger.GetContents());
            DtsRecord.Update(values);
            Logger.Clear();
            _runOpen = false;
            MqEventLog.LogInformation("Import rule " + ID + " finished: processed " + TotalProcessed + ", added " + TotalAdded
                + ", synchronized " + TotalSynchronized + ", errors " + TotalErrors);
        }

        /// <summary>Records the last run, unless a run was started and never finished.</summary>
        public void SetLastRunData()
        {
            if (!_runOpen)
                LastRunDate = DateTime.Now;
        }

        /// <summary>Adds a default value for this run only, beside the rule's stored ones.</summary>
        public void AddDefaultValue(DtsFieldDef field, string value)
        {
            _addedDefaults.RemoveAll(d => d.FieldID == field.ID);
            _addedDefaults.Add(new DefaultValueData { RuleID = ID, FieldID = field.ID, Value = value });
        }

        /// <summary>Drops the default values added with AddDefaultValue.</summary>
        public void ResetDefaultValues()
        {
            _addedDefaults.Clear();
        }

        /// <summary>The stored and added default values of the project's fields.</summary>
        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (DefaultValueData d in _session.Store.DefaultValues.Where(d => d.RuleID == ID).Concat(_addedDefaults))
            {
                Field field = project.Fields.GetField(d.FieldID);
                if (field != null)
                    values.Add(field, d.Value);
            }
            return values;
        }

        internal string Setting(DtsFieldDef field)
        {
            return DtsRecord.GetFieldValueS(field);
        }

        internal void Write(DtsFieldDef field, object value)
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(field, value);
            DtsRecord.Update(values);
        }
    }

    public class ImportRuleCollection : List<ImportRule>
    {
        private MqCensusSessionCore _session;

        public ImportRuleCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>Loads the project's rules of the type.</summary>
        public void GetByProjectRedonly(int projectID, ImportRuleType type)
        {
            Clear();
            AddRange(All(_session).Where(r => r.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.ProjectID) == projectID
                && r.Setting(ConfigurationItem.DtsFields.RuleType) == type.ToString()));
        }

        /// <summary>The rules that import the entity type from the source system; empty when none.</summary>
        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            return All(session).Where(r => Is(r.Setting(ConfigurationItem.DtsFields.EntityType), entityType)
                && Is(r.Setting(ConfigurationItem.DtsFields.SourceSystem), sourceSystem)).ToList();
        }

        public static ImportRule GetFirst(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            return Load(entityType, sourceSystem, session).FirstOrDefault();
        }

        private static IEnumerable<ImportRule> All(MqCensusSessionCore session)
        {
            return session.Projects.Get(VNProject.ProjTemplate.Actions_28).Records.All.Select(r => new ImportRule(session, r));
        }

        private static bool Is<T>(string stored, T value) where T : struct
        {
            return Enum.TryParse(stored, out T parsed) && parsed.Equals(value);
        }
    }

    /// <summary>The rule's schedule: due when it never ran or its interval has passed since the last run.</summary>
    public class ScheduledTask
    {
        private ImportRule _rule;

        internal ScheduledTask(ImportRule rule)
        {
            _rule = rule;
        }

        public int IntervalInMinutes { get { return _rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.IntervalInMinutes); } }
        public DateTime LastRun { get { return _rule.LastRunDate; } }

        public bool IsTimeToRun()
        {
            return LastRun == DateTime.MinValue || LastRun.AddMinutes(IntervalInMinutes) <= DateTime.Now;
        }

        public void FinishRun()
        {
            _rule.LastRunDate = DateTime.Now;
        }
    }

    /// <summary>Collects a rule's log lines; each line is also written to the event log.</summary>
    public class ImportRuleLogger
    {
        private StringBuilder _contents = new StringBuilder();

        public void LogInformation(string message, MqEventLog.EventLogLevel level = MqEventLog.EventLogLevel.Normal)
        {
            _contents.AppendLine(message);
            MqEventLog.LogInformation(message, level);
        }

        public void Clear()
        {
            _contents.Clear();
        }

        public string GetContents()
        {
            return _contents.ToString();
        }
    }

    public class MappedField
    {
        private MappedField()
        {
        }

        public MappedField(MqCensusSessionCore session, int ruleID)
        {
            RuleID = ruleID;
        }

        public int RuleID { get; set; }
        public string ExternalFieldName { get; set; }
        public int FieldID { get; set; }
        public bool Disabled { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
    }

    public class MappedEntity
    {
        public int RuleID { get; set; }
        public string ExternalName { get; set; }
        public string InternalName { get; set; }
    }

    /// <summary>External groups mapped to user groups; an external name starting with "/" is an OU path.</summary>
    public class MappedGroups
    {
        public List<MappedEntity> List { get; internal set; }

        public bool AllExternalGroupsAreOUs()
        {
            return List.All(m => IsOU(m.ExternalName));
        }

        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            return Join(List.Where(m => !IsOU(m.ExternalName) && externalGroups != null
                && externalGroups.Any(g => string.Equals(g, m.ExternalName, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>The groups mapped to the OU or to an OU above it.</summary>
        public string GetGroupsListFromOU(string userOU)
        {
            string ou = (userOU ?? "").TrimEnd('/') + "/";
            return Join(List.Where(m => IsOU(m.ExternalName)
                && ou.StartsWith(m.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }

        private static bool IsOU(string name)
        {
            return name != null && name.StartsWith("/");
        }

        private static string Join(IEnumerable<MappedEntity> groups)
        {
            return string.Join(";", groups.Select(g => g.InternalName).Distinct());
        }
    }

    /// <summary>A source row read through the rule's mapped fields.</summary>
    public class MappedDataRow
    {
        private List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields;
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; }

        /// <summary>The value of the column mapped to the field; "" when none is.</summary>
        public string Get(DtsFieldDef field)
        {
            MappedField mf = _mappedFields.FirstOrDefault(m => m.FieldID == field.ID && !m.Disabled
                && VNDataRow.ColumnExists(VNDataRow.DataRow, m.ExternalFieldName));
            return mf == null ? "" : VNDataRow.Get(mf.ExternalFieldName);
        }
    }

    public class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }
        public string LastItemProcessed { get; set; }
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }
        public int TotalEstimated { get; set; }

        public void OnPageComplete(string process)
        {
            MqEventLog.LogInformation(process + ": page " + CurrentPage + " done, " + TotalProcessed + " items processed so far");
        }
    }

    public interface IImportRecordConverter
    {
        List<MappedField> RequiredMappedFields { get; set; }
        bool ConvertPropertiesInLowerLevels { get; }
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        bool ValidateAddDataRow<T>(T sourceObject);
    }

    public interface IExternalEntityConverter<TSource, TTarget>
    {
        FieldValueCollection AdditionalFieldValues { get; set; }
        void Convert(TSource source, TTarget target);
        bool ValidateAdd(TSource source);
    }

    /// <summary>Carries out changes in an external system.</summary>
    public interface IExternalEntityActionExecuter
    {
        void UpdateOU(string deviceId, string orgUnitPath, ImportRule rule);
    }

    /// <summary>The service's logon file, beside the store.</summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string fileName)
        {
        }

        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(BRAVOVIOInstallationPaths.Root, "ServiceLogon.ini");
        }
    }
}
