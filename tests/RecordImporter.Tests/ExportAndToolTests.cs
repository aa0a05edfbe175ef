/*
 * Checks two outputs: the recordset XML that Converter writes for a list of objects, and the
 * external tool that XMLImportToolManager starts for a rule. ReadRecordset reduces a written file
 * to sorted field names and flattened rows, so the asserts can compare plain strings. Each test
 * creates and removes its own files.
 */
using Microsoft.Graph.Models;
using System.Xml.Linq;
using XMLImporter;
using static RecordImporter.Enums;

namespace RecordImporter.Tests
{
    /// <summary>The XML recordset export and the XML import tool.</summary>
    public class ExportAndToolTests
    {
        /// <summary>
        /// Only DeviceId and AnnotatedLocation reach the exported row; the Ports list does not
        /// appear in it.
        /// </summary>
        private class Chromebook
        {
            public string DeviceId { get; set; }
            public string AnnotatedLocation { get; set; }
            public List<int> Ports { get; set; } = new List<int> { 1 };
        }

        private static readonly XNamespace Schema = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private static readonly XNamespace Row = "#RowsetSchema";

        /// <summary>
        /// Field names come from the schema's AttributeType elements, sorted ordinally, so "tSID"
        /// lands after "UserPrincipalName" because lowercase letters sort after uppercase. Each row
        /// keeps its attributes in written order as name=value pairs joined by spaces.
        /// </summary>
        private static (string[] Fields, List<string> Rows) ReadRecordset(string path)
        {
            XDocument document = XDocument.Load(path);
            return (document.Descendants(Schema + "AttributeType").Select(a => (string)a.Attribute("name")).Order(StringComparer.Ordinal).ToArray(),
                document.Descendants(Row + "row").Select(r => string.Join(" ", r.Attributes().Select(a => a.Name + "=" + a.Value))).ToList());
        }

        [Fact]
        public void ConvertToVNXML_WritesGraphUsersAndChromebooksAsRecordsets()
        {
            using var census = new TestCensus();
            // The trailing slash lets folder plus file name form a valid path in the reads below.
            string folder = Directory.CreateTempSubdirectory("xml").FullName + "/";

            new Converter(XMLConverterSpecialCondition.ForMicrosoftGraphUsers).ConvertToVNXML(folder, "users.xml",
                new List<User> { new User { Id = "7c0e-41d2", DisplayName = "Eva Stone", Mail = "eva@contoso.test", City = "Lisbon" } });
            new Converter(census.Session.Projects.GetUsersProject(), XMLConverterSpecialCondition.ForChromebooks).ConvertToVNXML(folder, "chromebooks.xml",
                new List<Chromebook> { new Chromebook { DeviceId = "cb-1", AnnotatedLocation = "Library" }, new Chromebook { DeviceId = "cb-2", AnnotatedLocation = "Attic" } });
            new Converter(XMLConverterSpecialCondition.None).ConvertToVNXML(folder, "empty.xml", new List<Chromebook>());

            var users = ReadRecordset(folder + "users.xml");
            Assert.Equal(new[] { "DisplayName", "GivenName", "Id", "JobTitle", "Mail", "MobilePhone", "Surname", "UserPrincipalName", "tSID" }, users.Fields);
            // Hyphens are stripped from the id in both tSID and Id. Properties left null come out
            // as empty attributes, and City is not among the written fields.
            Assert.Equal("tSID=7c0e41d2 DisplayName=Eva Stone GivenName= JobTitle= Mail=eva@contoso.test MobilePhone= Surname= UserPrincipalName= Id=7c0e41d2",
                Assert.Single(users.Rows));
            // The expected AnnotatedLocation values are 1 and 0 rather than the location names
            // given. The hyphen is also gone from each device id.
            Assert.Equal(new[] { "tSID=cb1 DeviceId=cb1 AnnotatedLocation=1", "tSID=cb2 DeviceId=cb2 AnnotatedLocation=0" }, ReadRecordset(folder + "chromebooks.xml").Rows);
            // An empty list writes no file at all.
            Assert.False(File.Exists(folder + "empty.xml"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task Run_StartsTheToolWithTheRuleIdAndWaitsForIt()
        {
            const string tool = @"C:\Program Files (x86)\Vector\ConnectTools\MqAccounts.exe";
            // Removing the tool first means the first Run finds nothing to start, so it must
            // finish without any log being written.
            File.Delete(tool);
            File.Delete("import-tool.log");

            await new XMLImportToolManager().Run("7");
            Assert.False(File.Exists("import-tool.log"));

            // With the script copied into the tool path, the log is expected to hold the argument
            // Run passes: the /RuleID switch followed by the rule id 7.
            File.Copy("MqAccounts.sh", tool);
            await new XMLImportToolManager().Run("7");
            Assert.Equal("/RuleID 7\n", File.ReadAllText("import-tool.log"));
            File.Delete(tool);
        }
    }
}
