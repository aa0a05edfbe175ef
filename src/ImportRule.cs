/*
 * Represents one import rule stored as a record in the employees project, and the work done around
 * a run. LoadFromDataRow fills the properties from a rule row, and GetDefaultValueFields and
 * GetMappedFields then append the rule's rows from two side tables keyed by RuleID. ToStringIDs
 * uses MappedFields to turn a source record into an ID=value string. ShouldExecute decides from
 * Enabled, LastRun and IntervalInHours whether a run is due, and SetLastRunData writes the run
 * time and counters back to the rule's record. Most methods log and swallow exceptions, so a
 * failure leaves partial state rather than stopping the caller.
 */
using MqCenCore;
using MqCenUtilsNET;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using VNDBUtils;

namespace RecordImporter
{
    public abstract partial class ImportRule
    {
        /// <summary>
        /// Session whose employees project receives the run results in SetLastRunData; when it is
        /// null, SetLastRunData does nothing. It is only read in this file.
        /// </summary>
        protected MqCensusSessionCore _session;
        /// <summary>
        /// Project whose Session is used by GetDefaultValueFields and GetMappedFields to open the
        /// employees project; when it is null, both loaders return without adding anything.
        /// </summary>
        protected VNProject _projectTarget;

        #region properties

        /// <summary>
        /// ImportRuleCollection uses reflection to pick up every public string constant whose name
        /// starts with FLD and joins them into the select list for rule rows, so adding or renaming
        /// one of these changes that query. The TBL_ constants below do not match the prefix and
        /// are left out.
        /// </summary>
        public const string FLD_ID = "nID";

        public const string FLD_NAME = "tName";

        public const string FLD_FILTER = "mFilter";

        public const string FLD_ADDNEW = "bAddNew";

        public const string FLD_SYNC = "bSynch";

        public const string FLD_MAIL_EXT = "nMailExt";

        public const string FLD_IMPORT_AUTH_TYPE = "nImportAuthType";

        public const string FLD_IMPORT_TYPE = "nImportType";

        public const string FLD_PROJECT_ID = "nProjectID";

        public const string FLD_UNIQUE_FIELDS = "tUniqueFields";

        public const string FLD_IMPORT_SRC = "nImportSrc";

        public const string FLD_LAST_RUN = "dLastRun";

        public const string FLD_INTERVAL_HOURS = "nInterval";

        public const string FLD_TENANT_ID = "TenantID";

        public const string FLD_CLIENT_ID = "ClientID";

        public const string FLD_AD_INSTANCE = "ADInstance";

        public const string FLD_SECRET_KEY = "SecretKey";

        public const string FLD_TOTAL_IMPORTED = "TotalImported";
        public const string FLD_TOTAL_ADDED = "TotalAdded";
        public const string FLD_TOTAL_SYNCHRONIZED = "TotalSynchronized";
        public const string FLD_ERRORS = "Errors";
        public const string FLD_ENABLED = "Enabled";
        /// <summary>
        /// Side table holding a rule's default values, read by GetDefaultValueFields with rows
        /// matched on nID = RuleID.
        /// </summary>
        public const string TBL_IMP_DEFAULT_VALUE = "tblImp_DefaultValue";


        /// <summary>
        /// Side table holding a rule's field mappings, read by GetMappedFields with rows matched on
        /// nID = RuleID.
        /// </summary>
        public const string TBL_IMP_MAPPING_FIELD = "tblImp_MappingField";

        #endregion



        /// <summary>
        /// Both lists start empty, so the loaders and ToStringIDs can append to them and count them
        /// without a null check.
        /// </summary>
        public ImportRule()
        {
            DefaultValues = new List<DefaultValueField>();
            MappedFields = new List<MappedField>();
        }

        public int AuthID { get; set; }

        /// <summary>
        /// Nombre de la regla .
        /// </summary>
        public string Name { get; set; }

        public string Filter { get; set; }

        public int AddNew { get; set; }

        public int Synch { get; set; }

