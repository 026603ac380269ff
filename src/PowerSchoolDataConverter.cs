/*
 * Prepares PowerSchool user rows for import in place. When a school location is given, it adds and
 * fills the column mapped to the user Location field, then passes every column of every row to
 * UserDataConverter along with its mapped field. Any error is logged and stops the remaining rows,
 * leaving the table with whatever was already changed.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Converts PowerSchool user rows before they are imported.
    /// </summary>
    class PowerSchoolDataConverter
    {
        /// <summary>
        /// With a school location, every row gets its ID in the mapped location column. Each mapped
        /// column then goes through UserDataConverter.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserDataConverter userDataConverter = new UserDataConverter(session);
                userDataConverter.ImportRule = rule;
                MappedField locFld = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Location.ID);
                if (records != null)
                {
                    // The column is added only when it is missing and both a location mapping and
                    // a school exist; without either, rows keep their own location values.
                    if (locFld != null && schoolLocation != null && !records.Columns.Contains(locFld.ExternalFieldName))
                    {
                        records.Columns.Add(locFld.ExternalFieldName, typeof(string));
                    }
                    foreach (DataRow rec in records.Rows)
                    {
                        if (locFld != null && schoolLocation != null)
                        {
                            // This overwrites any location the row already had.
                            rec[locFld.ExternalFieldName] = schoolLocation.ID.ToString();
                        }
                        MappedDataRow mRec = new MappedDataRow(rule.MappedFields, rec);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Matching is by caption and ignores case, so a header "First Name"
                            // finds a field mapped as "first name". A column with no match is
                            // passed with a null field.
                            MappedField fld = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            userDataConverter.ConvertMappedDataRowColumn(col, mRec, fld);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
