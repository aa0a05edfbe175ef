// Stand-in for ADODB's disconnected recordset: fields are appended before Open, rows are added by
// AddNew/Update, and Save writes ADO's XML persistence format (an s:Schema with one s:AttributeType
// per field, then rs:data with one z:row per row; a null value is a missing attribute).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ADODB
{
    public enum CursorLocationEnum { adUseClient = 3 }
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenDynamic = 2 }
    public enum LockTypeEnum { adLockUnspecified = -1, adLockOptimistic = 3 }
    public enum DataTypeEnum { adVarChar = 200 }
    public enum FieldAttributeEnum { adFldUnspecified = -1 }
    public enum PersistFormatEnum { adPersistXML = 1 }

    public class Field
    {
        public string Name { get; internal set; }
        public int DefinedSize { get; internal set; }
        public object Value { get; set; }
    }

    public class Fields
    {
        private readonly List<Field> _fields = new List<Field>();

        public Field this[string name] => _fields.First(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Append(string name, DataTypeEnum type, int definedSize, FieldAttributeEnum attributes, object fieldValue)
        {
            // Only the name and size are kept, and the type, attributes and value are ignored. ADO
            // keeps the type, and its saved schema reflects it, while Save here writes every field
            // as a string.
            _fields.Add(new Field { Name = name, DefinedSize = definedSize });
        }

        internal bool Exists(string name) => _fields.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        internal List<Field> All => _fields;
    }

    public class Recordset
    {
        private const string NsSchema = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private const string NsDataType = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private const string NsRowset = "urn:schemas-microsoft-com:rowset";
        private const string NsRow = "#RowsetSchema";

        private readonly List<object[]> _rows = new List<object[]>();

        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        public Fields Fields { get; } = new Fields();

        /// <summary>
        /// Open does nothing here. In ADO, AddNew on a recordset that was never opened raises an
        /// error.
        /// </summary>
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options) { }

        public void AddNew(object fieldList, object values)
        {
            Fields.All.ForEach(f => f.Value = null);
        }

        public void Update(object fields, object values)
        {
            _rows.Add(Fields.All.Select(f => f.Value).ToArray());
        }

        public void Save(string destination, PersistFormatEnum persistFormat)
        {
            // XmlWriter.Create overwrites an existing file, whereas ADO's Save raises an error
            // when the destination file already exists.
            using (XmlWriter w = XmlWriter.Create(destination, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) }))
            {
                w.WriteStartElement("xml");
                w.WriteAttributeString("xmlns", "s", null, NsSchema);
                w.WriteAttributeString("xmlns", "dt", null, NsDataType);
                w.WriteAttributeString("xmlns", "rs", null, NsRowset);
                w.WriteAttributeString("xmlns", "z", null, NsRow);
                w.WriteStartElement("Schema", NsSchema);
                w.WriteAttributeString("id", "RowsetSchema");
                w.WriteStartElement("ElementType", NsSchema);
                w.WriteAttributeString("name", "row");
                w.WriteAttributeString("content", "eltOnly");
                w.WriteAttributeString("updatable", NsRowset, "true");
                for (int i = 0; i < Fields.All.Count; i++)
                {
                    w.WriteStartElement("AttributeType", NsSchema);
                    w.WriteAttributeString("name", Fields.All[i].Name);
                    w.WriteAttributeString("number", NsRowset, (i + 1).ToString());
                    w.WriteAttributeString("nullable", NsRowset, "true");
                    w.WriteAttributeString("write", NsRowset, "true");
                    w.WriteStartElement("datatype", NsSchema);
                    w.WriteAttributeString("type", NsDataType, "string");
                    w.WriteAttributeString("dbtype", NsRowset, "str");
                    w.WriteAttributeString("maxLength", NsDataType, Fields.All[i].DefinedSize.ToString());
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteStartElement("extends", NsSchema);
                w.WriteAttributeString("type", "rs:rowbase");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("data", NsRowset);
                foreach (object[] row in _rows)
                {
                    w.WriteStartElement("row", NsRow);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] != null) w.WriteAttributeString(Fields.All[i].Name, Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }
    }
}
