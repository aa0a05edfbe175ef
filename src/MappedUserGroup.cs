/*
 * Resolves a group's display name. Once InternalID is set, GetInternalName queries tblGroup in the
 * users project's data store for that nID and stores tName in InternalName. Without a project it
 * leaves InternalName unchanged, and errors are only logged.
 */
using MqCenCore;
using MqCenUtilsNET;
using MqUtilsNET;
using System;

namespace RecordImporter
{
    public partial class MappedUserGroup
    {
        private VNProject _projectUsers;

        public MappedUserGroup(VNProject projectUsers)
        {
            _projectUsers = projectUsers;

        }

        public int InternalID { get; set; }
        public string ExternalName { get; set; }
        public string InternalName { get; set; }

        public void GetInternalName()
        {
            try
            {

                if (_projectUsers != null)
                {
                    var sql = new System.Text.StringBuilder();
                    sql.Append("SELECT [tName] FROM [tblGroup] ");
                    sql.Append(" WHERE nID = " + InternalID);

                    this.InternalName = MqCenUtils.IfNull(_projectUsers.DataStore(VNProject.DataStoreType.DS_PROJECT_DATA).ExecuteScalar(sql.ToString()));

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetInternalName:" + ex);
            }
        }
    }
}
