// Stand-in for the host system's assets, users, organizations, locations, roles, user groups,
// attachments and settings, kept in the JSON store.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    public partial class Asset
    {
        public Asset(VNProject project, int id)
        {
            ID = id;
            DtsRecAsset = project.Records.GetRecord(id);
        }

        public int ID { get; }
        public DtsRecord DtsRecAsset { get; }
    }

    /// <summary>An asset to import: its values are held in AdditionalData.</summary>
    public class AssetBase
    {
        public AssetBase(VNProject project)
        {
            AdditionalData = new FieldValueCollection(project);
        }

        public FieldValueCollection AdditionalData { get; }

        public string ExternalID
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.ExternalID); }
            set { AdditionalData.Add(Asset.DtsFields.ExternalID, value); }
        }

        public string SerialNumber
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.SerialNumber); }
            set { AdditionalData.Add(Asset.DtsFields.SerialNumber, value); }
        }

        public string AssetTag
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.AssetTag); }
            set { AdditionalData.Add(Asset.DtsFields.AssetTag, value); }
        }

        public string Name
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.Name); }
            set { AdditionalData.Add(Asset.DtsFields.Name, value); }
        }

        public int AssetType
        {
            get { return MqCenUtils.IfNullL(AdditionalData.GetValueS(Asset.DtsFields.AssetType)); }
            set { AdditionalData.Add(Asset.DtsFields.AssetType, value); }
        }
    }

    public class AssetCollection
    {
        private VNProject _project;

        public AssetCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The ID of the first asset whose field holds the value and that meets the extra
        /// conditions ("Field=value" joined by " AND "); 0 when none.
        /// </summary>
        public int GetAssetID(string fieldName, string value, string extraQuery)
        {
            List<string[]> conditions = (extraQuery ?? "").Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split(new[] { '=' }, 2).Select(s => s.Trim()).ToArray()).ToList();
            conditions.Add(new[] { fieldName, value });
            DtsRecord match = _project.Records.All.FirstOrDefault(r => conditions.All(c =>
                _project.Fields.GetField(c[0], false) != null
                && string.Equals(r.GetFieldValueS(_project.Fields.GetField(c[0], false)), c[1], StringComparison.OrdinalIgnoreCase)));
            return match == null ? 0 : match.ID;
        }
    }

    public class AssetCreator
    {
        private VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>Creates an asset of the type with the values; returns its ID, 0 when the type does not exist.</summary>
        public int Create(int assetTypeID, FieldValueCollection values, bool fireCustomRules = true)
        {
            if (!_project.Session.Store.AssetTypes.Any(t => t.ID == assetTypeID))
                return 0;
            FieldValueCollection all = new FieldValueCollection(_project);
            all.Add(values.List);
            all.Add(Asset.DtsFields.AssetType, assetTypeID);
            return _project.Records.Add(all);
        }
    }

    public class AssetType
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class AssetTypeCollection
    {
        private VNProject _project;

        public AssetTypeCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>By name (case ignored) or ID.</summary>
        public AssetType Get(string nameOrID)
        {
            return _project.Session.Store.AssetTypes.FirstOrDefault(t => string.Equals(t.Name, nameOrID, StringComparison.OrdinalIgnoreCase)
                || t.ID.ToString() == nameOrID);
        }
    }

    /// <summary>
    /// Records read from an import file: each row's columns are matched to the project's fields by
    /// name or caption, and a row whose key value matches a record updates it.
    /// </summary>
    public abstract class ImportedRecordCollection
    {
        private VNProject _project;
        private DtsFieldDef _key;
        private List<FieldValueCollection> _rows = new List<FieldValueCollection>();

        protected ImportedRecordCollection(VNProject project, DtsFieldDef key)
        {
            _project = project;
            _key = key;
        }

        public DataTable ImportFile { get; set; }

        public int Count { get { return _rows.Count; } }

        public bool ImportInMemory()
        {
            if (ImportFile == null)
                return false;
            _rows.Clear();
            foreach (DataRow row in ImportFile.Rows)
            {
                FieldValueCollection values = new FieldValueCollection(_project);
                foreach (DataColumn col in ImportFile.Columns)
                {
                    Field field = _project.Fields.GetField(col.ColumnName, true);
                    if (field != null)
                        values.Add(field, MqCenUtils.IfNull(row[col]));
                }
                _rows.Add(values);
            }
            return true;
        }

        public void Save()
        {
            foreach (FieldValueCollection values in _rows)
            {
                string key = values.GetValueS(_key);
                DtsRecord existing = key == "" ? null : _project.Records.GetRecord(_key, key);
                if (existing != null)
                    existing.Update(values);
                else
                    _project.Records.Add(values);
            }
        }
    }

    /// <summary>Users keyed by login name.</summary>
    public class UserRecordCollection : ImportedRecordCollection
    {
        public UserRecordCollection(VNProject targetProject)
            : base(targetProject.Session.Projects.GetUsersProject(), UserAccount.DtsFields.Name)
        {
        }
    }

    /// <summary>Assets keyed by serial number.</summary>
    public class AssetRecordCollection : ImportedRecordCollection
    {
        public AssetRecordCollection(VNProject targetProject)
            : base(targetProject.Session.Projects.Get(VNProject.ProjTemplate.Assets), Asset.DtsFields.SerialNumber)
        {
        }
    }

    public partial class UserAccount
    {
        public enum CategoryEnum
        {
            nStaff = 2,
            nStudents = 3,
            nProfessionalFaculties = 4
        }

        public int ID { get; internal set; }
        public string Name { get; internal set; }
    }

    public class UserAccountCollection
    {
        private MqCensusSessionCore _session;

        internal UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The first user whose ID, login name, email or full name is the key (case ignored).</summary>
        public UserAccount FirstWithAnyKey(string key)
        {
            VNProject users = _session.Projects.GetUsersProject();
            string[] extra = { "Email", "FirstName", "LastName" };
            Func<DtsRecord, string, string> value = (r, name) => users.Fields.GetField(name, false) == null ? "" : r.GetFieldValueS(users.Fields.GetField(name, false));
            DtsRecord rec = users.Records.All.FirstOrDefault(r => r.ID.ToString() == key
                || new[] { r.GetFieldValueS(UserAccount.DtsFields.Name), value(r, extra[0]), (value(r, extra[1]) + " " + value(r, extra[2])).Trim() }
                    .Any(k => k != "" && string.Equals(k, key, StringComparison.OrdinalIgnoreCase)));
            return rec == null ? null : new UserAccount { ID = rec.ID, Name = rec.GetFieldValueS(UserAccount.DtsFields.Name) };
        }
    }

    public static class UserMacros
    {
        public static readonly UserAccount None = new UserAccount { ID = -1, Name = "None" };
    }

    public class UserAccountBase
    {
        public string Name { get; set; }
        public string ExternalID_PowerSchool { get; set; }
    }

    public class OrganizationAccount
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string ExternalID_PowerSchool { get; set; }

        public string ResolveCountry()
        {
            return Country ?? "";
        }
    }

    public class OrganizationCollection
    {
        private MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(string name)
        {
            return _session.Store.Organizations.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Creates the organization and returns its ID.</summary>
        public int Create(UserAccountBase organization)
        {
            OrganizationAccount org = new OrganizationAccount { ID = _session.NewID(), Name = organization.Name, ExternalID_PowerSchool = organization.ExternalID_PowerSchool };
            _session.Store.Organizations.Add(org);
            _session.Save();
            MqEventLog.LogInformation("Created organization " + org.ID + ": " + org.Name);
            return org.ID;
        }
    }

    public class VNLocation
    {
        public enum LevelEnum { nCountry = 1, nStateProvince = 2, nCity = 3, nBuilding = 4 }

        [JsonIgnore]
        private MqCensusSessionCore _session;

        private VNLocation()
        {
        }

        public VNLocation(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
        }

        public int ID { get; set; }
        public int ParentID { get; set; }
        public string ShortName { get; set; }
        public LevelEnum Level { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public Role.Status Status { get; set; }
        public List<string> Aliases { get; set; } = new List<string>();

        public void SetParentID(int parentID)
        {
            ParentID = parentID;
        }

        /// <summary>Adds the location to the store and returns its new ID.</summary>
        public int Add()
        {
            ID = _session.NewID();
            _session.Store.Locations.Add(this);
            _session.Save();
            MqEventLog.LogInformation("Created location " + ID + ": " + ShortName);
            return ID;
        }

        /// <summary>The names of the location and up to levels - 1 of its parents, top first, joined by "/".</summary>
        public string ResolveFullName(int levels)
        {
            List<string> names = new List<string>();
            for (VNLocation loc = this; loc != null && names.Count < levels; loc = _session.Store.Locations.FirstOrDefault(l => l.ID == loc.ParentID && loc.ParentID != 0))
                names.Insert(0, loc.ShortName);
            return string.Join("/", names);
        }

        internal VNLocation In(MqCensusSessionCore session)
        {
            _session = session;
            return this;
        }
    }

    public class VNLocationCollection
    {
        private MqCensusSessionCore _session;

        internal VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private IEnumerable<VNLocation> All
        {
            get { return _session.Store.Locations.ToList().Select(l => l.In(_session)); }
        }

        public VNLocation Get(int id)
        {
            return All.FirstOrDefault(l => l.ID == id);
        }

        /// <summary>The first location whose ID, name, full name or alias is the key (case ignored).</summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            return All.FirstOrDefault(l => l.ID.ToString() == key || Same(l.ResolveFullName(int.MaxValue), key) || Matches(l, key));
        }

        /// <summary>
        /// The first location under the parent (any, when null) whose name or alias is the name;
        /// when none and create is true, a new location is added there.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string name, VNLocation parent, Field field, bool create)
        {
            VNLocation loc = All.FirstOrDefault(l => (parent == null || l.ParentID == parent.ID) && Matches(l, name));
            if (loc == null && create)
            {
                loc = new VNLocation(_session, 0) { ShortName = name, Level = VNLocation.LevelEnum.nBuilding, Status = Role.Status.nActive, ParentID = parent == null ? 0 : parent.ID };
                loc.Add();
            }
            return loc;
        }

        private static bool Matches(VNLocation l, string key)
        {
            return Same(l.ShortName, key) || l.Aliases.Any(a => Same(a, key));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Role
    {
        public enum Type { Department, Job }
        public enum Status { nInactive = 0, nActive = 1 }
    }

    public class RolesMgr
    {
        private MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(Role.Type type, string name)
        {
            return _session.Store.Roles.Any(r => r.Type == type.ToString() && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds the role and returns its ID.</summary>
        public int Add(Role.Type type, string name)
        {
            RoleData role = new RoleData { ID = _session.NewID(), Type = type.ToString(), Name = name };
            _session.Store.Roles.Add(role);
            _session.Save();
            MqEventLog.LogInformation("Created " + type + " " + role.ID + ": " + name);
            return role.ID;
        }
    }

    public class UserGroup
    {
        public string Name { get; private set; }

        public static class BuiltinGroups
        {
            public static readonly UserGroup Students = new UserGroup { Name = "Students" };
            public static readonly UserGroup Teachers = new UserGroup { Name = "Teachers" };
        }
    }

    public enum AttachmentSource { tFile, tURL }

    /// <summary>A file attached to a record, kept in the attachments folder under the record's ID.</summary>
    public class VNAttachment
    {
        public VNAttachment(VNProject project)
        {
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public AttachmentSource Source { get; set; }

        public string BasePath(int fieldGID)
        {
            return System.IO.Path.Combine(BRAVOVIOInstallationPaths.Root, "Attachments", ID.ToString());
        }

        public string Path(int fieldGID)
        {
            return System.IO.Path.Combine(BasePath(fieldGID), Name);
        }
    }

    public class VNAttachmentCollection : List<VNAttachment>
    {
        public VNAttachmentCollection(VNProject project)
        {
        }
    }

    /// <summary>The settings: records of the settings project, the master configuration among them.</summary>
    public class ConfigurationItemManager
    {
        public enum Setting { AssetTagForceUnique }

        private VNProject _project;

        internal ConfigurationItemManager(MqCensusSessionCore session)
        {
            _project = session.Projects.Get(VNProject.ProjTemplate.Settings);
        }

        public DtsRecord GetRecord(int id)
        {
            return _project.Records.GetRecord(id);
        }

        public int GetSettingValueL(Setting setting)
        {
            DtsRecord master = GetRecord(ConfigurationItem.RecordIDs.MasterConfiguration);
            return master == null ? 0 : master.GetFieldValueL(_project.Fields.GetField(setting.ToString(), false));
        }
    }
}