        public string MailExt { get; set; }

        public string ExchangeServer { get; set; }

        /// <summary>
        /// Credentials propperties
        /// </summary>
        public int ImportAuthType { get; set; }

        public int SearchType { get; set; }

        public int UseGlobalMappings { get; set; }

        public int TypeProvisioningActions { get; set; }

        public int ImportType { get; set; }

        public int ProjectID { get; set; }

        public string UniqueFields { get; set; }

        public int ImportSrc { get; set; }

        public int ImpADExtras { get; set; }

        public int RuleID { get; set; }

        public ImportRuleType RuleType { get; set; }

        public List<DefaultValueField> DefaultValues { get; set; }

        public List<MappedField> MappedFields { get; set; }

        public DateTime LastRun { get; set; }

        public int IntervalInHours { get; set; }


        /// <summary>
        /// Azure Credentials Properties
        /// </summary>
        public string TenantID { get; set; }

        public string ClientID { get; set; }

        public string SecretKey { get; set; }


        public string ADInstance { get; set; }

        public int TotalImported { get; set; }

        public int TotalAdded { get; set; }

        public int TotalSynchronized { get; set; }

        public int Errors { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Total records in the Active Directory
        /// </summary>
        public int TotalToImport { get; set; }



        #region Methods

        /// <summary>
        /// Copies one rule row into the properties by column name: text columns go through IfNull,
        /// integer columns through IfNullL and the last-run column through IfNullDate. Enabled is
        /// true only when its column reads as 1, and RuleType is derived from the same column as
        /// ImportType. If a column is missing or a conversion throws, the properties assigned
        /// before it keep their values and the error is only logged.
        /// </summary>
        private void LoadFromDataRow(DataRow dataRow)
        {
            try
            {

                MqEventLog.LogInformation("ImportRule - LoadFromDataRow", MqEventLog.EventLogLevel.Verbose);

                RuleID = MqCenUtils.IfNullL(dataRow[FLD_ID]);
                Name = MqCenUtils.IfNull(dataRow[FLD_NAME]);
                Filter = MqCenUtils.IfNull(dataRow[FLD_FILTER]);
                AddNew = MqCenUtils.IfNullL(dataRow[FLD_ADDNEW]);
                Synch = MqCenUtils.IfNullL(dataRow[FLD_SYNC]);
                MailExt = MqCenUtils.IfNull(dataRow[FLD_MAIL_EXT]);
                ImportAuthType = MqCenUtils.IfNullL(dataRow[FLD_IMPORT_AUTH_TYPE]);
                ImportType = MqCenUtils.IfNullL(dataRow[FLD_IMPORT_TYPE]);
                ProjectID = MqCenUtils.IfNullL(dataRow[FLD_PROJECT_ID]);
                UniqueFields = MqCenUtils.IfNull(dataRow[FLD_UNIQUE_FIELDS]);
                ImportSrc = MqCenUtils.IfNullL(dataRow[FLD_IMPORT_SRC]);
                Enabled = MqCenUtils.IfNullL(dataRow[FLD_ENABLED]) == 1 ? true : false ;
                LastRun = MqCenUtils.IfNullDate(dataRow[FLD_LAST_RUN]);
                IntervalInHours = MqCenUtils.IfNullL(dataRow[FLD_INTERVAL_HOURS]);
                RuleType = GetRuleType(MqCenUtils.IfNullL(dataRow[FLD_IMPORT_TYPE]));
                ClientID = MqCenUtils.IfNull(dataRow[FLD_CLIENT_ID]);
                TenantID = MqCenUtils.IfNull(dataRow[FLD_TENANT_ID]);
                SecretKey = MqCenUtils.IfNull(dataRow[FLD_SECRET_KEY]);
                ADInstance = MqCenUtils.IfNull(dataRow[FLD_AD_INSTANCE]);

                // The rule is serialized to JSON and the SecretKey property is dropped from that
                // copy before the verbose log line is written, so the logged object carries every
                // other property.
                var logged = JObject.FromObject(this);
                logged.Remove("SecretKey");
                MqEventLog.LogInformation(logged.ToString(Formatting.None), MqEventLog.EventLogLevel.Verbose);

            }
            catch (Exception ex)
            {

                MqEventLog.LogError("LoadFromDataTable: " + ex);

            }
        }

        /// <summary>
        /// Only the value of ImportRuleType.PeopleRecords maps to a type; every other integer,
        /// including the values of the other enum members, gives None.
        /// </summary>
        private ImportRuleType GetRuleType(int idType)
        {
            MqEventLog.LogInformation("GetRuleType = " + idType, MqEventLog.EventLogLevel.Verbose);

            if (idType == (int)ImportRuleType.PeopleRecords)
            {
                return ImportRuleType.PeopleRecords;
            }
            else
            {
                return ImportRuleType.None;
            }
        }


        /// <summary>
        /// Virtual so a subclass can replace or extend loading; the base version only delegates to
        /// LoadFromDataRow.
        /// </summary>
        public virtual void Load(DataRow dataRow)
        {
            LoadFromDataRow(dataRow);
        }

        /// <summary>
        /// Reads this rule's default-value rows from the employees project's data store and appends
        /// one DefaultValueField per row. Text columns are copied with ToString, so database nulls
        /// become empty strings, and FieldID goes through IfNullL with 0 as the second argument.
        /// The list is not cleared first, so it accumulates across calls, and RuleID must already
        /// be loaded because it is the filter.
        /// </summary>
        public void GetDefaultValueFields()
        {
            try
            {
                if (_projectTarget != null)
                {

                    VNProject project = this._projectTarget.Session.Projects.Get(VNProject.ProjTemplate.MC_EMPLOYEES);

                    var sql = new StringBuilder();

                    sql.Append("SELECT [tInternalFieldName],[tInternalTableName],[nInternalDSID]");
                    sql.Append(",[tDefaultValue],[tConditionField],[tConditionValue]");
                    sql.Append(",[nFieldID]");
                    // The closing bracket for nCVLookupMode is supplied by the start of the next
                    // Append.
                    sql.Append(",[nConditionIndex],[nCVLookupMode");
                    sql.Append("] FROM [" + TBL_IMP_DEFAULT_VALUE + "] WHERE nID = " + RuleID );

                    MqEventLog.LogInformation("GetDefaultValueFields: SQL=" + sql.ToString(), MqEventLog.EventLogLevel.Verbose);

                    // The table from the first result set is disposed when the loop ends; by then
                    // all its values have been copied into the new objects.
                    using (DataTable results = project.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA).ExecuteQuery(sql.ToString()).Tables[0])
                    {
                        foreach (DataRow row in results.Rows)
                        {
                            DefaultValueField f = new DefaultValueField();
                            f.InternalFieldName = row["tInternalFieldName"].ToString();
                            f.InternalTableName = row["tInternalTableName"].ToString();
                            f.InternalDSID = row["nInternalDSID"].ToString();
                            f.DefaultValue = row["tDefaultValue"].ToString();
                            f.ConditionField = row["tConditionField"].ToString();
                            f.ConditionValue = row["tConditionValue"].ToString();
                            f.ConditionIndex = row["nConditionIndex"].ToString();
                            f.CVLookupMode = row["nCVLookupMode"].ToString();
                            f.FieldID = MqCenUtils.IfNullL(row["nFieldID"].ToString(), 0);
                            DefaultValues.Add(f);

                        }
                    }
                }
            }
            catch (Exception ex)
            {

                MqEventLog.LogError("GetDefaultValueFields: " + ex);
            }
        }


