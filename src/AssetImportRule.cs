/*
 * Imports asset records into the session's Assets project from three kinds of input: rows of a
 * mapped DataTable, typed external objects read through a converter, and XML files found in an
 * external imports folder. Table rows and converted objects go through the same path: the data is
 * loaded into an AssetBase, matched against existing assets by an ordered list of unique fields
 * limited to the same asset type, and then updated or created as the rule's ImportNewItems setting
 * allows, while counters on the ImportRule track additions, syncs and errors. Paged imports are
 * expected to call BeforeStartImport, then ImportPage and AfterPageImport for each page, and
 * finally AfterFinishImport. Log text collects in the rule's Logger and is written into the rule
 * record by CommitLog. Most methods catch and log their own exceptions, so one failed record does
 * not stop a batch.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using VNDBUtils;

namespace RecordImporter
{
    public partial class AssetImportRule
    {
        /// <summary>
        /// Session used for settings, project lookups and the main data store; it must be set
        /// before LoadUniqueFields runs.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Lines of "id,name,externalID" for each asset created during Import(DataTable); the text
        /// is reset at the start of each call and written to the event log at the end.
        /// </summary>
        private StringBuilder _logAssetsImported;
        /// <summary>
        /// Lines of "id,name,externalID" for each asset updated during Import(DataTable); it
        /// follows the same reset and reporting cycle as the imported log.
        /// </summary>
        private StringBuilder _logAssetsSynced;
        /// <summary>
        /// Highest progress percentage reported so far. It starts at -1, so the first
        /// ShouldUpdateStatus call with a valid estimate reports even at 0%.
        /// </summary>
        private int _importProgressPercentage;
        /// <summary>
        /// Field IDs tried in order when matching an incoming asset; GetExistingAssetID stops at
        /// the first field that finds an asset.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;
        /// <summary>
        /// Assets project resolved once by the constructor; when it is null, Import(DataTable) does
        /// nothing.
        /// </summary>
        private VNProject _projectAssets;

        /// <summary>
        /// Supplies the mapped fields, default values, counters, logger and the rule record that
        /// CommitLog writes to.
        /// </summary>
        public ImportRule ImpRuleDefinition { get; set; }

        public IImportRecordConverter CustomConverter { get; set; }

        public AssetImportRule(MqCenCore.MqCensusSessionCore session, MqCenCore.ImportRule impRuleDefinition)
        {
            // -1 is below any percentage the integer division in ShouldUpdateStatus can produce,
            // so the first progress check always reports.
            this._importProgressPercentage = -1;
            this.ImpRuleDefinition = impRuleDefinition;
            this._session = session;
            // LoadUniqueFields reads _session.Settings, so _session must be assigned above this
            // line.
            _uniqueFieldIDs = LoadUniqueFields();
            _projectAssets = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.Assets_15);

            _logAssetsImported = new StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
        }

        /// <summary>
        /// The order sets matching priority: external ID first, then serial number, then asset tag.
        /// Asset tag is included only when the AssetTagForceUnique setting is not 1.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            var items = new List<int>();
            items.Add(Asset.DtsFields.ExternalID_Excel.ID);
            items.Add(Asset.DtsFields.SerialNumber.ID);
            // Any setting value other than 1, including 0 or an unset value, keeps the asset tag
            // among the matching fields.
            if (_session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.AssetTagForceUnique) != 1)
            {
                items.Add(Asset.DtsFields.AssetTag.ID);
            }
            return items;
        }
        /// <summary>
        /// Import a list of records, each record is a mapped data row to an asset
        /// </summary>
        /// <param name="records"></param>
        public void Import(System.Data.DataTable records)
        {
            try
            {
                // With no Assets project the whole batch is skipped without logging anything.
                if (_projectAssets != null)
                {
                    _session.Projects.Get(VNProject.ProjTemplate.Actions_28);

                    // Defaults are computed once per batch and merged into every row by
                    // SetAssetData.
                    var defValues = ImpRuleDefinition.GetDefaultValues(_projectAssets);

                    // Reset here so the event-log summary covers only the rows of this call.
                    _logAssetsImported = new StringBuilder("Imported Assets:\n");
                    _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
                    foreach (DataRow srcRec in records.Rows)
                    {
                        // The mapped row lets values be read by asset field instead of by source
                        // column name.
                        var assetRecord = new MqCenCore.MappedDataRow(ImpRuleDefinition.MappedFields, srcRec);
                        // ImportAsset catches its own exceptions, so a bad row is logged and the
                        // loop moves on to the next one.
                        ImportAsset(assetRecord, defValues);
                    }
                    MqUtilsNET.MqEventLog.LogInformation("Imported: " + _logAssetsImported.ToString() + "\nSynced: " + _logAssetsSynced.ToString());
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-row work, such as reading the default
                // values; rows already imported stay imported.
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Scans the fixed imports subfolder for XML files and hands each one to the private
        /// overload, oldest creation time first. A maxFiles of 0 means no file limit, and
        /// maxCompPerFile is passed through as the per-file record limit.
        /// </summary>
        public static void ImportFromFile(MqCensusSessionCore session, int maxFiles, int maxCompPerFile)
        {
            try
            {
                if (session != null)
                {
                    string path = Path.Combine(MqUtilsNET.BRAVOVIOInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
                    MqUtilsNET.MqEventLog.LogInformation("Looking for xml files in : " + path);
                    // A missing folder makes GetFiles throw; the catch below logs the error and no
                    // file is processed.
                    var xmlFiles = new DirectoryInfo(path).GetFiles("*.xml").OrderBy(f => f.CreationTime).ToArray();

                    int fileCount = 0;
                    for (int i = 0; i < xmlFiles.Count(); i++)
                    {
                        fileCount++;
                        // fileCount is incremented before the check, so with maxFiles 2 and five
                        // files, files one and two are imported and the remaining three only
                        // advance the counter.
                        if (fileCount <= maxFiles || maxFiles == 0)
                        {
                            ImportFromFile(xmlFiles[i].FullName, xmlFiles[i].CreationTime, session, maxCompPerFile);
                        }
                    }
                }// if there's a session
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Imports chromebooks from a filepath
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileTS"></param>
        /// <param name="session"></param>
        /// <param name="maxCompPerFile"></param>
        private static void ImportFromFile(string filePath, DateTime fileTS, MqCenCore.MqCensusSessionCore session, int maxCompPerFile)
        {
            try
            {
                // Resolved again for each file because this method is static and has no instance
                // state.
                var projectAssets = session.Projects.Get(VNProject.ProjTemplate.Assets_15);
                var profiler = new Profiler(true);
                if (!string.IsNullOrEmpty(filePath))
                {
                    MqUtilsNET.MqEventLog.LogInformation("Importing from file: " + filePath);
                    if (File.Exists(filePath))
                    {
                        List<String> assetIDs = new List<string>();
                        // read the XML file (loops the file and converts it into a recordset).
                        ADODB.Recordset xmlRecordSet = null;
                        // The file is renamed with this suffix once loaded, so later scans for
                        // *.xml no longer pick it up.
                        string newPath1 = filePath + ".processing";

                        // The recordset is built from the original path before the rename, so the
                        // rename does not affect the data read.
                        xmlRecordSet = MqUtilsNET.XML.ADOXMLToRecordset(filePath);
                        File.Move(filePath, newPath1);
                        MqUtilsNET.MqEventLog.LogInformation("Recordset loaded from file: " + filePath);
                        int recCounter = 0;
                        if (xmlRecordSet != null)//if a recordset was loaded.
                        {

                            // read field mapping from data store
                            var sqlStatement = new VNDBUtils.SQLStatementBuilder();
                            sqlStatement.SelectAll("tblFieldMap_ImpRule");
                            sqlStatement.AddEqualCondition("nID", 46);
                            // Loads the field mapping rows for one fixed rule ID from
                            // tblFieldMap_ImpRule; each row pairs an external column name with an
                            // internal field name, table and data source ID.
                            var existingFieldMaps = session.DataStore(VNDBUtils.VNDataStore.DataStoreType.Main).ExecuteQuery_GetRows(sqlStatement);
                            // This profiler section covers the whole record loop and is closed by
                            // the Stop call after the finally block.
                            profiler.Start("Processing computers to import from file " + filePath);

                            try
                            {
                                while (!xmlRecordSet.EOF)//loop records.
                                {
                                    // A maxCompPerFile of 0 means no limit. recCounter only grows on
                                    // successful updates and is checked before incrementing, so up to
                                    // maxCompPerFile assets are updated per file. Skipped records
                                    // still advance the cursor.
                                    if (recCounter < maxCompPerFile || maxCompPerFile == 0)
                                    {
                                        // A fresh save collection for each record keeps values
                                        // from one record out of the next.
                                        var fieldsToSave = projectAssets.FieldValuesToSave();

                                        ////loop all the fields in the recordset and put them in the resultset in the same order.
                                        foreach (VNDBUtils.VNDataRow fieldMapping in existingFieldMaps)
                                        {
                                            var tblExternalFieldName = fieldMapping.Get("tExternalFieldName");
                                            var tblInternalFieldName = fieldMapping.Get("tInternalFieldName");
                                            var tInternalTableName = fieldMapping.Get("tInternalTableName");
                                            var nInternalDSID = fieldMapping.GetL("nInternalDSID");
                                            // The internal field is looked up by name, table and
                                            // data source ID, and the result is null when the
                                            // Assets project has no such field.
                                            var intFld = projectAssets.Fields.GetFirstField(tblInternalFieldName, tInternalTableName, nInternalDSID);
                                            // A mapping is skipped when the internal field is not
                                            // found, when its caption contains "Marca", or when
                                            // the XML record lacks the external column.
                                            if (intFld != null && !((DtsFieldDef)intFld).Caption.Contains("Marca") && MqCenUtils.FieldExistsInRec(xmlRecordSet, tblExternalFieldName))
                                            {
                                                // Null values become strings through IfNull and are
                                                // URL-decoded; blank results are not added, so they
                                                // never reach the update.
                                                string valFld = (MqCenUtils.URLDecode(MqCenUtils.IfNull(xmlRecordSet.Fields[tblExternalFieldName].Value)));
                                                if (!string.IsNullOrWhiteSpace(valFld))
                                                    fieldsToSave.Add(intFld, valFld);
                                            }
                                        }

                                        // find if there's already an asset for the external id, add/update accordingly.
                                        string extID = MqUtilsNET.MqCenUtils.IfNull(xmlRecordSet.Fields[MqCenCore.Asset.DtsFields.ExternalID.Name].Value);

                                        MqUtilsNET.MqEventLog.LogInformation("Checking asset id: " + extID);
                                        // Only assets that already exist are updated here; records
                                        // with no match are logged as checked and then skipped,
                                        // and nothing is created.
                                        var assetIC = projectAssets.Records.GetRecord(MqCenCore.Asset.DtsFields.ExternalID, extID);
                                        if (assetIC != null)
                                        {
                                            MqUtilsNET.MqEventLog.LogInformation("DtsRecord got for asset id: " + extID);
                                            // The source type and import stamps are added after
                                            // the mapped values, and only for matched assets.
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Source_Type, (int)MqCenCore.ConfigurationItem.SourceType.Import_Chrome_Service_42);
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                                            profiler.Start("Update of asset:" + extID);
                                            assetIC.Update(fieldsToSave);
                                            profiler.Stop();
                                            MqUtilsNET.MqEventLog.LogInformation("DtsRecord updated for asset id: " + extID);
                                            assetIDs.Add(extID);
                                            // Counts updates only, which is what the per-file
                                            // limit compares against.
                                            recCounter++;
                                        }
                                    }
                                    // The cursor advances on every pass, so once the limit is
                                    // reached the remaining records are still read but not
                                    // processed.
                                    xmlRecordSet.MoveNext();
                                }
                            }
                            finally
                            {
                                // The recordset is closed even when an update throws; the
                                // exception then reaches the outer catch, and the file stays under
                                // its .processing name.
                                xmlRecordSet.Close();
                            }
                            profiler.Stop();
                            var assignedassetIds = assetIDs.ToArray();
                            MqUtilsNET.MqEventLog.LogInformation("Updated " + assetIDs.Count + " assets with external ids:\n" + String.Join(", ", assignedassetIds));
                        }
                        // The renamed file is deleted only when there was no per-file limit; with
                        // a limit it stays under the .processing name.
                        if (maxCompPerFile == 0)
                        {
                            MqUtilsNET.MqEventLog.LogInformation("Deleting file " + newPath1);
                            File.Delete(newPath1);
                        }
                        profiler.Finish();
                    }


                }
                // Logged even when the path was empty or the file did not exist.
                MqUtilsNET.MqEventLog.LogInformation("Imported from file: " + filePath);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Returns the Asset ID to use when updating otherwise 0
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <returns></returns>
        private int GetExistingAssetID(MqCenCore.AssetBase assetToImport)
        {
            int assetID = 0;
            try
            {
                MqCenCore.AssetCollection assets = new MqCenCore.AssetCollection(_projectAssets);
                String extraQuery = "";
                var incomingAssetType = assetToImport.AssetType;
                // Matching runs only when the asset has a type above 0; otherwise 0 is returned,
                // and CreateAsset then records an error for the missing type.
                if (incomingAssetType > 0)
                {
                    // Restricts each lookup to assets of the same type; for an incoming type 7 the
                    // condition is the AssetType field name followed by "=7".
                    extraQuery = Asset.DtsFields.AssetType.Name + "=" + incomingAssetType;
                    foreach (var fieldID in _uniqueFieldIDs)
                    {
                        // Fields in the unique list that the Assets project does not define are
                        // skipped.
                        if (_projectAssets.Fields.Exists(fieldID))
                        {
                            Field fieldUniquePrimary = _projectAssets.Fields.GetField(fieldID);
                            var valueAdditional = MqUtilsNET.MqCenUtils.IfNull(assetToImport.AdditionalData.GetValue(fieldUniquePrimary, out Boolean hasValue));
                            // Empty values are never used for matching, so an asset with no
                            // external ID can still match by serial number or asset tag.
                            if (string.IsNullOrEmpty(valueAdditional) == false && hasValue == true)
                            {

                                int idToUpdate = assets.GetAssetID(fieldUniquePrimary.Name, valueAdditional, extraQuery);
                                if (idToUpdate > 0)
                                {
                                    assetID = idToUpdate;
                                    this.ImpRuleDefinition.Logger.LogInformation("Looking for an existing asset with query: " + fieldUniquePrimary.Name + "=" + valueAdditional + "," + extraQuery + "? asset id found:" + assetID, MqUtilsNET.MqEventLog.EventLogLevel.Verbose);
                                    // The first field that finds an asset wins. For example, if
                                    // the external ID finds nothing but the serial number finds
                                    // asset 12, 12 is returned and the asset tag is never checked.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return assetID;
        }
        /// <summary>
        /// Import a mapped record, loads the data into an asset object
        /// </summary>
        /// <param name="assetRecord"></param>
        /// <param name="defaultValues"></param>
        private void ImportAsset(MqCenCore.MappedDataRow assetRecord, FieldValueCollection defaultValues)
        {
            try
            {
                if (assetRecord != null)
                {
                    MqCenCore.AssetBase assetToImport = new MqCenCore.AssetBase(this._projectAssets);

                    // Matching reads AdditionalData and AssetType, so the row must be loaded
                    // before FindExistingAssetMatch is called.
                    SetAssetData(assetToImport, assetRecord, defaultValues);

                    MqUtilsNET.MqEventLog.LogInformation("Looking for an existing asset with tSID:" + assetToImport.ExternalID);
                    var assetFound = FindExistingAssetMatch(assetToImport);
                    this.ImpRuleDefinition.Logger.LogInformation("Importing Asset - Serial Number: " + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.SerialNumber) + ", Asset Tag: " + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.AssetTag));
                    // A matched asset goes to UpdateAsset and an unmatched one to CreateAsset;
                    // each checks ImportNewItems itself.
                    if (assetFound != null)
                    {
                        UpdateAsset(assetToImport, assetFound);
                    }
                    else
                    {
                        CreateAsset(assetToImport);
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Given an asset object returns the matching existing asset if it was found otherwise null
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <returns></returns>
        public Asset FindExistingAssetMatch(MqCenCore.AssetBase assetToImport)
        {
            MqCenCore.Asset tableAssetMatched = null;
            try
            {
                int assetMatchId = GetExistingAssetID(assetToImport);
                if (assetMatchId > 0)
                {
                    tableAssetMatched = new MqCenCore.Asset(_projectAssets, assetMatchId);
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return tableAssetMatched;
        }
        /// <summary>
        /// Loads a mapped data row into an AssetBase with the fields required for Import to work, sets the source fields of the asset.
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="assetRecord"></param>
        /// <param name="defaultValues">Field values to merge into the the AssetBase instance to apply default values where specified</param>
        private void SetAssetData(MqCenCore.AssetBase assetToImport, MqCenCore.MappedDataRow assetRecord, FieldValueCollection defaultValues)
        {
            try
            {
                assetToImport.ExternalID = assetRecord.Get(MqCenCore.Asset.DtsFields.ExternalID);

                // When the row has no mapped external ID, the value is taken from the column named
                // by the rule's UniqueFields.
                if (string.IsNullOrEmpty(assetToImport.ExternalID))
                {
                    assetToImport.ExternalID = assetRecord.VNDataRow.Get(this.ImpRuleDefinition.UniqueFields);
                }

                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Date, System.DateTime.Now);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Time, System.DateTime.Now);
                // Rows from this path are always stamped with the Import_Excel_49 source type,
                // whatever the rule's ImportSource says.
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Type, (int)MqCenCore.ConfigurationItem.SourceType.Import_Excel_49);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Name, ImpRuleDefinition.Name);
                // Mapped row values are added after the import stamps and before the default
                // values.
                assetToImport.AdditionalData.Load(assetRecord.VNDataRow, ImpRuleDefinition.MappedFields);
                assetToImport.AdditionalData.Add(defaultValues.List);

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Takes care of updating an existing asset based on the asset object.
        /// If the rule does not allow updating items, the update is skipped.
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="assetToUpdate"></param>
        public void UpdateAsset(MqCenCore.AssetBase assetToImport, MqCenCore.Asset assetToUpdate)
        {

            string logMessage = "Synchronizing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                // Every ImportNewItems value except Group_OnlyNew allows existing assets to be
                // updated.
                if (ImpRuleDefinition.ImportNewItems != (int)MqCenCore.ImportRule.ImportNewEnum.Group_OnlyNew)
                {
                    // On success the rule's TotalSynchronized counter and the synced log are
                    // updated; on failure TotalErrors is incremented.
                    if (assetToUpdate.DtsRecAsset.Update(assetToImport.AdditionalData, false))
                    {
                        logMessage += " => Asset ["
                            + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.Name)
                            + "] synchronized with external ID: " + assetToImport.ExternalID;
                        this.ImpRuleDefinition.TotalSynchronized += 1;
                        _logAssetsSynced.Append(assetToUpdate.ID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                    }
                    else
                    {
                        this.ImpRuleDefinition.TotalErrors += 1;
                        logMessage += " => Failed to synchronize asset ["
                            + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.Name)
                            + "] with external ID: " + assetToImport.ExternalID;
                        // Failures are logged here at the default level and again at Verbose level
                        // below, so they show in both.
                        ImpRuleDefinition.Logger.LogInformation(logMessage);
                    }
                }
                else
                {
                    // Skipped updates change no counter and appear only in the Verbose log entry
                    // below.
                    logMessage += " => Skipping updating asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            // Runs on every path, including skips and caught exceptions, so each call leaves one
            // Verbose entry.
            ImpRuleDefinition.Logger.LogInformation(logMessage, MqUtilsNET.MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// Takes care of creating an asset based on an asset object, if the flag is set to not import new items, it skips this section.
        /// </summary>
        /// <param name="assetToImport"></param>
        public void CreateAsset(MqCenCore.AssetBase assetToImport)
        {
            string logMessage = "Importing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;

            try
            {
                // Every ImportNewItems value except Group_No allows new assets to be created.
                if (ImpRuleDefinition.ImportNewItems != (int)MqCenCore.ImportRule.ImportNewEnum.Group_No)
                {
                    MqCenCore.AssetCreator assetCreator = new MqCenCore.AssetCreator(_projectAssets);
                    int assetTypeID = 0;

                    assetTypeID = assetToImport.AssetType;


                    // A type of 0 or less cannot be created and is counted as an error, which is
                    // the usual outcome when GetExistingAssetID skipped matching for lack of a
                    // type.
                    if (assetTypeID > 0)
                    {
                        // The asset is created without custom rules firing, and a positive
                        // returned ID means the creation succeeded.
                        int newAssetID = assetCreator.Create(assetTypeID, assetToImport.AdditionalData, fireCustomRules: false);
                        if (newAssetID > 0)
                        {
                            this.ImpRuleDefinition.TotalAdded += 1;
                            logMessage += " => Asset ["
                               + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.Name)
                               + "] added with external ID: " + assetToImport.ExternalID;
                            // Only successful creations are added to the imported log that
                            // Import(DataTable) reports.
                            _logAssetsImported.Append(newAssetID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                        }
                        else
                        {
                            this.ImpRuleDefinition.TotalErrors += 1;
                            logMessage += " => Failed to add asset ["
                                 + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.Name)
                                    + "] with external ID: " + assetToImport.ExternalID;
                            ImpRuleDefinition.Logger.LogInformation(logMessage);
                        }
                    }
                    else
                    {
                        this.ImpRuleDefinition.TotalErrors += 1;
                        logMessage += " => Failed to add asset ["
                               + assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.Name)
                                  + "] with external ID: " + assetToImport.ExternalID
                                  + " because there was no asset type specified";
                        ImpRuleDefinition.Logger.LogInformation(logMessage);
                    }

                }
                else
                {
                    logMessage += " => Skipping " + assetToImport.SerialNumber + ".The import rule does not allow importing new records (ImportNewItems=No)";
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            // Logged at the default level on every path, so failure messages, already logged once
            // above, appear twice.
            ImpRuleDefinition.Logger.LogInformation(logMessage);
        }
        /// <summary>
        /// Loads the common data that's outside of the mapped fields in a rule.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assetToImport"></param>
        /// <param name="assetSrc"></param>
        /// <param name="converter"></param>
        /// <param name="rule"></param>
        private void LoadAssetCommonData<T>(
            MqCenCore.AssetBase assetToImport,
            T assetSrc, IExternalEntityConverter<T, MqCenCore.AssetBase> converter,
            MqCenCore.ImportRule rule)
        {
            try
            {
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Date, System.DateTime.Now);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Time, System.DateTime.Now);
                // Unlike SetAssetData, the source type comes from the rule's ImportSource, and the
                // rule ID is also stored as IntegrationSource.
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Type, rule.ImportSource);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Name, rule.Name);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.IntegrationSource, rule.ID);
                // The organization is stamped only when the rule has one.
                if (rule.Organization != null)
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Organization, rule.Organization.ID);
                // Extra values from the converter are added only when both the collection and its
                // list exist.
                if (converter.AdditionalFieldValues != null && converter.AdditionalFieldValues.List != null)
                    assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
            }
            catch (Exception ex)
            {
                // Logged only at Verbose level, so a failure here leaves no entry at normal log
                // levels.
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.Verbose);
            }
        }
        /// <summary>
        /// Takes care of providing the way for subclasses to provide an alternative way to import existing records based on the "Check for existing items" and the "Field list to use when matching" settings
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assetSrc"></param>
        /// <param name="converter"></param>
        /// <returns></returns>
        internal MqCenCore.AssetBase Import<T>(T assetSrc, IExternalEntityConverter<T, MqCenCore.AssetBase> converter)
        {
            // Stays null only when assetSrc is null or when constructing the AssetBase throws.
            // Otherwise the asset is returned even if it was skipped or failed to save.
            MqCenCore.AssetBase assetToImport = null;
            try
            {
                if (assetSrc != null)
                {
                    assetToImport = new MqCenCore.AssetBase(this._projectAssets);
                    // The converter and mapped fields run first, then the common stamps; matching
                    // needs the type and unique values set by both.
                    LoadAssetData(assetToImport, assetSrc, converter, ImpRuleDefinition);
                    LoadAssetCommonData(assetToImport, assetSrc, converter, ImpRuleDefinition);//IntegrationSource

                    MqUtilsNET.MqEventLog.LogInformation("Looking for an existing asset with tSID:" + assetToImport.ExternalID);
                    var assetFound = FindExistingAssetMatch(assetToImport);

                    if (assetFound != null)
                    {
                        UpdateAsset(assetToImport, assetFound);
                    }
                    else
                    {
                        CreateAsset(assetToImport);
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return assetToImport;
        }

        /// <summary>
        /// Maps a external object instance to an Asset object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assetToImport"></param>
        /// <param name="assetSrc"></param>
        /// <param name="converter"></param>
        private void LoadAssetData<T>(
            MqCenCore.AssetBase assetToImport,
            T assetSrc,
            IExternalEntityConverter<T, MqCenCore.AssetBase> converter,
            MqCenCore.ImportRule rule)
        {
            try
            {
                // Convert the source object into the asset.
                converter.Convert(assetSrc, assetToImport);

                foreach (var mappedField in rule.MappedFields)
                {
                    if (!mappedField.Disabled)
                    {
                        // Mapped fields the Assets project does not define are skipped.
                        var fieldToMap = _projectAssets.Fields.GetField(mappedField.FieldID);
                        if (fieldToMap != null)
                            assetToImport.AdditionalData.Add(fieldToMap, ConvertPropertyToValue(mappedField, assetSrc));
                    }
                }
                MqUtilsNET.MqEventLog.LogInformation("Loaded asset with external id: " + assetToImport.ExternalID
                    + " from a source of type:" + assetSrc.GetType());
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Reads the property named by ExternalFieldName from the source object and normalizes it.
        /// DateTime becomes the current culture's short date string, int stays an int, and strings
        /// stay strings. An unknown type is logged as an error and returned unchanged, and a null
        /// property yields an empty string.
        /// </summary>
        private object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
        {
            object objMappedValue = MqUtilsNET.ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);
            if (objMappedValue != null)
            {
                switch (ImportToDataTableConverter.GetValueType(objMappedValue))
                {
                    case PropertyValueType.DateTimeType:
                        // The time part is dropped; the result is the short date string in the
                        // current culture.
                        objMappedValue = ((DateTime)objMappedValue).ToShortDateString();
                        break;
                    case PropertyValueType.IntegerType:
                        objMappedValue = (int)objMappedValue;
                        break;
                    case PropertyValueType.StringType:
                        objMappedValue = objMappedValue.ToString();
                        break;
                    case PropertyValueType.Unknown:
                        MqUtilsNET.MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.", MqUtilsNET.MqEventLog.EventLogLevel.Error);
                        break;
                    default:
                        break;
                }

            }
            else
            {
                objMappedValue = string.Empty;
            }
            return objMappedValue;
        }

        /// <summary>
        /// Takes care of processing pages
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// 
        /// <param name="devices"></param>
        /// <param name="converter"></param>
        /// <param name="importProgress"></param>
        /// <param name="importRule"></param>
        /// <param name="saveFlds"></param>
        /// <returns></returns>
        internal void ImportPage<T>(IList<T> devices, IExternalEntityConverter<T, MqCenCore.AssetBase> converter, MqCenCore.ProgressOfItemsProcessed importProgress, MqCenCore.ImportRule importRule, MqCenCore.FieldValueCollection saveFlds = null)
        {
            try
            {
                // A null or empty page does nothing, and TotalProcessed is left unchanged.
                if (devices != null && devices.Count > 0)//has devices to process.
                {
                    foreach (T item in devices)
                    {
                        // TotalProcessed is compared before it is incremented, so with a limit of
                        // N the loop processes items while the count is 0..N-1, which is N items
                        // across all pages. Items rejected by ValidateAdd still count toward the
                        // limit.
                        if (importProgress.TotalProcessed < importRule.MaxToProcess || importRule.MaxToProcess == 0)
                        {
                            if (converter.ValidateAdd(item))
                            {
                                var asset = Import(item, converter);
                                if (asset != null)
                                {
                                    // Records the serial number of the last imported item for
                                    // progress tracking.
                                    importProgress.LastItemProcessed = asset.SerialNumber;
                                }
                            }
                            // Counted whether or not ValidateAdd accepted the item.
                            importProgress.TotalProcessed++;
                        }
                        else
                        {
                            importRule.Logger.LogInformation("Exiting the import because there's a limit of " + importRule.MaxToProcess);
                            // Leaves this page; AfterPageImport then makes the same limit check
                            // and stops further pages.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        public bool AfterPageImport(MqCenCore.ProgressOfItemsProcessed importProgress, MqCenCore.ImportRule importRule, FieldValueCollection saveFlds)
        {
            bool importContinue = true;
            // The page counter and the four running totals are placed in saveFlds on every call,
            // but they reach the rule record only if CommitLog finds log text.
            importProgress.CurrentPage++;
            saveFlds.Add(ConfigurationItem.DtsFields.Total_Processed2, importProgress.TotalProcessed);
            saveFlds.Add(ConfigurationItem.DtsFields.Total_Synchronized2, importRule.TotalSynchronized);
            saveFlds.Add(ConfigurationItem.DtsFields.Total_Added2, importRule.TotalAdded);
            saveFlds.Add(ConfigurationItem.DtsFields.Total_Errors2, importRule.TotalErrors);
            // A MaxToProcess of 0 means no limit. Once the limit is reached, no further pages are
            // imported.
            if (importProgress.TotalProcessed >= importRule.MaxToProcess && importRule.MaxToProcess > 0)
            {
                importContinue = false;
                importRule.Logger.LogInformation("Exiting the import because there's a limit of " + importRule.MaxToProcess);
            }
            // When the percentage has not risen, the logger is cleared, so CommitLog finds no text
            // and writes nothing, the totals in saveFlds included. With an estimate of 5000, going
            // from 100 to 149 processed stays at 2% and saves nothing.
            if (ShouldUpdateStatus(importProgress))
            {
                importRule.Logger.LogInformation(DateTime.Now + ": Estimated progress: " + _importProgressPercentage
                                        + " % \nProcessed: " + importProgress.TotalProcessed + " of estimated "
                                        + importProgress.TotalEstimated);
            }
            else
            {
                ImpRuleDefinition.Logger.Clear();
            }
            // Appends this page's log to Log2 and saves the totals into the rule record.
            CommitLog(2, saveFlds, append: true);
            return importContinue;
        }
        /// <summary>
        ///  Calculates the percentage of estimated completion, returns true if it's time to update progress.
        /// </summary>
        /// <param name="importProgress"></param>
        /// <returns></returns>
        public bool ShouldUpdateStatus(MqCenCore.ProgressOfItemsProcessed importProgress)
        {
            bool shouldUpdate = false;
            // An estimate below 1 never reports, which also avoids dividing by zero.
            if (importProgress.TotalEstimated >= 1)
            {
                // Integer division truncates, so 149 processed of 5000 gives 2%.
                int currentEstimatedPercentage = (importProgress.TotalProcessed * 100) / importProgress.TotalEstimated;
                if (currentEstimatedPercentage > this._importProgressPercentage)
                {
                    this._importProgressPercentage = currentEstimatedPercentage;
                    // The stored value is capped at 100 after the comparison. Past the estimate,
                    // 120 is still greater than the stored 100, so every later call returns true
                    // and stores 100 again.
                    if (this._importProgressPercentage >= 100)
                        this._importProgressPercentage = 100;
                    shouldUpdate = true;
                }
            }
            return shouldUpdate;
        }
        /// <summary>
        /// Writes the logger contents into the log field of the import rule record.
        /// </summary>
        /// <param name="toLog"></param>
        /// <param name="fldValsToSave"></param>
        /// <param name="append">If true, the contents are appended to the existing log.</param>
        public void CommitLog(int toLog = 1, MqCenCore.FieldValueCollection fldValsToSave = null, bool append = false)
        {
            // Only log text triggers a write; with an empty logger nothing is saved, not even
            // values passed in fldValsToSave.
            string log = ImpRuleDefinition.Logger.GetContents();
            if (!string.IsNullOrEmpty(log))
            {
                if (fldValsToSave == null)
                {
                    // Without a caller collection, a new save collection is taken from the Actions
                    // project.
                    fldValsToSave = _session.Projects.Get(VNProject.ProjTemplate.Actions_28).FieldValuesToSave();
                }
                if (!string.IsNullOrEmpty(log))
                {
                    var fldToSave = ConfigurationItem.DtsFields.Log;
                    // A toLog of 2 selects Log2; any other value writes to Log.
                    if (toLog == 2)
                        fldToSave = ConfigurationItem.DtsFields.Log2;

                    if (append)
                    {
                        // Appending reads the field's current value from the rule record and puts
                        // the new text after it on a new line.
                        log = ImpRuleDefinition.DtsRecord.GetFieldValueS(fldToSave) + "\n" + log;
                    }
                    fldValsToSave.Add(fldToSave, log);
                }
                ImpRuleDefinition.DtsRecord.Update(fldValsToSave, false);
                // The logger is cleared after the save, so each entry is written only once.
                ImpRuleDefinition.Logger.Clear();
            }
        }
        public void BeforeStartImport(string firstLogEntry, MqCenCore.ProgressOfItemsProcessed importProgress)
        {

            // The rule is initialized before the first log entry is written to its logger.
            ImpRuleDefinition.InitializeImport();
            string firstLogEntryToWrite = DateTime.Now + ": Starting to synchronize assets.";
            ImpRuleDefinition.Logger.LogInformation(firstLogEntryToWrite + "\n" + firstLogEntry);

            // The previous run's Total_Processed2 serves as the estimate. For example, 1200 last
            // time gives an estimate of 1200, while 0 or 1 falls back to the fixed 5000.
            int recCount = ImpRuleDefinition.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
            if (recCount > 1)
            {
                importProgress.TotalEstimated = recCount;
            }
            else
            {
                importProgress.TotalEstimated = 5000;
            }
            // Written without append, so this start entry replaces the earlier contents of Log2.
            CommitLog(toLog: 2);

        }
        public void AfterFinishImport(string lastLogEntry, MqCenCore.ProgressOfItemsProcessed importProgress)
        {
            ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finished importing for Tenant:" + ImpRuleDefinition.TenantID +
                ", total items processed: " + importProgress.TotalProcessed
                      + "\n" + lastLogEntry);
            // Appended to Log2 after the page entries written by AfterPageImport.
            CommitLog(toLog: 2, append: true);
        }
    }
}
