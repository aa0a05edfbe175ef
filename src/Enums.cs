/*
 * Enumerations shared by the importer: the kinds of import rule and rule source, the special cases
 * the XML converter handles, and the kinds of property value.
 */
namespace RecordImporter
{
    public static class Enums
    {
        public enum ImportRuleType
        {
            None,
            /// <summary>
            /// None is 0, so the rule types run PeopleRecords 1, AssetsRecords 2, LocationsRecords
            /// 3.
            /// </summary>
            PeopleRecords = 1,
            AssetsRecords,
            LocationsRecords
        }

        public enum RuleSourceType
        {
            AzureActiveDirectory = 1
        }

        public enum XMLConverterSpecialCondition
        {
            None,
            ForChromebooks,
            ForMicrosoftGraphUsers
        }

        public enum PropertyValueType
        {
            IntegerType,
            StringType,
            CollectionType,
            DateTimeType,
            Unknown
        }
    }
}
