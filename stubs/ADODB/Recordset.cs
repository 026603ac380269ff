// Stand-in for ADODB's Recordset: opens a recordset persisted in ADO's XML form
// (s:Schema column list, rs:data with one z:row per record and one attribute per column).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ADODB
{
    public class Field
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class Fields : IEnumerable<Field>
    {
        internal List<Field> List = new List<Field>();

        public Field this[string name]
        {
            get
            {
                Field fld = List.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                // An unknown name throws ArgumentException in this stub, whereas ADO raises a
                // COMException (error 3265).
                if (fld == null)
                    throw new ArgumentException("Item cannot be found in the collection: " + name);
                return fld;
            }
        }

        public IEnumerator<Field> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return List.GetEnumerator(); }
    }

    public class Recordset
    {
        static readonly XNamespace SchemaNs = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        static readonly XNamespace RowsetNs = "urn:schemas-microsoft-com:rowset";
        static readonly XNamespace RowNs = "#RowsetSchema";

        private List<string> _columns = new List<string>();
        private List<XElement> _rows = new List<XElement>();
        private int _position;

        public Fields Fields { get; } = new Fields();

        public bool EOF { get { return _position >= _rows.Count; } }

        /// <summary>Opens a recordset saved as XML at the path given as the source.</summary>
        public void Open(object Source)
        {
            XDocument doc = XDocument.Load(Source.ToString());
            _columns = doc.Descendants(SchemaNs + "AttributeType").Select(a => (string)a.Attribute("name")).ToList();
            XElement data = doc.Descendants(RowsetNs + "data").FirstOrDefault();
            _rows = data == null ? new List<XElement>() : data.Elements(RowNs + "row").ToList();
            foreach (XElement row in _rows)
            {
                foreach (XAttribute att in row.Attributes())
                {
                    if (!_columns.Contains(att.Name.LocalName))
                        _columns.Add(att.Name.LocalName);
                }
            }
            _position = 0;
            Load();
        }

        public void MoveNext()
        {
            _position++;
            Load();
        }

        public void Close()
        {
            _rows.Clear();
            Fields.List.Clear();
        }

        private void Load()
        {
            // Past EOF every field reads null here, unlike ADO, which raises an error when a field
            // is read at EOF. A missing attribute also gives null here rather than DBNull.
            Fields.List = _columns.Select(c => new Field { Name = c, Value = EOF ? null : (string)_rows[_position].Attribute(c) }).ToList();
        }
    }
}
