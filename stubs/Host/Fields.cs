// Stand-in for the host system's field definitions: the fixed fields of the assets, users and
// configuration (rules, settings) projects, plus any fields a project of the store adds.
using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;

namespace VNDBUtils
{
    public enum DataType { dtText, dtNumber, dtDate, dtChoice, dtBigChoice, dtLocation, dtUser, dtAttachment }

    public class DtsFieldDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public DataType DataType { get; set; }
        public string Table { get; set; } = "tblDts";
        public int DSID { get; set; } = 1;
        /// <summary>The role type whose roles are the choices of this field, if any.</summary>
        public string ChoiceRoleType { get; set; }

        public int GID { get { return ID; } }

        internal DtsFieldDef() { }

        internal DtsFieldDef(int id, string name, string caption, DataType type = DataType.dtText, string choiceRoleType = null)
        {
            ID = id;
            Name = name;
            Caption = caption;
            DataType = type;
            ChoiceRoleType = choiceRoleType;
        }
    }

    /// <summary>A field of one project.</summary>
    public class Field : DtsFieldDef
    {
        private MqCensusSessionCore _session;
        private VNProject _project;

        internal Field(DtsFieldDef def, VNProject project)
            : base(def.ID, def.Name, def.Caption, def.DataType, def.ChoiceRoleType)
        {
            Table = def.Table;
            DSID = def.DSID;
            _project = project;
            _session = project.Session;
        }

        public ChoiceValueCollection ChoiceValues
        {
            get { return new ChoiceValueCollection(_session, _project, this); }
        }
    }

    public class FieldCollection : List<Field>
    {
        public Field GetField(DtsFieldDef field)
        {
            return field == null ? null : GetField(field.ID);
        }

        public Field GetField(int id)
        {
            return this.FirstOrDefault(f => f.ID == id);
        }

        /// <summary>By name; when byCaption is true, also by caption. Case is ignored.</summary>
        public Field GetField(string name, bool byCaption)
        {
            return this.FirstOrDefault(f => Same(f.Name, name))
                ?? (byCaption ? this.FirstOrDefault(f => Same(f.Caption, name)) : null);
        }

        public bool Exists(int id)
        {
            return GetField(id) != null;
        }

        public Field GetFirstField(string name, string table, int dsID)
        {
            return this.FirstOrDefault(f => Same(f.Name, name)
                && (string.IsNullOrEmpty(table) || Same(f.Table, table))
                && (dsID == 0 || f.DSID == dsID));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ChoiceValueCollection
    {
        private List<ChoiceData> _choices;

        internal ChoiceValueCollection(MqCensusSessionCore session, VNProject project, Field field)
        {
            if (!string.IsNullOrEmpty(field.ChoiceRoleType))
                _choices = session.Store.Roles.Where(r => r.Type == field.ChoiceRoleType)
                    .Select(r => new ChoiceData { ID = r.ID, Name = r.Name }).ToList();
            else if (!project.Data.Choices.TryGetValue(field.Name, out _choices))
                _choices = new List<ChoiceData>();
        }

        /// <summary>
        /// Finds the first choice whose ID, name or alias is the value. Returns its name, with
        /// result code 0; -5555 when none matches.
        /// </summary>
        public string FirstNameFromAlias(string value, out int rcode)
        {
            ChoiceData match = _choices.FirstOrDefault(c => c.ID.ToString() == value
                || string.Equals(c.Name, value, StringComparison.OrdinalIgnoreCase)
                || c.Aliases.Any(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase)));
            rcode = match == null ? -5555 : 0;
            return match == null ? value : match.Name;
        }
    }
}

namespace MqCenCore
{
    using VNDBUtils;

