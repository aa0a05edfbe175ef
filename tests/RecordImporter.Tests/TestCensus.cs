/*
 * Builds a throwaway SQLite census in its own temporary folder from the census.sql script, writes
 * a logon file beside it, and opens a census session on it. Tests read the database back through
 * Execute and its helpers. Dispose closes the session before deleting the folder.
 */
using Microsoft.Data.Sqlite;
using MqCenCore;

namespace RecordImporter.Tests
{
    /// <summary>A fresh census made from examples/census.sql, with its logon file.</summary>
    public sealed class TestCensus : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("census").FullName;

        public TestCensus()
        {
            LogonFile = Path.Combine(_folder, "logon.txt");
            File.WriteAllText(LogonFile, "User=importer\nCenSessionFile=census.db\n");
            // Running the script creates census.db, which must exist before the session opens it.
            Execute(File.ReadAllText("census.sql"));
            Session = new MqCensusSessionCore();
            Assert.True(Session.OpenTrustedSession("importer", Path.Combine(_folder, "census.db"), "test"));
        }

        public string LogonFile { get; }
        public MqCensusSessionCore Session { get; }

        /// <summary>Runs SQL on the census file, returning the first column of each row.</summary>
        public List<object> Execute(string sql)
        {
            // Pooling is off so the file is released when the connection closes; otherwise the
            // folder could not be deleted in Dispose.
            using var connection = new SqliteConnection("Data Source=" + Path.Combine(_folder, "census.db") + ";Pooling=False");
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            using SqliteDataReader reader = command.ExecuteReader();
            var values = new List<object>();
            while (reader.Read()) values.Add(reader.GetValue(0));
            return values;
        }

        /// <summary>
        /// Single throws unless the query returns exactly one row.
        /// </summary>
        public object Scalar(string sql) => Execute(sql).Single();

        /// <summary>
        /// SQLite's || yields NULL when any operand is NULL, so Location is wrapped in ifnull to
        /// keep rows without one. ORDER BY nID gives a stable order for list comparisons.
        /// </summary>
        public List<object> Users() => Execute("SELECT tSID || '|' || tName || '|' || tEmail || '|' || tJobTitle || '|' || tStatus || '|' || nGroupID || '|' || ifnull(Location, '') FROM Users ORDER BY nID");

        public void Dispose()
        {
            // The session is closed first so it no longer holds the database when the folder is
            // removed.
            Session.CloseSession();
            Directory.Delete(_folder, true);
        }
    }
}
