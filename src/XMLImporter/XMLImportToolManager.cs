/*
 * Launches an external command-line tool from a fixed install folder with a rule ID. It waits for
 * the tool to exit on a thread-pool thread, so the caller's await completes only when the tool
 * ends. A failure to start is logged by its message and not rethrown.
 */
using MqUtilsNET;
using System.Diagnostics;
using System.Threading.Tasks;
using System;

/// <summary>
/// The main purpose of this class is facilitating running xmlImporter's tool.
/// </summary>
namespace XMLImporter
{
    public class XMLImportToolManager
    {
        private const string _path = @"C:\Program Files (x86)\Vector\ConnectTools\";
        private const string _fileName = "MqAccounts.exe";

        public async Task Run(string ruleID)
        {
            try
            {
                await Task.Run(() =>
                {
                    var startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = false;
                    startInfo.UseShellExecute = false;
                    startInfo.FileName = _path + _fileName;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // The rule ID is appended unquoted, so a value containing spaces reaches the
                    // tool as several arguments.
                    startInfo.Arguments = "/RuleID " + ruleID;

                    using (Process exeProcess = Process.Start(startInfo))
                    {
                        exeProcess.WaitForExit();
                    }
                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex.Message);
            }
        }
    }
}
