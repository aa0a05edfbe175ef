/*
 * Loads import rules from the employees project. It builds a select list by reflecting over
 * ImportRule's public string constants whose names start with FLD, then fetches the rows whose
 * nImportSrc equals the requested source. For people rules it creates a UserImportRule per row,
 * loads it, fills its default and mapped fields, and casts it to T. The project handle is closed
 * in finally whether or not loading failed.
 */
using MqCenCore;
using MqUtilsNET;
using static RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace RecordImporter
{
    public class ImportRuleCollection
    {


        #region "Private Methods"

        /// <summary>
        /// Returns an empty string if reflection fails, and the failure is logged.
        /// </summary>
        private string GetSelectFieldNamesForQuery()
        {
            var names = string.Empty;

            try
            {
                names = GetFieldNamesFromType(typeof(ImportRule));

            }
            catch (System.Exception excep)
            {
                MqEventLog.LogError("RuleCollection.GetSelectFieldNamesForQuery: " + excep);

            }

            return names;
        }

        /// <summary>
        /// Reads the literal value of a constant field; a constant of any type other than string
        /// contributes an empty string.
        /// </summary>
        private static string GetFieldValue(FieldInfo obj)
        {
            string value = string.Empty;

            if (obj.FieldType == typeof(string))
            {
                value = (string)obj.GetRawConstantValue();
            }
            return value;
        }

        #endregion

        /// <summary>
        /// Only PeopleRecords produces items; the Assets and Locations cases and any other type
        /// return an empty list. If T is not compatible with UserImportRule, the cast throws, and
        /// the exception is logged while the rules added before it are returned.
        /// </summary>
        public List<T> Load<T>(ImportRuleType type, RuleSourceType ruleSource, MqCensusSessionCore session) where T : ImportRule
        {
            List<T> items = new List<T>();
            VNProject project = null;

            try
            {
                ImportRule rule = null;

                string fieldsName = GetSelectFieldNamesForQuery();

                project = session.Projects.Get(VNProject.ProjTemplate.MC_EMPLOYEES);


                var rulesTable = project.Records.GetFieldsWhere(fieldsName, "nImportSrc=" + (int)ruleSource);
                if (rulesTable != null)
                {
                    switch (type)
                    {
                        case ImportRuleType.AssetsRecords:

                            break;

                        case ImportRuleType.LocationsRecords:

                            break;

                        case ImportRuleType.PeopleRecords:

                            MqEventLog.LogInformation("RuleCollection.Load Rules of type Import People: " + rulesTable.Rows.Count, MqEventLog.EventLogLevel.Verbose);

                            foreach (DataRow rl in rulesTable.Rows)
                            {
                                rule = new UserImportRule(session);
                                rule.Load(rl);
                                rule.GetDefaultValueFields();
                                rule.GetMappedFields();
                                items.Add((T)rule);
                                MqEventLog.LogInformation("RuleCollection.Load Added Rule ID = " + rule.RuleID + " of type People", MqEventLog.EventLogLevel.Verbose);
                            }

                            break;
                    }

                }




            }
            catch (Exception exc)
            {
                MqEventLog.LogError("GetRules" + exc);
            }
            finally
            {
                if (project != null)
                    project.Close();
            }
            return items;

        }

        /// <summary>
        /// IsLiteral without IsInitOnly selects const fields, and FlattenHierarchy also includes
        /// public static constants inherited from base types. For example, FLD_ID and FLD_NAME
        /// contribute "nID, tName". The order of GetFields results is not guaranteed.
        /// </summary>
        private string GetFieldNamesFromType(Type type)
        {

            var fieldNames = type.GetFields(BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.FlattenHierarchy)
                    .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.Name.StartsWith("FLD")).Select(x => GetFieldValue(x)).ToList();

            return string.Join(", ", fieldNames.ToArray());



        }
    }
}
