/*
 * Holds one default-value setting for an imported field: the internal field and table it targets,
 * the value to use, and an optional condition field, value and index. The constants name the
 * stored columns for four of these properties, and the class has no logic.
 */
namespace RecordImporter
{
    public class DefaultValueField
    {
        public const string FLD_DEFAULT_VALUE = "tDefaultValue";
        public const string FLD_CONDITION_FIELD = "tConditionField";
        public const string FLD_CONDITION_VALUE = "tConditionValue";
        public const string FLD_CONDITION_INDEX = "nConditionIndex";

        public string ID { get; set; }
        public string InternalFieldName { get; set; }
        public string InternalTableName { get; set; }
        public string InternalDSID { get; set; }
        public string DefaultValue { get; set; }
        public string ConditionField { get; set; }
        public string ConditionValue { get; set; }
        public string ConditionIndex { get; set; }
        public string CVLookupMode { get; set; }
        public int FieldID { get; set; }
    }
}
