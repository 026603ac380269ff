// Stand-in for the host system's session and database: one JSON store file, read when the
// session opens and written back after every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The session constructor reads the whole store once, and every later change stays in that
    /// object graph until Save writes it all back as indented JSON with enums as names. The
    /// constructor also points the installation root at the store file's folder. Project wrappers
    /// are cached by ID, and an ID the store lacks is cached as null. Locations, UserAccounts and
    /// Settings are built anew on each access, and DataStore ignores its type. NewID hands out
    /// NextID and increments it under the same lock as Save. Values are stored as text, with dates
    /// in the "s" form and invariant culture.
    /// </summary>
    internal class StoreData
    {
        public int NextID { get; set; } = 1000;
        public List<ProjectData> Projects { get; set; } = new List<ProjectData>();
        public List<VNLocation> Locations { get; set; } = new List<VNLocation>();
        public List<RoleData> Roles { get; set; } = new List<RoleData>();
        public List<OrganizationAccount> Organizations { get; set; } = new List<OrganizationAccount>();
        public List<AssetType> AssetTypes { get; set; } = new List<AssetType>();
        public List<MappedField> MappedFields { get; set; } = new List<MappedField>();
        public List<MappedEntity> MappedGroups { get; set; } = new List<MappedEntity>();
        public List<DefaultValueData> DefaultValues { get; set; } = new List<DefaultValueData>();
        public Dictionary<string, List<Dictionary<string, string>>> Tables { get; set; } = new Dictionary<string, List<Dictionary<string, string>>>();
    }

    internal class ProjectData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<DtsFieldDef> Fields { get; set; } = new List<DtsFieldDef>();
        public Dictionary<string, List<ChoiceData>> Choices { get; set; } = new Dictionary<string, List<ChoiceData>>();
        public List<QueryData> Queries { get; set; } = new List<QueryData>();
        public List<RecordData> Records { get; set; } = new List<RecordData>();
    }

    internal class RecordData
    {
        public int ID { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<DtsRecHistoryChange> History { get; set; } = new List<DtsRecHistoryChange>();
    }

    internal class QueryData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<ConditionExpression> Conditions { get; set; } = new List<ConditionExpression>();
    }

    internal class RoleData
    {
        public int ID { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
    }

    internal class DefaultValueData
    {
        public int RuleID { get; set; }
        public int FieldID { get; set; }
        public string Value { get; set; }
    }

    public class ChoiceData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<string> Aliases { get; set; } = new List<string>();
    }

    public enum VoyagerProjects { Source, Target }

    public class MqCensusSessionCore
    {
        private readonly string _storeFile;
        private readonly object _lock = new object();
        private readonly Dictionary<int, VNProject> _projects = new Dictionary<int, VNProject>();
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
            Formatting = Formatting.Indented
        };

        internal StoreData Store { get; }

        /// <summary>Opens the store file; the installation folders are the folders beside it.</summary>
        public MqCensusSessionCore(string storeFile)
        {
            _storeFile = Path.GetFullPath(storeFile);
            Store = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(_storeFile), JsonSettings);
            BRAVOVIOInstallationPaths.Root = Path.GetDirectoryName(_storeFile);
            Projects = new ProjectCollection(this);
        }

        public ProjectCollection Projects { get; }

        public VNLocationCollection Locations { get { return new VNLocationCollection(this); } }

        public UserAccountCollection UserAccounts { get { return new UserAccountCollection(this); } }

        public ConfigurationItemManager Settings { get { return new ConfigurationItemManager(this); } }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return new VNDataStore(this);
        }

        /// <summary>Writes the store; the session stays usable.</summary>
        public void CloseSession()
        {
            Save();
        }

        internal VNProject Project(int id)
        {
            lock (_lock)
            {
                if (!_projects.ContainsKey(id))
                {
                    ProjectData data = Store.Projects.FirstOrDefault(p => p.ID == id);
                    _projects[id] = data == null ? null : new VNProject(this, data);
                }
                return _projects[id];
            }
        }

        internal int NewID()
        {
            lock (_lock)
            {
                return Store.NextID++;
            }
        }

        internal void Save()
        {
            lock (_lock)
            {
                File.WriteAllText(_storeFile, JsonConvert.SerializeObject(Store, JsonSettings));
            }
        }

        internal static string ToStoreValue(object value)
        {
            if (value == null || value is DBNull)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ProjectCollection
    {
        private MqCensusSessionCore _session;

        internal ProjectCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return _session.Project((int)template);
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.nUsers);
        }
    }

    public class VNProject : IDisposable
    {
        /// <summary>Several names stand for the same project.</summary>
        public enum ProjTemplate
        {
            nUsers = 2,
            Assets_15 = 15,
            Assets = 15,
            DistributionAssets = 15,
            Actions_28 = 28,
            Settings = 90
        }

        internal ProjectData Data { get; }

        internal VNProject(MqCensusSessionCore session, ProjectData data)
        {
            Session = session;
            Data = data;
            Fields = new FieldCollection();
            IEnumerable<DtsFieldDef> fixedFields = data.ID == (int)ProjTemplate.Assets ? Asset.DtsFields.All
                : data.ID == (int)ProjTemplate.nUsers ? UserAccount.DtsFields.All : ConfigurationItem.DtsFields.All;
            foreach (DtsFieldDef def in fixedFields.Concat(data.Fields))
                Fields.Add(new Field(def, this));
            Records = new DtsRecordCollection(this);
            Queries = new VNQueryCollection(this);
        }

        /// <summary>Both voyager projects are the store's assets project.</summary>
        public VNProject(MqCensusSessionCore session, VoyagerProjects project)
            : this(session, session.Projects.Get(ProjTemplate.Assets).Data)
        {
        }

        public MqCensusSessionCore Session { get; }
        public int ID { get { return Data.ID; } }
        public FieldCollection Fields { get; }
        public DtsRecordCollection Records { get; }
        public VNQueryCollection Queries { get; }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        /// <summary>The selected column of the first record the statement finds, or null.</summary>
        public object ExecuteScalar(SQLStatementBuilder sql)
        {
            RecordData rec = sql.Apply(Data.Records, (r, col) => r.Values.TryGetValue(col, out string v) ? v : "").FirstOrDefault();
            return rec != null && rec.Values.TryGetValue(sql.Column, out string value) ? value : null;
        }

        public void Dispose()
        {
        }
    }

    public class FieldValue
    {
        public DtsFieldDef Field { get; set; }
        public object Value { get; set; }
    }

    public class FieldValueCollection
    {
        private VNProject _project;

        public FieldValueCollection(VNProject project)
        {
            _project = project;
        }

        public List<FieldValue> List { get; } = new List<FieldValue>();

        /// <summary>Sets the field's value; a field added again takes the new value.</summary>
        public void Add(DtsFieldDef field, object value)
        {
            List.RemoveAll(f => f.Field.ID == field.ID);
            List.Add(new FieldValue { Field = field, Value = value });
        }

        public void Add(IEnumerable<FieldValue> values)
        {
            foreach (FieldValue value in values.ToList())
                Add(value.Field, value.Value);
        }

        public object GetValue(DtsFieldDef field, out bool hasValue)
        {
            FieldValue fv = List.FirstOrDefault(f => f.Field.ID == field.ID);
            hasValue = fv != null;
            return fv == null ? null : fv.Value;
        }

        public string GetValueS(DtsFieldDef field)
        {
            return MqCensusSessionCore.ToStoreValue(GetValue(field, out bool hasValue));
        }

        /// <summary>Adds the row's value of each enabled mapped field of this project whose column the row has.</summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mf in mappedFields.Where(m => !m.Disabled))
            {
                Field field = _project.Fields.GetField(mf.FieldID);
                if (field != null && VNDataRow.ColumnExists(row.DataRow, mf.ExternalFieldName))
                    Add(field, row.Get(mf.ExternalFieldName));
            }
        }
    }
}
