// The example caller: does a host's part for each job, on the census named by CENSUS_LOGON_FILE.
//   azure            imports the due Azure AD rules (MSGraphImporter.GetAzureUsers)
//   xml <folder>     exports Graph users and Chromebooks as XML recordsets (Converter.ConvertToVNXML)
//   tool <ruleID>    starts the XML import tool for a rule and waits for it (XMLImportToolManager.Run)
using Microsoft.Graph.Models;
using MqCenCore;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.IO;
using XMLImporter;
using static RecordImporter.Enums;

namespace RecordImporter.Example
{
    /// <summary>The shape of the devices that a caller passes in.</summary>
    public class Chromebook
    {
        public string DeviceId { get; set; }
        public string SerialNumber { get; set; }
        public string AnnotatedLocation { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Exit codes: 0 when the job ran, 1 when the census session for the XML export could not
        /// be opened, and 2 for a missing or unknown job or a missing argument. An exception thrown
        /// by a job is not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "azure":
                    // AsyncContext.Run drives the async import on a single-threaded context and
                    // blocks until it finishes, so Main can stay synchronous.
                    AsyncContext.Run(() => new MSGraphImporter().GetAzureUsers());
                    return 0;
                // "xml" or "tool" without a second argument skips its case and falls through to
                // the usage message.
                case "xml" when args.Length > 1:
                    // One trailing separator is trimmed and one is added back, so "out" and "out/"
                    // both become "out/" before the file names are appended.
                    return ExportXml(Path.TrimEndingDirectorySeparator(args[1]) + Path.DirectorySeparatorChar);
                case "tool" when args.Length > 1:
                    // Wait blocks until the tool run ends, and a failure surfaces as an
                    // AggregateException.
                    new XMLImportToolManager().Run(args[1]).Wait();
                    return 0;
            }
            Console.Error.WriteLine("usage: RecordImporter.Example azure | xml <folder> | tool <ruleID>");
            return 2;
        }

        private static int ExportXml(string folder)
        {
            MqCensusSessionCore census = new MqCensusSessionCore();
            // The logon file named by CENSUS_LOGON_FILE supplies the user and the census session
            // file that the trusted session opens.
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!census.OpenTrustedSession(logon.User, logon.CenSessionFile, "YOUR_TRUSTED_SESSION_PASSWORD"))
            {
                Console.Error.WriteLine("The census session could not be opened: " + logon.CenSessionFile);
                return 1;
            }

            var users = new List<User>
            {
                new User { Id = "7c0e-41d2-9a01", DisplayName = "Eva Stone", GivenName = "Eva", Surname = "Stone", Mail = "eva.stone@contoso.test",
                    UserPrincipalName = "eva.stone@contoso.test", JobTitle = "Teacher", City = "Lisbon" },
                new User { Id = "7c0e-41d2-9a02", DisplayName = "Tom Hale", GivenName = "Tom", Surname = "Hale", Mail = "tom.hale@contoso.test",
                    UserPrincipalName = "tom.hale@contoso.test", MobilePhone = "+1 555 0100" }
            };
            // The Graph users are converted without a census project. The Chromebooks below are
            // converted with the users project. Both files are written to the same folder.
            new Converter(XMLConverterSpecialCondition.ForMicrosoftGraphUsers).ConvertToVNXML(folder, "AzureUsers.xml", users);

            var chromebooks = new List<Chromebook>
            {
                new Chromebook { DeviceId = "cb-0001", SerialNumber = "5CD1234ABC", AnnotatedLocation = "Library" },
                new Chromebook { DeviceId = "cb-0002", SerialNumber = "5CD1234ABD", AnnotatedLocation = "Room 101" },
                new Chromebook { DeviceId = "cb-0003", SerialNumber = "5CD1234ABE", AnnotatedLocation = "Attic" }
            };
            new Converter(census.Projects.GetUsersProject(), XMLConverterSpecialCondition.ForChromebooks).ConvertToVNXML(folder, "Chromebooks.xml", chromebooks);

            // Reached only after both exports return.
            census.CloseSession();
            return 0;
        }
    }
}
