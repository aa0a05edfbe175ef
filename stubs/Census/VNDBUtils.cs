// Stand-in for the census database utilities (VNDBUtils): fields of tblField and their choices in
// tblChoice(nID, nFieldID, Short_Name).
using MqCenCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VNDBUtils
{
    public enum TableRelationshipType { UnknownTableType }

    public class Field
    {
        private readonly VNProject _project;

        internal Field(int id, string name, VNProject project)
        {
            ID = id;
            Name = name;
            _project = project;
        }

        public int ID { get; }
        public string Name { get; }

        public ChoiceList GetChoiceList() { return new ChoiceList(_project, ID); }
    }

    public class ChoiceList
    {
        private readonly VNProject _project;
        private readonly int _fieldID;
        internal ChoiceList(VNProject project, int fieldID) { _project = project; _fieldID = fieldID; }

        /// <summary>The choices of the field whose column equals the value.</summary>
        public List<ChoiceValue> MatchValue(string column, string value)
        {
            return _project.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA)
                .ExecuteQuery("SELECT nID FROM tblChoice WHERE nFieldID = @p0 AND [" + column + "] = @p1", _fieldID, value).Tables[0].Rows
                .Cast<DataRow>().Select(r => new ChoiceValue { ID = Convert.ToInt32(r["nID"]) }).ToList();
        }
    }

    public class ChoiceValue
    {
        public int ID { get; internal set; }
    }
}
