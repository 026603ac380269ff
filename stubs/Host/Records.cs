// Stand-in for the host system's records, their field history and saved queries, kept in the
// JSON store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// Records, their history and saved queries wrap the RecordData and QueryData lists of one
    /// project's store data. All builds a fresh DtsRecord over each record, and the lookups return
    /// the first record that matches in store order. Field values are read as strings, with "" for
    /// a field the record lacks. Update writes only the values that change, adds a
    /// DtsRecHistoryChange stamped with local time for each, saves the whole store and ignores
    /// fireRules. A query matches a record when every condition compares equal ignoring case, or
    /// unequal for "&lt;&gt;".
    /// </summary>
    public class DtsRecordCollection
    {
        private VNProject _project;

        internal DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        internal IEnumerable<DtsRecord> All
        {
            get { return _project.Data.Records.ToList().Select(r => new DtsRecord(_project, r)); }
        }

        public DtsRecord GetRecord(int id)
        {
            return All.FirstOrDefault(r => r.ID == id);
        }

        /// <summary>The first record whose field holds the value (case ignored).</summary>
        public DtsRecord GetRecord(DtsFieldDef field, string value)
        {
            return All.FirstOrDefault(r => string.Equals(r.GetFieldValueS(field), value, StringComparison.OrdinalIgnoreCase));
        }

        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            return string.IsNullOrEmpty(externalID) ? null : GetRecord(Asset.DtsFields.ExternalID, externalID);
        }

        public int[] GetIDs(SQLStatementBuilder sql)
        {
            return sql.Apply(_project.Data.Records, (r, col) => r.Values.TryGetValue(col, out string v) ? v : "").Select(r => r.ID).ToArray();
        }

        /// <summary>Creates a record with the values and returns its ID.</summary>
        public int Add(FieldValueCollection values)
        {
            RecordData data = new RecordData { ID = _project.Session.NewID() };
            _project.Data.Records.Add(data);
            new DtsRecord(_project, data).Update(values);
            return data.ID;
        }
    }

    public class DtsRecord
    {
        private RecordData _data;

        internal DtsRecord(VNProject project, RecordData data)
        {
            Project = project;
            _data = data;
        }

        public int ID { get { return _data.ID; } }
        public VNProject Project { get; }
        public DtsRecHistory History { get { return new DtsRecHistory(_data); } }

        public string GetFieldValueS(DtsFieldDef field)
        {
            return _data.Values.TryGetValue(field.Name, out string value) ? value : "";
        }

        public int GetFieldValueL(DtsFieldDef field)
        {
            return MqCenUtils.IfNullL(GetFieldValueS(field));
        }

        public DateTime GetFieldValueD(DtsFieldDef field)
        {
            return MqCenUtils.IfNullDate(GetFieldValueS(field));
        }

        /// <summary>A multi-choice value is stored as its choices separated by semicolons.</summary>
        public MultiChoiceValues GetFieldValueMC(DtsFieldDef field)
        {
            return new MultiChoiceValues { Values = GetFieldValueS(field).Split(';').Select(v => v.Trim()).Where(v => v != "").ToList() };
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        public bool Update(FieldValueCollection values)
        {
            return Update(values, true);
        }

        /// <summary>Writes the values, with a history entry for each field that changes, and saves the store.</summary>
        public bool Update(FieldValueCollection values, bool fireRules)
        {
            foreach (FieldValue fv in values.List)
            {
                string newValue = MqCensusSessionCore.ToStoreValue(fv.Value);
                string oldValue = GetFieldValueS(fv.Field);
                if (oldValue != newValue)
                {
                    _data.History.Add(new DtsRecHistoryChange { Field = fv.Field.Name, PreviousValue = oldValue, CurrentValue = newValue, TimeStamp = DateTime.Now });
                    _data.Values[fv.Field.Name] = newValue;
                }
            }
            Project.Session.Save();
            return true;
        }

        /// <summary>True when the record meets every condition of the query; false without a query.</summary>
        public bool InQuery(VNQuery query)
        {
            return query != null && query.ConditionExpressions.All(c => c.IsMetBy(this));
        }
    }

    public class DtsRecHistoryChange
    {
        public string Field { get; set; }
        public string PreviousValue { get; set; }
        public string CurrentValue { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class DtsRecHistory
    {
        private RecordData _data;

        internal DtsRecHistory(RecordData data)
        {
            _data = data;
        }

        public DtsRecHistoryChange LastChange(DtsFieldDef field)
        {
            return _data.History.LastOrDefault(h => h.Field == field.Name);
        }
    }

    public class DtsRecHistoryQuery
    {
        private VNProject _project;

        public DtsRecHistoryQuery(VNProject project)
        {
            _project = project;
        }

        public List<DtsRecHistoryChange> Changes { get; private set; } = new List<DtsRecHistoryChange>();

        /// <summary>
        /// Finds the record's changes of the fields since the date, newest first. The condition
        /// may name the new value as tCurrentValue='...'.
        /// </summary>
        public bool GetMostRecent(DateTime since, int recordID, int[] fieldIDs, string condition)
        {
            List<string> names = fieldIDs.Select(id => _project.Fields.GetField(id)).Where(f => f != null).Select(f => f.Name).ToList();
            Match m = Regex.Match(condition ?? "", @"tCurrentValue\s*=\s*'((?:[^']|'')*)'");
            string currentValue = m.Success ? m.Groups[1].Value.Replace("''", "'") : null;
            RecordData rec = _project.Data.Records.FirstOrDefault(r => r.ID == recordID);
            Changes = rec == null ? new List<DtsRecHistoryChange>() : rec.History
                .Where(h => names.Contains(h.Field) && h.TimeStamp >= since && (currentValue == null || h.CurrentValue == currentValue))
                .OrderByDescending(h => h.TimeStamp).ToList();
            return Changes.Count > 0;
        }
    }

    public class MultiChoiceValues
    {
        public List<string> Values { get; set; } = new List<string>();
    }

    public class ConditionExpression
    {
        public string Field { get; set; }
        public string Operator { get; set; } = "=";
        public string Value { get; set; }

        internal bool IsMetBy(DtsRecord record)
        {
            Field field = record.Project.Fields.GetField(Field, true);
            bool equal = field != null && string.Equals(record.GetFieldValueS(field), Value ?? "", StringComparison.OrdinalIgnoreCase);
            return Operator == "<>" ? !equal : equal;
        }
    }

    public class ConditionExpressionCollection : List<ConditionExpression>
    {
        public string Print()
        {
            return string.Join(" AND ", this.Select(c => c.Field + " " + c.Operator + " '" + c.Value + "'"));
        }
    }

    public class VNQuery
    {
        public ConditionExpressionCollection ConditionExpressions { get; } = new ConditionExpressionCollection();
    }

    public class VNQueryCollection
    {
        private VNProject _project;

        internal VNQueryCollection(VNProject project)
        {
            _project = project;
        }

        public VNQuery Get(int id)
        {
            QueryData data = _project.Data.Queries.FirstOrDefault(q => q.ID == id);
            if (data == null)
                return null;
            VNQuery query = new VNQuery();
            query.ConditionExpressions.AddRange(data.Conditions);
            return query;
        }
    }
}
