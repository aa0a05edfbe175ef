/*
 * Turns a list of objects into a DataTable with a string tSID column and one string column per
 * public property of the first item, then one row per item. Convert defines the columns through
 * SetDataStructure and fills each row with DataRow_LoadPropertyValues. That method sorts values by
 * runtime type in the same way as the ADO converter, but applies no character filtering and no
 * special conditions. The table is held in a field and returned, so one instance builds one table.
 */
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static RecordImporter.Enums;
using MqCenCore;
namespace RecordImporter
{
    public partial class DataTableConverter
    {
        private XMLConverterSpecialCondition _xMLConverterSpecialCondition;
        private VNProject _VNProject;
        /// <summary>
        /// Created by every constructor and filled by Convert; the caller receives this same table
        /// object.
        /// </summary>
        private DataTable _dataStructure;
        private const string FieldExternalID = "tSID";
        public DataTableConverter()
        {
            _dataStructure = new DataTable();
        }
        public DataTableConverter(XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
            _dataStructure = new DataTable();
        }

        public DataTableConverter(VNProject project, XMLConverterSpecialCondition xMLConverterSpecialCondition)
        {
            _VNProject = project;
            _xMLConverterSpecialCondition = xMLConverterSpecialCondition;
            _dataStructure = new DataTable();
        }

        /// <summary>
        /// Precondition: a non-empty list. Any exception is logged and the table is returned as far
        /// as it got, for example from an empty list or from a duplicate column on a second call to
        /// the same instance. An empty list therefore yields a table with no columns.
        /// </summary>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects)
        {
            try
            {
                PropertyInfo[] props = sourceCollectionObjects[0].GetType().GetProperties();

                props = SetDataStructure(_dataStructure, props);

                foreach (T item in sourceCollectionObjects)
                {
                    DataRow newRow = _dataStructure.NewRow();

                    DataRow_LoadPropertyValues(newRow, props, item);

                    // A row is added only after all its values are set, so a failure mid-list
                    // leaves only the earlier rows in the returned table.
                    _dataStructure.Rows.Add(newRow);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return _dataStructure;
        }

        private PropertyValueType GetValueType(object value)
        {
            if (this.IsList(value))
                return PropertyValueType.CollectionType;
            else
             if (value.GetType() == typeof(DateTime))
                return PropertyValueType.DateTimeType;
            else if (value.GetType() == typeof(int))
                return PropertyValueType.IntegerType;
            else
            if (value.GetType() == typeof(string))
                return PropertyValueType.StringType;
            else
                return PropertyValueType.Unknown;
        }

        /// <summary>
        /// Null values become an empty string. Unknown types such as bool or long, and the tSID
        /// column, stay DBNull. Strings are copied without the character filtering the ADO
        /// converter applies.
        /// </summary>
        private void DataRow_LoadPropertyValues(DataRow row, PropertyInfo[] props, object obj)
        {
            foreach (var prop in props)
            {
                if (FieldExists(row, prop.Name))
                {
                    var propertyValue = prop.GetValue(obj);

                    if (propertyValue != null)
                    {
                        switch (GetValueType(propertyValue))
                        {
                            case PropertyValueType.CollectionType:
                                ManageCollectionTypes(row, obj, prop, propertyValue);

                                break;
                            case PropertyValueType.DateTimeType:
                                // Stored as short date text in the current culture, dropping the
                                // time of day.
                                row[prop.Name] = ((DateTime)propertyValue).ToShortDateString(); 
                                break;
                            case PropertyValueType.IntegerType:
                                row[prop.Name] = propertyValue;
                                break;
                            case PropertyValueType.StringType:
                                row[prop.Name] = propertyValue.ToString();
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        if (FieldExists(row, prop.Name))
                        {
                            row[prop.Name] = string.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the ADO version: only a string first element is written, and an empty list
        /// writes nothing.
        /// </summary>
        private void ManageCollectionTypes(DataRow row, object obj, PropertyInfo property, object value)
        {
            string valueString = string.Empty;
            if (((IList)value).Count > 0)
            {
                object firstElement = ((IEnumerable)property.GetValue(obj)).Cast<object>().FirstOrDefault();

                if (TryCast(firstElement, out valueString))
                {
                    if (FieldExists(row, property.Name))
                    {
                        row[property.Name] = firstElement.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the column lookup is treated as the column being missing.
        /// </summary>
        private bool FieldExists(DataRow row, string fieldName)
        {
            bool exists = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    exists = true;
                }
            }
            catch (Exception ex)
            {
                exists = false;
            }
            return exists;
        }
        /// <summary>
        /// Adds tSID first, then a string column for every property, with no Graph-users filtering.
        /// The array is returned unchanged. A property named tSID, or a second call on the same
        /// table, throws on the duplicate column name.
        /// </summary>
        private PropertyInfo[] SetDataStructure(DataTable dataTable, PropertyInfo[] props)
        {
            DataColumn column = new DataColumn(FieldExternalID);
            column.DataType = typeof(string);
            dataTable.Columns.Add(column);

            foreach (var item in props)
            {
                column = new DataColumn(item.Name);
                column.DataType = typeof(string);
                dataTable.Columns.Add(column);

            }

            return props;
        }

        /// <summary>
        /// Arrays also count as collections, since they implement IList.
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
        /// A null obj fails the is check and gives false.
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
