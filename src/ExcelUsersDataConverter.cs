/*
 * Prepares the rows of an imported user table before they are stored. For each row it replaces a
 * location name with the ID of a matching location, optionally creates missing organizations, then
 * hands every column to a UserDataConverter built on the same session and rule. Location and
 * organization cells are rewritten in place in the DataTable, so the per-column conversion sees
 * the replaced values. Any exception stops the whole pass and is logged. ConvertAll then returns
 * false, and the rows processed so far stay changed.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    class ExcelUsersDataConverter : ExcelDataConverter
    {
        /// <summary>
        /// Returns true when every row was processed, including when records is null. Returns false
        /// after logging if anything throws, including the organization step, which rethrows.
        /// </summary>
        public bool ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            bool converted = false;
            try
            {
                UserDataConverter userDataConverter = new UserDataConverter(session);
                userDataConverter.ImportRule = rule;
                // Read once before the loop and passed to the second location lookup for each row.
                Field locationField = session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                if (records != null)
                {
                    foreach (DataRow rec in records.Rows)
                    {

                        MappedField locFld = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID)
                            .FirstOrDefault();
                        if (locFld != null)
                        {
                            MqEventLog.LogInformation(
                                                              "ExcelUserDataConverter.ConvertAll Before convert, loc value = " +
                                                              MqCenUtils.IfNull(rec[locFld.ExternalFieldName])
                                                              );
                            string locName = MqCenUtils.IfNull(rec[locFld.ExternalFieldName]);
                            if (locName != "")
                            {

                                VNLocationCollection locs = session.Locations;

                                MqEventLog.LogInformation("Looking by name for " + locName);
                                // The lookup logged as a search by name runs first. The second
                                // lookup, logged as a search by alias, runs only when the first
                                // finds nothing.
                                VNLocation loc = locs.FirstWithAnyKey(locName);
                                if (loc == null)
                                {
                                    MqEventLog.LogInformation("Looking by alias for " + locName);
                                    loc = locs.FindMatchOrCreateInLevel(locName, null, locationField, false);
                                }

                                // When neither lookup yields a location, the cell keeps its name,
                                // so a value such as "North Site" is written back unchanged. When
                                // one is found, the cell becomes that location's ID as text.
                                if (loc != null)
                                {
                                    locName = loc.ID.ToString();
                                }

                            }

                            rec[locFld.ExternalFieldName] = locName;
                            MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll, After convert, loc value = " + 
                                MqCenUtils.IfNull(rec[locFld.ExternalFieldName]));
                        }

                        MappedField orgFld = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Organization.ID)
                            .FirstOrDefault();
                        if (orgFld != null)
                        {
                            ConvertRecordField_Organization(rec, orgFld, rule, session);
                        }

                        MappedDataRow mRec = new MappedDataRow(rule.MappedFields, rec);
                        foreach (DataColumn col in records.Columns)
                        {
                            //This LINQ below wants: A mapped field with the same External Field name as the column we are evaluating and do the conversion (if others passed).
                            MappedField fld = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            // fld is null for a column whose caption matches no mapped field name,
                            // ignoring case, and the converter is still called for that column.
                            userDataConverter.ConvertMappedDataRowColumn(col, mRec, fld);
                        }
                    }

                }
                converted = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return converted;
        }
        private void ConvertRecordField_Organization(DataRow record, MappedField mappedField, ImportRule rule, MqCensusSessionCore session)
        {
            try
            {
                // Nothing is touched unless the mapping allows creating missing choice values.
                if (mappedField != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string val = MqCenUtils.IfNull(record[mappedField.ExternalFieldName]);
                    if (val != "")
                    {
                        OrganizationCollection orgs = new OrganizationCollection(session);
                        // An unknown name is created as a new organization, and the cell is
                        // replaced by the text of the value Create returns. A known name is
                        // written back as it was read.
                        if (!orgs.Exists(val))
                        {
                            UserAccountBase newOrg = new UserAccountBase();
                            newOrg.Name = val;
                            val = orgs.Create(newOrg).ToString();
                        }
                    }
                    record[mappedField.ExternalFieldName] = val;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Rethrown so that ConvertAll's handler ends the pass and reports failure.
                throw;
            }
        }
    }
}
