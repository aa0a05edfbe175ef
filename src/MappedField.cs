/*
 * Describes how one external field maps onto an internal field. It records the external name and
 * format, the internal field, table and InternalDSID, the foreign-key and only-new-records flags,
 * the value table and CVLookupMode. The constants name the stored columns behind these properties.
 * Every value is kept as a string except FieldID.
 */
namespace RecordImporter
{
    public class MappedField
    {
        public const string FLD_EXTERNAL_FIELD_NAME = "tExternalFieldName";
        public const string FLD_VALUE_TABLE_ID = "nValueTableID";
        public const string FLD_EXTERNAL_FIELD_FORMAT = "tExternalFieldFormat";
        public const string FLD_FOREIGN_KEY = "bForeignKey";
        public const string FLD_SYNC_ONLY_NEW_RECORD = "bSyncOnlyNewRecord";
        public const string FLD_CV_LOOKUP_MODE = "nCVLookupMode";
        public const string FLD_INTERNAL_DSID = "nInternalDSID";
        public const string FLD_INTERNAL_FIELD_NAME = "tInternalFieldName";
        public const string FLD_INTERNAL_TABLE_NAME = "tInternalTableName";
        public const string FLD_FIELD_ID = "nFieldID";



        public string InternalFieldName { get; set; }
        public string InternalTableName { get; set; }
        public string InternalDSID { get; set; }
        public string ExternalFieldName { get; set; }
        public string ValueTableID { get; set; }
        public string ExternalFieldFormat { get; set; }
        public string ForeignKey { get; set; }
        public string SyncOnlyNewRecord { get; set; }
        public string CVLookupMode { get; set; }
        public int FieldID { get; set; }
    }
}