        /// <summary>
        /// Follows the same pattern as GetDefaultValueFields, but for the mapping table: one
        /// MappedField per row matched on RuleID, appended without clearing, with text columns
        /// copied via ToString and FieldID via IfNullL with 0 as the second argument. A failure is
        /// logged and leaves the rows added so far in place.
        /// </summary>
        public void GetMappedFields()
        {
            try
            {
                if (_projectTarget != null)
                {

                    VNProject project = this._projectTarget.Session.Projects.Get(VNProject.ProjTemplate.MC_EMPLOYEES);

                    var sql = new StringBuilder();

                    sql.Append("SELECT [tInternalFieldName],[tInternalTableName],[nInternalDSID]");
                    sql.Append(",[tExternalFieldName],[nValueTableID],[tExternalFieldFormat]");
                    sql.Append(",[bForeignKey],[bSyncOnlyNewRecord],[nCVLookupMode]");
                    sql.Append(",[nFieldID] ");

                    sql.Append(" FROM [" + TBL_IMP_MAPPING_FIELD + "]" + " WHERE nID = " + RuleID);

                    MqEventLog.LogInformation("GetMappedFields:  SQL=" + sql.ToString(), MqEventLog.EventLogLevel.Verbose);

                    using (DataTable results = project.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA).ExecuteQuery(sql.ToString()).Tables[0])
                    {
                        foreach (DataRow row in results.Rows)
                        {
                            MappedField f = new MappedField();
                            f.InternalFieldName = row["tInternalFieldName"].ToString();
                            f.InternalTableName = row["tInternalTableName"].ToString();
                            f.InternalDSID = row["nInternalDSID"].ToString();
                            f.ExternalFieldName = row["tExternalFieldName"].ToString();
                            f.ValueTableID = row["nValueTableID"].ToString();
                            f.ExternalFieldFormat = row["tExternalFieldFormat"].ToString();
                            f.ForeignKey = row["bForeignKey"].ToString();
                            f.SyncOnlyNewRecord = row["bSyncOnlyNewRecord"].ToString();
                            f.CVLookupMode = row["nCVLookupMode"].ToString();
                            f.FieldID = MqCenUtils.IfNullL(row["nFieldID"].ToString(), 0);
                            MappedFields.Add(f);

                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError("GetMappedFields: " + ex);
            }
        }


        /// <summary>
        /// Creates a string in format FieldID=Value;...;FieldID=Value to be used in 
        /// MqCensus SQL Record functions (Insert, Update, and Delete)
        /// </summary>
        /// <param name="record">Record to be sent - DataRow from LDAP info</param>
        /// <param name="project">MqCensus project</param>
        /// <returns></returns>
        public  string ToStringIDs(DataRow record, VNProject project)
        {
            // Slots are filled in the order the record's columns match, not the order of
            // MappedFields. Column names are unique, so matches never exceed this length. Unfilled
            // slots stay null and string.Join writes them as empty, so three mapped fields with
            // two matching columns give something like 12=a;15=b; with a trailing separator.
            string[] r = new string[this.MappedFields.Count];
            try
            {

                Field mqfld;

                int i = 0;
                foreach (DataColumn column in record.Table.Columns)
                {
                    // Columns are matched to mappings by exact, case-sensitive name; only the
                    // first mapping with that external name is used, and unmatched columns are
                    // skipped.
                    var mappedField = MappedFields.FirstOrDefault(f => f.ExternalFieldName == column.ColumnName);
                    if (mappedField != null)
                    {
                        mqfld = project.Fields.GetField(mappedField.FieldID);
                        // The value is taken from the record as text and passed through
                        // VNString.PropStringEncode, then paired with the ID of the project field
                        // looked up by the mapping's FieldID.
                        r[i] = mqfld.ID + "=" + VNString.PropStringEncode(record[column.ColumnName].ToString());
                        i = i + 1;
                    }
                }

            }
            catch (System.Exception excep)
            {
                MqEventLog.LogError("ToStringIDs:" + excep);
            }
            // On an exception, the slots filled before it are still joined and returned.
            return string.Join(";", r);
        }


        /// <summary>
        /// Builds an ID=value; pair for each run field found by name in the employees project, then
        /// updates the record whose ID is RuleID. Fields that are not found are skipped, and if
        /// none is found no update is made. The counters are written as they stand when this is
        /// called.
        /// </summary>
        public void SetLastRunData()
        {
            var fieldValues = string.Empty;

            try
            {

                if (_session != null)
                {
                    MqEventLog.LogInformation("ImportRule.SetLastRunData Start ", MqEventLog.EventLogLevel.Verbose);

                    VNProject project = this._session.Projects.Get(VNProject.ProjTemplate.MC_EMPLOYEES);
                    Field fld = project.Fields.GetField(RecordImporter.ImportRule.FLD_LAST_RUN, VNDBUtils.TableRelationshipType.UnknownTableType);
                    if (fld != null)
                    {
                        // The timestamp is written with DateTime.ToString, so its format follows
                        // the current culture.
                        fieldValues += fld.ID + "=" + DateTime.Now.ToString() + ";";
                        fld = null;
                    }
                    fld = project.Fields.GetField(RecordImporter.ImportRule.FLD_TOTAL_ADDED, VNDBUtils.TableRelationshipType.UnknownTableType);
                    if (fld != null)
                    {
                        fieldValues += fld.ID + "=" + TotalAdded + ";";
                        fld = null;
                    }
                    fld = project.Fields.GetField(RecordImporter.ImportRule.FLD_TOTAL_SYNCHRONIZED, VNDBUtils.TableRelationshipType.UnknownTableType);
                    if (fld != null)
                    {
                        fieldValues += fld.ID + "=" + TotalSynchronized + ";";
                        fld = null;
                    }
                    fld = project.Fields.GetField(RecordImporter.ImportRule.FLD_TOTAL_IMPORTED, VNDBUtils.TableRelationshipType.UnknownTableType);
                    if (fld != null)
                    {
                        // The imported total is computed here rather than taken from
                        // TotalImported; for example, 5 added and 7 synchronized write 12.
                        var totalImported = TotalAdded + TotalSynchronized;
                        fieldValues += fld.ID + "=" + totalImported + ";";
                        fld = null;
                    }
                    fld = project.Fields.GetField(RecordImporter.ImportRule.FLD_ERRORS, VNDBUtils.TableRelationshipType.UnknownTableType);
                    // Errors is written only when TotalToImport is positive, so a run that found
                    // nothing to import leaves the stored error count unchanged.
                    if (fld != null && TotalToImport > 0)
                    {
                        fieldValues += fld.ID + "=" + Errors + ";";

                    }


                    MqEventLog.LogInformation("ImportRule.SetLastRunData To save:\n" + fieldValues, MqEventLog.EventLogLevel.Verbose);

                    if (!String.IsNullOrEmpty(fieldValues))
                    {
                        project.MqProject.Record.Update(fieldValues, RuleID);
                    }



                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("SetLastRun:" + e);
            }
        }


        /// <summary>
        /// Returns false for a disabled rule. An enabled rule is due when LastRun is
        /// DateTime.MinValue or when more than IntervalInHours * 60 minutes have passed since
        /// LastRun. With IntervalInHours 6 the limit is 360 minutes, so 361 minutes gives true and
        /// exactly 360 gives false, and an interval of 0 makes any positive elapsed time due.
        /// Exceptions are logged and yield false.
        /// </summary>
        public bool ShouldExecute()
        {
            bool shouldExecute = false;
            try
            {
                if (Enabled)
                {


                    TimeSpan diff = DateTime.Now - LastRun;
                    double diff_min = diff.TotalMinutes;

                    MqEventLog.LogInformation("GetRuleToExecute:Now= " + DateTime.Now + "Last Run= " + LastRun + " Difference =" + diff_min, MqEventLog.EventLogLevel.Informative);
                    if (LastRun == DateTime.MinValue) {
                        shouldExecute = true;
                    }

                    if (diff_min> IntervalInHours * 60)
                    {
                        shouldExecute = true;
                    }


                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return shouldExecute;
        }

        #endregion

    }
}
