/*
 * Imports people rows into the census's users project under one import rule. Load reads the rule
 * through the base class, then reads the rule's group mappings from tblImp_UserGroup into
 * UserGroups. ImportRecords matches each row to an existing user by the rule's unique fields. It
 * updates a match or inserts a new user as a "FieldID=Value;..." string, with the first group
 * appended, and adds the outcome to the base class's counters.
 */
using MqCenCore;
using MqCenUtilsNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// An import rule for people records: imports the rows into the census's users project and puts
    /// each user in the rule's group.
    /// </summary>
    public class UserImportRule : ImportRule
    {
        /// <summary>
        /// The users project is taken from the session at construction, so the session must already
        /// be open.
        /// </summary>
        public UserImportRule(MqCensusSessionCore session)
        {
            _session = session;
            _projectTarget = session.Projects.GetUsersProject();
            UserGroups = new List<MappedUserGroup>();
        }

        public List<MappedUserGroup> UserGroups { get; set; }

        public override void Load(DataRow dataRow)
        {
            base.Load(dataRow);
            try
            {
                // The query uses RuleID, so base.Load has to run first.
                DataTable groups = _projectTarget.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA)
                    .ExecuteQuery("SELECT [nGroupID],[tExternalName] FROM [tblImp_UserGroup] WHERE nID = @p0", RuleID).Tables[0];

                foreach (DataRow row in groups.Rows)
                {
                    MappedUserGroup userGroup = new MappedUserGroup(_projectTarget);
                    userGroup.InternalID = MqCenUtils.IfNullL(row["nGroupID"]);
                    userGroup.ExternalName = MqCenUtils.IfNull(row["tExternalName"]);
                    userGroup.GetInternalName();
                    UserGroups.Add(userGroup);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and not thrown, leaving UserGroups with the groups added
                // before it. A second Load appends to the same list.
                MqEventLog.LogError("UserImportRule.Load: " + ex);
            }
        }

        /// <summary>
        /// A row at a time: an existing user is updated when Synch is 1, a new one is inserted with
        /// the default values when AddNew is 1. A row that fails is counted in Errors.
        /// </summary>
        public void ImportRecords(DataTable records)
        {
            // Computed once per call and appended to every updated or inserted row.
            string groupValue = GetGroupValue();
            foreach (DataRow row in records.Rows)
            {
                try
                {
                    // Mapping comes before the lookup, so a row whose values cannot be mapped is
                    // counted in Errors before any query runs.
                    string values = ToStringIDs(row, _projectTarget);
                    int userID = FindUser(row);

                    // An existing user is left alone and not counted when Synch is not 1. A
                    // missing user is skipped when AddNew is not 1.
                    if (userID > 0)
                    {
                        if (Synch == 1)
                        {
                            // With values "3=Lee;5=Clerk" and groupValue "9=2", the update string
                            // is "3=Lee;5=Clerk;9=2". With no group, the string ends in ';'.
                            _projectTarget.MqProject.Record.Update(values + ";" + groupValue, userID);
                            TotalSynchronized = TotalSynchronized + 1;
                        }
                    }
                    else if (AddNew == 1)
                    {
                        // Each default ends in ';', so the defaults can be placed directly in
                        // front of the mapped values.
                        _projectTarget.MqProject.Record.Insert(GetDefaultValues(row) + values + ";" + groupValue);
                        TotalAdded = TotalAdded + 1;
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is counted and logged, and the loop goes on with the next row.
                    Errors = Errors + 1;
                    MqEventLog.LogError("UserImportRule.ImportRecords: " + ex);
                }
            }
        }

        /// <summary>
        /// The nID of the user whose UniqueFields all equal the row's mapped values, or 0.
        /// </summary>
        private int FindUser(DataRow row)
        {
            // "Mail, EmployeeID," gives ["Mail", "EmployeeID"]. Each name must be the
            // InternalFieldName of a mapped field, or First throws and the row is counted in
            // Errors.
            List<string> uniqueFields = UniqueFields.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            object[] values = uniqueFields.Select(f => row[MappedFields.First(m => m.InternalFieldName == f).ExternalFieldName]).ToArray();

            // For the two fields above, the condition is "[Mail] = @p0 AND [EmployeeID] = @p1",
            // with the row's values bound in the same order.
            DataTable found = _projectTarget.Records.GetFieldsWhere("nID", string.Join(" AND ", uniqueFields.Select((f, i) => "[" + f + "] = @p" + i)), values);
            // With several matches the first row's nID is used. A null or non-numeric nID also
            // gives 0, which counts as no user.
            return found.Rows.Count > 0 ? MqCenUtils.IfNullL(found.Rows[0]["nID"]) : 0;
        }

        private string GetDefaultValues(DataRow row)
        {
            string values = string.Empty;
            foreach (DefaultValueField defaultValue in DefaultValues)
            {
                // A default with no condition always applies. Otherwise, the row must have the
                // column and its text must equal ConditionValue exactly. A DBNull cell reads as ""
                // and so matches an empty ConditionValue.
                if (string.IsNullOrEmpty(defaultValue.ConditionField)
                    || (row.Table.Columns.Contains(defaultValue.ConditionField) && row[defaultValue.ConditionField].ToString() == defaultValue.ConditionValue))
                {
                    // The value is encoded so that ';' or '=' inside it cannot split the list.
                    // Field 14 with "Active" gives "14=Active;".
                    values += defaultValue.FieldID + "=" + VNString.PropStringEncode(defaultValue.DefaultValue) + ";";
                }
            }
            return values;
        }

        private string GetGroupValue()
        {
            Field field = _projectTarget.Fields.GetField("nGroupID");
            // Only the first group is used. With field ID 9 and InternalID 2 the result is "9=2".
            // The result is empty when the users project has no nGroupID field or no group is
            // mapped.
            return field != null && UserGroups.Count > 0 ? field.ID + "=" + UserGroups[0].InternalID : string.Empty;
        }
    }
}
