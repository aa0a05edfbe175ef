// Stand-in for the census utilities (MqCenUtilsNET): null-safe conversions of stored values, and the
// encoding that keeps ';' and '=' inside a value of a "FieldID=Value;..." string.
using ADODB;
using System;
using System.Globalization;

namespace MqCenUtilsNET
{
    public static class MqCenUtils
    {
        public static string IfNull(object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        public static int IfNullL(object value) { return IfNullL(value, 0); }

        public static int IfNullL(object value, int defaultValue)
        {
            return int.TryParse(IfNull(value), out int number) ? number : defaultValue;
        }

        /// <summary>DateTime.MinValue for a null.</summary>
        public static DateTime IfNullDate(object value)
        {
            string text = IfNull(value);
            return text.Length == 0 ? DateTime.MinValue : DateTime.Parse(text, CultureInfo.CurrentCulture);
        }

        public static bool FieldExistsInRec(Recordset recordset, string name)
        {
            return recordset.Fields.Exists(name);
        }
    }

    public class VNString
    {
        public static string PropStringEncode(string value)
        {
            return value.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        }

        public static string PropStringDecode(string value)
        {
            return value.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");
        }
    }
}
