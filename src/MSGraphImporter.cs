/*
 * Imports directory group members into the users project. GetAzureUsers opens a trusted session
 * and loads the people-record rules for the Azure source, keeping only those whose ShouldExecute
 * is true. For each rule it builds a Graph client from the rule's credentials, finds each mapped
 * group by display name and fetches its members. It then hands each member list, together with the
 * rule, to RecordImporterManager.Import. The session is closed at the end whether or not an error
 * was logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Configuration;
using System.Net.Http.Headers;
using System.Net.Http;
using static RecordImporter.Enums;
using Newtonsoft.Json;
using RecordImporter.Models;
using MqCenCore;

namespace RecordImporter
{
    public class MSGraphImporter
    {
        ImportRuleCollection _ruleCollection;

        public MSGraphImporter()
        {
            _ruleCollection = new ImportRuleCollection();

        }

        /// <summary>
        /// Declared async void, so callers cannot await it or observe its completion; exceptions
        /// from the awaited Graph calls land in the catch below and are only logged.
        /// </summary>
        public async void GetAzureUsers()
        {
            MqCenCore.MqCensusSessionCore census = new MqCenCore.MqCensusSessionCore();
            try
            {
                MqCenCore.VNLogonInfoFile logon = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (census.OpenTrustedSession(logon.User, logon.CenSessionFile, "YOUR_TRUSTED_SESSION_PASSWORD"))
                {
                    //--Cargar todas las reglas disponibles para usuarios de azure
                    List<UserImportRule> importRules = _ruleCollection.Load<UserImportRule>(ImportRuleType.PeopleRecords, RuleSourceType.AzureActiveDirectory, census);
                    // Rules that are not due according to ShouldExecute are dropped before any
                    // Graph call is made.
                    importRules = importRules.Where(r => r.ShouldExecute()).ToList();

                    if (importRules.Count > 0)
                    {
                        MqUtilsNET.MqEventLog.LogInformation("MSGraphImporter.GetAzureUsers. Executing # rules: " + importRules.Count, MqUtilsNET.MqEventLog.EventLogLevel.VerboseDetail);

                        VNProject projectImportTo = census.Projects.GetUsersProject();

                        foreach (UserImportRule userImportRule in importRules)
                        {
                            AzureAuthenticationProvider authenticationProvider = new AzureAuthenticationProvider(userImportRule.ClientID, userImportRule.SecretKey, userImportRule.ADInstance, userImportRule.TenantID);
                            // A new client is built per rule, since each rule carries its own
                            // tenant and credentials; the base URL comes from the application
                            // settings.
                            GraphServiceClient graphClient = new GraphServiceClient(authenticationProvider, ConfigurationManager.AppSettings["GraphBaseUrl"]);

                            ///https://docs.microsoft.com/en-us/graph/query-parameters
                            GroupCollectionResponse groups;

                            MqUtilsNET.MqEventLog.LogInformation("GraphServiceClient was created. Interval in hours = " + userImportRule.IntervalInHours + " Dif time = "
                                + DateTime.Now.Subtract(userImportRule.LastRun).TotalMinutes + " LastRun = " + userImportRule.LastRun + "\nGroup count " + userImportRule.UserGroups.Count + " from Rule = " + userImportRule.RuleID, MqEventLog.EventLogLevel.VerboseDetail);

                            //--get data from groups
                            foreach (MappedUserGroup userGroup in userImportRule.UserGroups)
                            {
                                MqUtilsNET.MqEventLog.LogInformation("GetAzureUsers: Getting  group = " + userGroup.ExternalName, MqEventLog.EventLogLevel.VerboseDetail);
                                // Narrows the rule's group list to the current group so Import
                                // sees only this mapping. The foreach keeps its enumerator on the
                                // original list, so every group is still visited, but after the
                                // loop the rule holds only the last group.
                                userImportRule.UserGroups = new List<MappedUserGroup>();
                                userImportRule.UserGroups.Add(userGroup);
                                // Single quotes are doubled for the filter, so Ops' Team becomes
                                // 'Ops'' Team', and a null name filters on an empty string.
                                // Several groups can share a display name, and each one is
                                // imported separately.
                                groups = await graphClient.Groups.GetAsync(r => r.QueryParameters.Filter = "displayName eq '" + (userGroup.ExternalName ?? string.Empty).Replace("'", "''") + "'");

                                foreach (var group in groups.Value)
                                {
                                    MqUtilsNET.MqEventLog.LogInformation("GetAzureUsers: Getting Users from group " + userGroup.ExternalName, MqEventLog.EventLogLevel.VerboseDetail);
                                    var groupMembers = await graphClient.Groups[group.Id].Members
                                        .GetAsync();

                                    RecordImporterManager converter = new RecordImporterManager(projectImportTo);
                                    // Set to this group's member count, replacing the count from
                                    // any earlier group in the same rule.
                                    userImportRule.TotalToImport = groupMembers.Value.Count;
                                    converter.Import<DirectoryObject>(groupMembers.Value, userImportRule);
                                }
                            }
                        }
                    }
                    else
                    {
                        MqUtilsNET.MqEventLog.LogInformation("GetAzureUsers: there are no import rules to execute");
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError("GetAzureUsers: " + ex);
            }
            // Reached after both success and a logged failure, since the catch does not rethrow.
            census.CloseSession();
        }
    }
}
