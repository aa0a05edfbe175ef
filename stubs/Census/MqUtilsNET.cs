// Stand-in for the census logging library (MqUtilsNET): each entry is one line on standard error.
using System;

namespace MqUtilsNET
{
    public static class MqEventLog
    {
        public enum EventLogLevel { Informative, Verbose, VerboseDetail }

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Informative) { Write("Information", message); }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Informative) { Write("Warning", message); }

        public static void LogError(string message) { Write("Error", message); }

        public static void LogError(Exception exception) { Write("Error", exception.ToString()); }

        private static void Write(string kind, string message)
        {
            Console.Error.WriteLine(kind + ": " + message.Replace("\r", "").Replace('\n', ' '));
        }
    }
}