    public partial class Asset
    {
        public static class DtsFields
        {
            public static readonly DtsFieldDef Name = new DtsFieldDef(101, "Name", "Name");
            public static readonly DtsFieldDef SerialNumber = new DtsFieldDef(102, "SerialNumber", "Serial Number");
            public static readonly DtsFieldDef AssetTag = new DtsFieldDef(103, "AssetTag", "Asset Tag");
            public static readonly DtsFieldDef AssetType = new DtsFieldDef(104, "AssetType", "Asset Type", DataType.dtNumber);
            public static readonly DtsFieldDef Location = new DtsFieldDef(105, "Location", "Location", DataType.dtLocation);
            public static readonly DtsFieldDef Allocated_To_Person = new DtsFieldDef(106, "Allocated_To_Person", "Allocated To", DataType.dtUser);
            public static readonly DtsFieldDef ExternalID = new DtsFieldDef(107, "tSID", "External ID");
            public static readonly DtsFieldDef ExternalID_Excel = new DtsFieldDef(108, "ExternalID_Excel", "External ID (Excel)");
            public static readonly DtsFieldDef Source_Type = new DtsFieldDef(109, "Source_Type", "Source Type", DataType.dtNumber);
            public static readonly DtsFieldDef Source_Name = new DtsFieldDef(110, "Source_Name", "Source Name");
            public static readonly DtsFieldDef Last_Imported_Date = new DtsFieldDef(111, "Last_Imported_Date", "Last Imported Date", DataType.dtDate);
            public static readonly DtsFieldDef Last_Imported_Time = new DtsFieldDef(112, "Last_Imported_Time", "Last Imported Time", DataType.dtDate);
            public static readonly DtsFieldDef IntegrationSource = new DtsFieldDef(113, "IntegrationSource", "Integration Source", DataType.dtNumber);
            public static readonly DtsFieldDef Organization = new DtsFieldDef(114, "Organization", "Organization");
            public static readonly DtsFieldDef Source_Enrollment_Time = new DtsFieldDef(115, "Source_Enrollment_Time", "Enrollment Time", DataType.dtDate);
            public static readonly DtsFieldDef Manufacturer = new DtsFieldDef(116, "Manufacturer", "Manufacturer");
            public static readonly DtsFieldDef Organizational_Unit = new DtsFieldDef(117, "Organizational_Unit", "Organizational Unit");

            internal static readonly DtsFieldDef[] All = { Name, SerialNumber, AssetTag, AssetType, Location, Allocated_To_Person,
                ExternalID, ExternalID_Excel, Source_Type, Source_Name, Last_Imported_Date, Last_Imported_Time, IntegrationSource,
                Organization, Source_Enrollment_Time, Manufacturer, Organizational_Unit };
        }
    }

    public partial class UserAccount
    {
        public static class DtsFields
        {
            public static readonly DtsFieldDef Name = new DtsFieldDef(201, "Name", "Login Name");
            public static readonly DtsFieldDef Location = new DtsFieldDef(202, "Location", "Location", DataType.dtLocation);
            public static readonly DtsFieldDef Organization = new DtsFieldDef(203, "Organization", "Organization");
            public static readonly DtsFieldDef Department = new DtsFieldDef(204, "Department", "Department", DataType.dtChoice, "Department");
            public static readonly DtsFieldDef JobTitle = new DtsFieldDef(205, "JobTitle", "Job Title", DataType.dtChoice, "Job");
            public static readonly DtsFieldDef Category = new DtsFieldDef(206, "Category", "Category", DataType.dtNumber);
            public static readonly DtsFieldDef ExternalID_PowerSchool = new DtsFieldDef(207, "ExternalID_PowerSchool", "PowerSchool ID");
            public static readonly DtsFieldDef UserGroups = new DtsFieldDef(208, "UserGroups", "User Groups");

            internal static readonly DtsFieldDef[] All = { Name, Location, Organization, Department, JobTitle, Category,
                ExternalID_PowerSchool, UserGroups };
        }
    }

