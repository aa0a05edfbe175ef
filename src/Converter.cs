/*
 * Builds an ADO XML file from a list of objects. It makes one text field per public property of
 * the first item, narrowed to a fixed name list in Graph-users mode, plus a tSID field, then
 * writes one record per item. ConvertToVNXML drives the work: SetFieldsTable defines the fields
 * and returns the properties to read, and CopyValuesToRS writes each value according to its
 * runtime type. The special-condition mode chosen at construction can then overwrite tSID or a
 * location field. The mode and the optional project are the only shared state, and the Chromebook
 * location lookup needs the project that only the two-argument constructor sets.
 */
using ADODB;
using MqCenCore;
using MqCenUtilsNET;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using static RecordImporter.Enums;

namespace RecordImporter
{
    public partial class Converter
    {
        /// <summary>
        /// Runtime categories that decide how CopyValuesToRS writes a value; anything that is not a
        /// list, DateTime, int or string falls to Unknown and is not written.
        /// </summary>
        private enum DataType
        {
            IntegerType,
            StringType,
            CollectionType,
            DateTimeType,
            Unknown
        }

        private XMLConverterSpecialCondition _xMLConverterSpecialCondition;
        private VNProject _VNProject;
        /// <summary>
        /// Appended first to every recordset; the special-condition handlers copy a source
        /// identifier into it, and in None mode it stays unset unless a property shares its name.
        /// </summary>
        private const string FieldExternalID = "tSID";
        private string AzureADXmlPath = ConfigurationManager.AppSettings["AzureADXmlPath"];

        /// <summary>
        /// Property names kept in Graph-users mode; matching is exact and case-sensitive, so a
        /// property must be spelled exactly as listed to get a field.
        /// </summary>
        private List<string> _azureADFieldNames = new List<string> { "DisplayName", "GivenName", "Mail", "Surname", "UserPrincipalName",
            "Id", "JobTitle","MobilePhone" };

        public Converter(XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
        }

        /// <summary>
        /// Sets the Azure settings again with the same values the field initializers gave, and
        /// stores the project that ChromebooksConditions uses to look up location choices.
        /// </summary>
        public Converter(VNProject project, XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            AzureADXmlPath = ConfigurationManager.AppSettings["AzureADXmlPath"];
            _azureADFieldNames = new List<string>{"DisplayName", "GivenName", "Mail", "Surname", "UserPrincipalName",
                "Id", "JobTitle","MobilePhone" };

            _VNProject = project;
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
        }

