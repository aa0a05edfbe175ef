/*
 * Checks four things: the people-record rules stored in the test census load with their field
 * mappings, default values and groups; a rule decides when it is due; and importing objects under
 * a rule both adds and updates Users rows. Every test builds its own TestCensus, so rows written
 * by one import never reach another test.
 */
using static RecordImporter.Enums;

namespace RecordImporter.Tests
{
    /// <summary>The rules in the census, and importing objects under one.</summary>
    public class ImportRuleTests
    {
        /// <summary>
        /// Id, DisplayName, Mail and JobTitle match the external names in the first rule's
        /// mappings; Grades matches none of them.
        /// </summary>
        private class Person
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Mail { get; set; }
            public string JobTitle { get; set; }
            public List<int> Grades { get; set; } = new List<int> { 7 };
        }

        private static List<UserImportRule> LoadRules(TestCensus census)
        {
            // Loads only rules of the people-records type whose source is the Azure directory,
            // read through the census session.
            return new ImportRuleCollection().Load<UserImportRule>(ImportRuleType.PeopleRecords, RuleSourceType.AzureActiveDirectory, census.Session);
        }

        private static void Import(TestCensus census, UserImportRule rule, params Person[] people)
        {
            // The importer writes into the users project of the same session the test later
            // queries.
            new RecordImporterManager(census.Session.Projects.GetUsersProject()).Import(people.ToList(), rule);
        }

        [Fact]
        public void Load_ReturnsTheAzureRulesWithMappingsDefaultValuesAndNamedGroups()
        {
            using var census = new TestCensus();

            List<UserImportRule> rules = LoadRules(census);

            Assert.Equal(new[] { 1, 2 }, rules.Select(r => r.RuleID));
            UserImportRule rule = rules[0];
            // Each mapping pairs an external property name with an internal field id; for example,
            // Id goes to field 11.
            Assert.Equal(new[] { "Id>11", "DisplayName>12", "Mail>13", "JobTitle>14" }, rule.MappedFields.Select(f => f.ExternalFieldName + ">" + f.FieldID));
            // A default with an empty condition field applies to every record. The second default
            // applies only where JobTitle equals Librarian.
            Assert.Equal(new[] { "15=Active if =", "17=1 if JobTitle=Librarian" },
                rule.DefaultValues.Select(d => d.FieldID + "=" + d.DefaultValue + " if " + d.ConditionField + "=" + d.ConditionValue));
            // The second group's external name contains an apostrophe, which must come through the
            // load unchanged.
            Assert.Equal(new[] { "1 Teachers: Teachers", "2 Office Staff: O'Brien Office" },
                rule.UserGroups.Select(g => g.InternalID + " " + g.InternalName + ": " + g.ExternalName));
            // The service address is formed by appending the tenant id directly to the instance
            // value.
            Assert.Equal("http://127.0.0.1:5480/contoso-tenant importer-client", rule.ADInstance + rule.TenantID + " " + rule.ClientID);
        }

        [Fact]
        public void ShouldExecute_PicksEnabledRulesNeverRunOrPastTheirInterval()
        {
            using var census = new TestCensus();
            List<UserImportRule> rules = LoadRules(census);
            UserImportRule rule = rules[0];

            // The second rule never qualifies, while the first, never having run, qualifies at
            // once.
            Assert.False(rules[1].ShouldExecute());
            Assert.True(rule.ShouldExecute());
            // The 23- and 25-hour cases bound the first rule's interval between those two values.
            rule.LastRun = DateTime.Now.AddHours(-23);
            Assert.False(rule.ShouldExecute());
            rule.LastRun = DateTime.Now.AddHours(-25);
            Assert.True(rule.ShouldExecute());
        }

        [Fact]
        public void Import_AddsNewUsersAndSynchronizesExistingOnes_AsTheRuleAllows()
        {
            using var census = new TestCensus();

            Import(census, LoadRules(census)[0],
                new Person { Id = "a1f3c2d4-0001", DisplayName = "Ana Ruiz", Mail = "ana@contoso.test", JobTitle = "Head; Grade=7" },
                new Person { Id = "new-1", DisplayName = "Ben Cole", Mail = "ben@contoso.test", JobTitle = "Librarian" });

            // The existing user's row is updated in place and keeps 2 in its last column, while
            // the new Librarian gets 1. Both rows get Active from the unconditional default, and a
            // job title containing ';' and '=' is stored verbatim.
            var imported = new object[]
            {
                "a1f3c2d4-0001|Ana Ruiz|ana@contoso.test|Head; Grade=7|Active|1|2",
                "new-1|Ben Cole|ben@contoso.test|Librarian|Active|1|1"
            };
            Assert.Equal(imported, census.Users());
            // One record added plus one synchronized gives two imported, all counted on the
            // employee row with nID 1.
            Assert.Equal("1|1|2", census.Scalar("SELECT TotalAdded || '|' || TotalSynchronized || '|' || TotalImported FROM MC_EMPLOYEES WHERE nID = 1"));

            // A freshly loaded rule with AddNew and Synch both zero must leave the existing user
            // untouched and skip the unknown one, so the rows stay exactly as before.
            UserImportRule frozen = LoadRules(census)[0];
            frozen.AddNew = 0;
            frozen.Synch = 0;
            Import(census, frozen,
                new Person { Id = "a1f3c2d4-0001", DisplayName = "Changed", Mail = "changed@contoso.test", JobTitle = "Changed" },
                new Person { Id = "new-2", DisplayName = "Cara Ng", Mail = "cara@contoso.test", JobTitle = "Clerk" });

            Assert.Equal(imported, census.Users());
        }
    }
}
