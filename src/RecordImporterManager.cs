using MqCenCore;
using MqCenUtilsNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using static RecordImporter.Enums;

namespace RecordImporter
{
    /// <summary>
    /// The main purpose of this class is facilitating process for records's importation from whatever source.
    /// </summary>
    public partial class RecordImporterManager
    {
        private DataTableConverter _converter;
        private VNProject _projectImportTo;
        public RecordImporterManager(VNProject projectImportTo)
        {
            _projectImportTo = projectImportTo;
        }


        /// <summary>
        /// Facilitates details of how new records are imported from external objects.
        /// </summary>
        /// <typeparam name="T">Any kind of objects that will be imported to oneClick project</typeparam>
        /// <param name="rule">Object that specify the import rule to execute</param>
        /// <param name="sourceCollectionObjects">Objects collection imported from whatever source (e.g azureaAD, Google Chromebooks)</param>
        /// <returns>Always false; errors are logged</returns>
        public bool Import<T>(IList<T> sourceCollectionObjects, ImportRule rule)
        {
            try
            {
                // A new converter is created for each call because the converter keeps adding
                // columns to its own table.
                _converter = new DataTableConverter();
                DataTable dataStructure = _converter.Convert(sourceCollectionObjects);

                switch (rule.RuleType)
                {
                    case ImportRuleType.PeopleRecords:

                        UserImportRule userRule = (UserImportRule)rule;
                        userRule.ImportRecords(dataStructure);
                        userRule.SetLastRunData();
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return false;
        }

    }
}