        /// <summary>
        /// Precondition: a non-empty list whose first item's type defines every field. Any failure
        /// is logged and swallowed, so the caller cannot tell whether a file was written.
        /// </summary>
        public void ConvertToVNXML<T>(string outputfolderPath, string outputFileName, IList<T> sourceCollectionObjects)
        {
            try
            {
                var filePath = outputfolderPath + outputFileName;

                // A disconnected client-side recordset with no connection, so its records live
                // only in memory until Save writes them.
                Recordset recordset = new Recordset();
                recordset.ActiveConnection = null;
                recordset.CursorLocation = CursorLocationEnum.adUseClient;
                recordset.CursorType = CursorTypeEnum.adOpenDynamic;
                recordset.LockType = LockTypeEnum.adLockOptimistic;

                // An empty list throws here; the catch logs it and no file is written.
                PropertyInfo[] props = sourceCollectionObjects[0].GetType().GetProperties();
                // Fields must exist before Open, and props is replaced by the returned set so
                // that, in Graph-users mode, only the kept properties are read later.
                props = SetFieldsTable(recordset, props);

                // Opened only after the fields are appended, because AddNew below needs an open
                // recordset.
                recordset.Open(outputFileName, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                
                foreach (var item in sourceCollectionObjects)
                {
                    // Each item gets its own record; Update commits it to the in-memory recordset
                    // before the next AddNew starts another.
                    recordset.AddNew(Type.Missing, Type.Missing);
                    CopyValuesToRS(recordset, props, item);
                    recordset.Update(Type.Missing, Type.Missing);
                }

                // The folder is created only here, just before Save, so all conversion work runs
                // even when the folder does not exist yet.
                bool exist = Directory.Exists(outputfolderPath);
                if (!exist)
                {
                    Directory.CreateDirectory(outputfolderPath);
                }

                recordset.Save(filePath, PersistFormatEnum.adPersistXML);
                MqEventLog.LogWarning("outputFileName:" + outputFileName);
            }
            catch (Exception ex)
            {
                // Every failure, including an empty list or a save error, ends here and is only
                // logged; the method still returns normally.
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Tests for a list first, so a List&lt;string&gt; is CollectionType. The type comparisons
        /// are exact, so long or bool give Unknown. The value must be non-null, which
        /// CopyValuesToRS checks before calling.
        /// </summary>
        private DataType GetValueType(object value)
        {
            if (this.IsList(value))
                return DataType.CollectionType;
            else
            if (value.GetType() == typeof(DateTime))
                return DataType.DateTimeType;
            else
            if (value.GetType() == typeof(int))
                return DataType.IntegerType;
            else
            if (value.GetType() == typeof(string))
                return DataType.StringType;
            else
                return DataType.Unknown;
        }

        /// <summary>
        /// Writes one item's values into the record AddNew just created. Only properties with a
        /// matching field are copied, and null becomes an empty string. Unknown types leave the
        /// field as AddNew created it. Strings are filtered through RemoveSpecialCharacters, but
        /// integers and collection elements are written unfiltered.
        /// </summary>
        private void CopyValuesToRS(Recordset recordset, PropertyInfo[] props, object obj)
        {
            foreach (var prop in props)
            {
                if (MqCenUtils.FieldExistsInRec(recordset, prop.Name))
                {
                    var propertyValue = prop.GetValue(obj);

                    if (propertyValue != null)
                    {
                        switch (GetValueType(propertyValue))
                        {
                            case DataType.CollectionType:
                                ManageCollectionTypes(recordset, obj, prop, propertyValue);                            

                                break;
                            case DataType.DateTimeType:
                                // Keeps the date only, in the current culture's short date format;
                                // the time of day is dropped.
                                recordset.Fields[prop.Name].Value = ((DateTime)propertyValue).ToShortDateString();
                                break;
                            case DataType.IntegerType:
                                recordset.Fields[prop.Name].Value = propertyValue;
                                break;
                            case DataType.StringType:
                                recordset.Fields[prop.Name].Value = RemoveSpecialCharacters(propertyValue.ToString());
                                break;
                            default:
                                break;
                        }

                        // Runs after the generic write, so a special condition can overwrite the
                        // same field or add a value to tSID.
                        if (_xMLConverterSpecialCondition != XMLConverterSpecialCondition.None)
                        {
                            CheckSpecialCondition(recordset, prop, propertyValue);
                        }
                    }
                    else
                    {
                        recordset.Fields[prop.Name].Value = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Stores only the first element, and only when it is a string: a list of "alpha","beta"
        /// writes "alpha" unfiltered. An empty list or a non-string first element leaves the field
        /// untouched.
        /// </summary>
        private void ManageCollectionTypes(Recordset recordset, object obj, PropertyInfo property, object value)
        {
            string valueString = string.Empty;

            if (((IList)value).Count > 0)
            {
                object firstElement = ((IEnumerable)property.GetValue(obj)).Cast<object>().FirstOrDefault();

                if (TryCast(firstElement, out valueString))
                {
                    if (MqCenUtils.FieldExistsInRec(recordset, property.Name))
                    {
                        recordset.Fields[property.Name].Value = firstElement.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Appends tSID, then one 255-character text field per property, so every value is stored
        /// as text. In Graph-users mode only properties named in _azureADFieldNames get fields and
        /// the returned array is narrowed to match; in every other mode the input array is returned
        /// unchanged.
        /// </summary>
        private PropertyInfo[] SetFieldsTable(Recordset recordset, PropertyInfo[] props)
        {
            List<PropertyInfo> propTemp = new List<PropertyInfo>();

            recordset.Fields.Append(FieldExternalID, DataTypeEnum.adVarChar, 255, FieldAttributeEnum.adFldUnspecified, Type.Missing);

            if (_xMLConverterSpecialCondition == XMLConverterSpecialCondition.ForMicrosoftGraphUsers)
            {
                foreach (var item in props)
                {
                    if (_azureADFieldNames.Contains(item.Name))
                    {
                        recordset.Fields.Append(item.Name, DataTypeEnum.adVarChar, 255, FieldAttributeEnum.adFldUnspecified, Type.Missing);
                        propTemp.Add(item);
                    }
                }

                props = propTemp.ToArray();
            }            
            else
            {
                foreach (var item in props)
                {
                    recordset.Fields.Append(item.Name, DataTypeEnum.adVarChar, 255, FieldAttributeEnum.adFldUnspecified, Type.Missing);
                }
            }

            return props;
        }

        /// <summary>
        /// Any IList counts as a collection, including arrays, since they implement IList.
        /// </summary>
        private bool IsList(object value)
        {
            return value is IList || IsGenericList(value);
        }

        private bool IsGenericList(object value)
        {
            Type type = value.GetType();
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// Dispatches on the mode set at construction; any mode other than the two handled here
        /// does nothing.
        /// </summary>
        private void CheckSpecialCondition(Recordset recordset, PropertyInfo property, object value)
        {
            switch (_xMLConverterSpecialCondition)
            {
                case XMLConverterSpecialCondition.ForChromebooks:
                    ChromebooksConditions(recordset, property, value);
                    break;
                case XMLConverterSpecialCondition.ForMicrosoftGraphUsers:
                    MicrosoftGraphUsersConditions(recordset, property, value);
                    break;
            }
        }

        /// <summary>
        /// Copies the filtered Graph Id into tSID so each record carries the directory identifier;
        /// any other property name has no effect here.
        /// </summary>
        private void MicrosoftGraphUsersConditions(Recordset recordset, PropertyInfo property, object value)
        {
            switch (property.Name)
            {
                case "Id":
                    recordset.Fields[FieldExternalID].Value = RemoveSpecialCharacters(value.ToString());
                    break;
                case "userPrincipalName":
                    break;
            }
        }

        /// <summary>
        /// DeviceId goes to tSID. AnnotatedLocation is looked up against the Short_Name of the
        /// choices on the project's Location field and replaced by the matching choice's ID, or by
        /// 0 when nothing matches. For example, "Room 12-B" is first filtered to "Room 12B" before
        /// the lookup.
        /// </summary>
        private void ChromebooksConditions(Recordset recordset, PropertyInfo property, object value)
        {
            switch (property.Name)
            {
                case "DeviceId":
                    recordset.Fields[FieldExternalID].Value = RemoveSpecialCharacters(value.ToString());
                    break;
                case "AnnotatedLocation":
                    string location = RemoveSpecialCharacters(value.ToString());

                    MqEventLog.LogWarning("Find Match for AnnotatedLocation: " + location, MqEventLog.EventLogLevel.VerboseDetail);

                    // An empty filtered location skips the lookup, leaving the empty text the
                    // generic string write already stored.
                    if (!string.IsNullOrEmpty(location))
                    {
                        VNDBUtils.Field fld = _VNProject.Fields.GetField("Location");
                        VNDBUtils.ChoiceValue cv = null;
                        // Without a Location field on the project, cv stays null and the field
                        // gets 0.
                        if (fld != null)
                            cv = (VNDBUtils.ChoiceValue)fld.GetChoiceList().MatchValue("Short_Name", location).ToList().FirstOrDefault();

                        if (cv != null)
                        {
                            recordset.Fields["AnnotatedLocation"].Value = cv.ID;
                        }
                        else
                        {
                            recordset.Fields["AnnotatedLocation"].Value = 0;
                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.', '_', space and '@', and drops everything else,
        /// including accented letters, hyphens and apostrophes; "O'Neil-Smith" becomes
        /// "ONeilSmith". A null input throws on the foreach.
        /// </summary>
        private string RemoveSpecialCharacters(string str)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_' || c == ' ' || c == '@')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Type test that never throws; a null obj fails the is check and returns false with result
        /// set to default.
        /// </summary>
        private static bool TryCast<T>(object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }

            result = default(T);
            return false;
        }
    }
}
