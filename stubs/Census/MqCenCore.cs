// Stand-in for the census core library (MqCenCore): one SQLite file is the whole census. A project
// is one table of that file, its fields are the rows of tblField that name the table, and records
// are written from "FieldID=Value;..." strings.
using Microsoft.Data.Sqlite;
using MqCenUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public class VNLogonInfoFile
    {
        public static string GetServiceLogonInfoFile()
        {
            return Environment.GetEnvironmentVariable("CENSUS_LOGON_FILE");
        }

        public string User { get; private set; }
        public string CenSessionFile { get; private set; }

        public VNLogonInfoFile(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i < 0) continue;
                string key = line.Substring(0, i).Trim(), value = line.Substring(i + 1).Trim();
                if (key == "User") User = value;
                if (key == "CenSessionFile") CenSessionFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), value);
            }
        }
    }

    public class MqCensusSessionCore
    {
        internal SqliteConnection Connection { get; private set; }
        public Projects Projects { get; private set; }

        public bool OpenTrustedSession(string user, string cenSessionFile, string password)
        {
            if (string.IsNullOrEmpty(cenSessionFile) || !File.Exists(cenSessionFile)) return false;
            Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = cenSessionFile, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            Connection.Open();
            Projects = new Projects(this);
            return true;
        }

        public void CloseSession()
        {
            Connection?.Close();
        }
    }

    public class Projects
    {
        private readonly MqCensusSessionCore _session;
        internal Projects(MqCensusSessionCore session) { _session = session; }

        public VNProject Get(VNProject.ProjTemplate template) { return new VNProject(_session, template.ToString()); }

        public VNProject GetUsersProject() { return new VNProject(_session, "Users"); }
    }

    public class VNProject
    {
        public enum ProjTemplate { MC_EMPLOYEES }
        public enum DataStoreType { DS_PROJECT_DATA }

        internal string Table { get; }
        public MqCensusSessionCore Session { get; }
        public VNFields Fields { get; }
        public VNRecords Records { get; }
        public VNMqProject MqProject { get; }

        internal VNProject(MqCensusSessionCore session, string table)
        {
            Session = session;
            Table = table;
            Fields = new VNFields(this);
            Records = new VNRecords(this);
            MqProject = new VNMqProject { Record = Records };
        }

        public VNDataStore DataStore(DataStoreType type) { return new VNDataStore(Session.Connection); }

        /// <summary>The session owns the connection, so closing a project releases nothing.</summary>
        public void Close() { }
    }

    public class VNMqProject
    {
        public VNRecords Record { get; internal set; }
    }

    public class VNDataStore
    {
        private readonly SqliteConnection _connection;
        internal VNDataStore(SqliteConnection connection) { _connection = connection; }

        public DataSet ExecuteQuery(string sql, params object[] values)
        {
            var table = new DataTable();
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
            }
            var set = new DataSet();
            set.Tables.Add(table);
            return set;
        }

        public object ExecuteScalar(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values)) return command.ExecuteScalar();
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }
    }

    public class VNFields
    {
        private readonly VNProject _project;
        internal VNFields(VNProject project) { _project = project; }

        public Field GetField(int id) { return Find("nID", id); }

        public Field GetField(string name) { return Find("tName", name); }

        public Field GetField(string name, TableRelationshipType type) { return Find("tName", name); }

        private Field Find(string column, object value)
        {
            DataRowCollection rows = _project.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA)
                .ExecuteQuery("SELECT nID, tName FROM tblField WHERE " + column + " = @p0 AND tTable = @p1", value, _project.Table).Tables[0].Rows;
            return rows.Count == 0 ? null : new Field(Convert.ToInt32(rows[0]["nID"]), rows[0]["tName"].ToString(), _project);
        }
    }

    public class VNRecords
    {
        private readonly VNProject _project;
        internal VNRecords(VNProject project) { _project = project; }

        public DataTable GetFieldsWhere(string fields, string where, params object[] values)
        {
            return Store.ExecuteQuery("SELECT " + fields + " FROM [" + _project.Table + "] WHERE " + where, values).Tables[0];
        }

        public void Update(string fieldValues, int recordID)
        {
            Dictionary<string, object> columns = Parse(fieldValues);
            var values = columns.Values.Append(recordID).ToArray();
            Store.ExecuteScalar("UPDATE [" + _project.Table + "] SET " + string.Join(", ", columns.Keys.Select((c, i) => "[" + c + "] = @p" + i))
                + " WHERE nID = @p" + columns.Count, values);
        }

        /// <summary>Returns the new record's nID.</summary>
        public int Insert(string fieldValues)
        {
            Dictionary<string, object> columns = Parse(fieldValues);
            return Convert.ToInt32(Store.ExecuteScalar("INSERT INTO [" + _project.Table + "] (" + string.Join(", ", columns.Keys.Select(c => "[" + c + "]"))
                + ") VALUES (" + string.Join(", ", columns.Keys.Select((c, i) => "@p" + i)) + "); SELECT last_insert_rowid();", columns.Values.ToArray()));
        }

        private VNDataStore Store => _project.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA);

        /// <summary>"FieldID=Value;..." to column names and decoded values; empty parts are skipped.</summary>
        private Dictionary<string, object> Parse(string fieldValues)
        {
            var columns = new Dictionary<string, object>();
            foreach (string part in fieldValues.Split(';').Where(p => p.Length > 0))
            {
                int i = part.IndexOf('=');
                Field field = _project.Fields.GetField(int.Parse(part.Substring(0, i)))
                    ?? throw new InvalidOperationException("Field " + part.Substring(0, i) + " is not in " + _project.Table);
                columns[field.Name] = VNString.PropStringDecode(part.Substring(i + 1));
            }
            return columns;
        }
    }
}