    public partial class ConfigurationItem
    {
        public static class DtsFields
        {
            public static readonly DtsFieldDef Name = new DtsFieldDef(301, "Name", "Name");
            public static readonly DtsFieldDef RuleType = new DtsFieldDef(302, "RuleType", "Rule Type");
            public static readonly DtsFieldDef EntityType = new DtsFieldDef(303, "EntityType", "Entity Type");
            public static readonly DtsFieldDef SourceSystem = new DtsFieldDef(304, "SourceSystem", "Source System");
            public static readonly DtsFieldDef ProjectID = new DtsFieldDef(305, "ProjectID", "Project", DataType.dtNumber);
            public static readonly DtsFieldDef Enabled = new DtsFieldDef(306, "Enabled", "Enabled", DataType.dtNumber);
            public static readonly DtsFieldDef ImportFiles = new DtsFieldDef(307, "ImportFiles", "Import Files", DataType.dtAttachment);
            public static readonly DtsFieldDef LastRun = new DtsFieldDef(308, "LastRun", "Last Run", DataType.dtDate);
            public static readonly DtsFieldDef IntervalInMinutes = new DtsFieldDef(309, "IntervalInMinutes", "Interval (minutes)", DataType.dtNumber);
            public static readonly DtsFieldDef TenantID = new DtsFieldDef(310, "TenantID", "Tenant ID");
            public static readonly DtsFieldDef ClientID = new DtsFieldDef(311, "ClientID", "Client ID");
            public static readonly DtsFieldDef SecretKey = new DtsFieldDef(312, "SecretKey", "Secret Key");
            public static readonly DtsFieldDef ServiceURL = new DtsFieldDef(313, "ServiceURL", "Service URL");
            public static readonly DtsFieldDef MaxToProcess = new DtsFieldDef(314, "MaxToProcess", "Maximum To Process", DataType.dtNumber);
            public static readonly DtsFieldDef ImportNewItems = new DtsFieldDef(315, "ImportNewItems", "Import New Items", DataType.dtNumber);
            public static readonly DtsFieldDef UniqueFields = new DtsFieldDef(316, "UniqueFields", "Unique Fields");
            public static readonly DtsFieldDef Source_Filter_2 = new DtsFieldDef(317, "Source_Filter_2", "Source Filter");
            public static readonly DtsFieldDef ImportSource = new DtsFieldDef(318, "ImportSource", "Import Source", DataType.dtNumber);
            public static readonly DtsFieldDef Organization = new DtsFieldDef(319, "Organization", "Organization", DataType.dtNumber);
            public static readonly DtsFieldDef Log = new DtsFieldDef(320, "Log", "Log");
            public static readonly DtsFieldDef Log2 = new DtsFieldDef(321, "Log2", "Log 2");
            public static readonly DtsFieldDef Total_Processed = new DtsFieldDef(322, "Total_Processed", "Total Processed", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Added = new DtsFieldDef(323, "Total_Added", "Total Added", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Synchronized = new DtsFieldDef(324, "Total_Synchronized", "Total Synchronized", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Errors = new DtsFieldDef(325, "Total_Errors", "Total Errors", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Processed2 = new DtsFieldDef(326, "Total_Processed2", "Total Processed 2", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Added2 = new DtsFieldDef(327, "Total_Added2", "Total Added 2", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Synchronized2 = new DtsFieldDef(328, "Total_Synchronized2", "Total Synchronized 2", DataType.dtNumber);
            public static readonly DtsFieldDef Total_Errors2 = new DtsFieldDef(329, "Total_Errors2", "Total Errors 2", DataType.dtNumber);
            public static readonly DtsFieldDef LastImportedItem = new DtsFieldDef(330, "LastImportedItem", "Last Imported Item");
            public static readonly DtsFieldDef MaximumItems = new DtsFieldDef(331, "MaximumItems", "Maximum Items", DataType.dtNumber);
            public static readonly DtsFieldDef TypesToImport_PowerSchool = new DtsFieldDef(332, "TypesToImport_PowerSchool", "PowerSchool Types To Import", DataType.dtBigChoice);
            public static readonly DtsFieldDef AssetTagForceUnique = new DtsFieldDef(333, "AssetTagForceUnique", "Asset Tag Force Unique", DataType.dtNumber);

            internal static readonly DtsFieldDef[] All = { Name, RuleType, EntityType, SourceSystem, ProjectID, Enabled, ImportFiles,
                LastRun, IntervalInMinutes, TenantID, ClientID, SecretKey, ServiceURL, MaxToProcess, ImportNewItems, UniqueFields,
                Source_Filter_2, ImportSource, Organization, Log, Log2, Total_Processed, Total_Added, Total_Synchronized, Total_Errors,
                Total_Processed2, Total_Added2, Total_Synchronized2, Total_Errors2, LastImportedItem, MaximumItems,
                TypesToImport_PowerSchool, AssetTagForceUnique };
        }

        public enum SourceType
        {
            Import_Chrome_Service_42 = 42,
            Import_Excel_49 = 49
        }

        public static class RecordIDs
        {
            public const int MasterConfiguration = 1;
        }
    }
}
