/*
 * Runs scheduled imports of user and asset records from spreadsheet or CSV files attached to
 * import rules. Each import method loads the target project's rules of one type and keeps those
 * whose IsTimeToRun is true. It creates a converter by type name and first adds in-memory mappings
 * for every rule. Then, for each rule, it reads the file again, converts it, imports it in memory,
 * saves the records on success and stamps LastRunDate. GetSrcData picks a reader by file extension
 * and trims the result. The only shared state is the session given to the constructor.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Collections.Generic;
using MqRulesNET;
using System.Linq;
using VNDBUtils;
using ExcelDataReader;
using System.Data.OleDb;
using System.IO;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class ExcelImporter
    {
        /// <summary>
        /// Used to open the source and target projects and to load rules; ImportUsers also hands it
        /// to ConvertAll.
        /// </summary>
        MqCensusSessionCore _session;

        /// <summary>
        /// These three extensions drive both reader selection in GetSrcData and the search patterns
        /// in GetFolderFiles.
        /// </summary>
        const string EXT_XLSX = ".xlsx";
        const string EXT_XLS = ".xls";
        const string EXT_CSV = ".csv";

        public ExcelImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Calls acyncly to do import
        /// </summary>
        public async void ImportUsers()
        {

            // The work runs on a thread-pool task; because the method is async void, callers
            // cannot await it, and exceptions are caught and logged inside the task.
            Task task = Task.Run(() => {



                try
                {
                    using (VNProject srcProject = new VNProject(_session, MqCenCore.VoyagerProjects.Source))
                    using (VNProject tgtProject = new VNProject(_session, MqCenCore.VoyagerProjects.Target))
                    {
                        // Select records where LAST DATE RUN + INTERVAL <= SYSDATE
                        ImportRuleCollection importRules = new ImportRuleCollection(_session);
                        // Loads only rules of the Excel users type for the target project.
                        importRules.GetByProjectRedonly(tgtProject.ID, ImportRuleType.tByFileExcelUsers);
                        // Need to check if rule is really should run
                        List<ImportRule> importRules2 = importRules.Where(r => r.IsTimeToRun()).ToList<ImportRule>();
                        // The converter type is resolved by assembly-qualified name at run time;
                        // if Type.GetType returns null, CreateInstance throws and the whole run
                        // ends in the catch below.
                        var instance = Activator.CreateInstance(Type.GetType(@"RecordImporter.ExcelUsersDataConverter,Excel.Users.Console")) as ExcelUsersDataConverter;
                        if (instance != null)
                        {
                            foreach (ImportRule rule in importRules2)
                            {
                                // The file is read here only to learn its column names; with a
                                // null project, LoadAdditionalMappings logs warnings for unmapped
                                // columns but adds no mapping.
                                instance.LoadAdditionalMappings(GetSrcData(rule.ImportFile, true), null, rule);
                            }
                        }
                        foreach (ImportRule rule in importRules2)
                        {
                            UserRecordCollection col = new UserRecordCollection(tgtProject);
                            // The file is read a second time for the import itself, trimmed as
                            // before.
                            col.ImportFile = GetSrcData(rule.ImportFile, true);

                            // Short-circuit evaluation means ImportInMemory runs only after a
                            // successful conversion, and Save runs only when both succeed.
                            if (!instance.ConvertAll(col.ImportFile, _session, rule) || !col.ImportInMemory())
                            {
                                MqEventLog.LogError("Something wrong with import");
                            }
                            else
                            {
                                col.Save();
                                MqEventLog.LogInformation("Records were SAVED. Number of SAVED records is: " + col.Count, MqEventLog.EventLogLevel.High);
                            }
                            // Stamped after every attempt, whether the import succeeded or not.
                            rule.LastRunDate = MqDbUtils.Now;
                        }
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

            });
            await task;
        }
        /// <summary>
        /// Calls acyncly to do import
        /// </summary>
        public async void ImportAssets()
        {

            Task task = Task.Run(() => {



                try
                {
                    using (VNProject srcProject = new VNProject(_session, MqCenCore.VoyagerProjects.Source))
                    using (VNProject tgtProject = new VNProject(_session, MqCenCore.VoyagerProjects.Target))
                    {
                        // Select records where LAST DATE RUN + INTERVAL <= SYSDATE
                        ImportRuleCollection importRules = new ImportRuleCollection(_session);
                        // Same flow as ImportUsers, but for rules of the Excel assets type.
                        importRules.GetByProjectRedonly(tgtProject.ID, ImportRuleType.tByFileExcelAssets);
                        // Need to check if rule is really should run
                        List<ImportRule> importRules2 = importRules.Where(r => r.IsTimeToRun()).ToList<ImportRule>();
                        var instance = Activator.CreateInstance(Type.GetType(@"RecordImporter.ExcelAssetsDataConverter,Excel.Users.Console")) as ExcelAssetsDataConverter;
                        if (instance != null)
                        {
                            foreach (ImportRule rule in importRules2)
                            {                                
                                // Unlike the users import, srcProject is passed, so unmapped
                                // columns can gain mappings to the source project's fields.
                                instance.LoadAdditionalMappings(GetSrcData(rule.ImportFile, true), srcProject, rule);
                            }
                        }

                        foreach (ImportRule rule in importRules2)
                        {
                            AssetRecordCollection col = new AssetRecordCollection(tgtProject);
                            col.ImportFile = GetSrcData(rule.ImportFile, true);
                            // ConvertAll receives the target project here, which it uses to look
                            // up locations, asset types and user accounts.
                            if (!instance.ConvertAll(col.ImportFile, tgtProject, rule) || !col.ImportInMemory())
                            {
                                MqEventLog.LogError("Something wrong with import");
                            }
                            else
                            {
                                col.Save();
                                MqEventLog.LogInformation("Records were SAVED. Number of SAVED records is: " + col.Count, MqEventLog.EventLogLevel.High);
                            }
                            // As in ImportUsers, the run date is set even after a failed import.
                            rule.LastRunDate = MqDbUtils.Now;
                        }
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

            });
            await task;
        }        

        /// <summary>
        /// Returns null for non-file sources, for unknown extensions and on read errors. The
        /// extension check ignores case, so ".XLSX" is read as ".xlsx".
        /// </summary>
        private DataTable GetSrcData(VNAttachment file, bool trimValues)
        {
            DataTable results = null;
            try
            {
                // Attachments of any other source return null without being read.
                if (file.Source == AttachmentSource.tFile)
                {
                    if (file.Name.EndsWith(EXT_XLSX, StringComparison.OrdinalIgnoreCase))
                    {
                        results = GetSrcData_xlsx(file);
                    }
                    else if (file.Name.EndsWith(EXT_XLS, StringComparison.OrdinalIgnoreCase))
                    {
                        results = GetSrcData_xls(file);
                    }
                    else if (file.Name.EndsWith(EXT_CSV, StringComparison.OrdinalIgnoreCase))
                    {
                        results = GetSrcData_csv(file);
                    }
                }
                if (results != null)
                {
                    if (trimValues)
                    {
                        // Trimming happens only on a table that was read successfully.
                        results.TrimAllValues();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return results;
        }
        private DataTable GetSrcData_xlsx(VNAttachment file)
        {
            DataTable tbl = null;
            try
            {
                // The file path comes from the attachment under the import files configuration
                // item; ExcelReaderFactory picks the binary or OpenXML reader from the stream
                // contents.
                using var stream = File.Open(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), FileMode.Open, FileAccess.Read);
                //2. Reading Excel file
                using IExcelDataReader excelReader = ExcelReaderFactory.CreateReader(stream);

                //3. DataSet - The result of each spreadsheet will be created in the result.Tables
                var result = excelReader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = true
                    }
                });

                // With UseHeaderRow the first sheet row becomes the column names that mappings are
                // matched against; only the first worksheet is returned.
                if (result != null)
                {
                    tbl = result.Tables[0];
                }

                //5. Close the reader instance
                stream.Close();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return tbl;
        }
        /// <summary>
        /// GetSrcData from a .xls file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private DataTable GetSrcData_xls(VNAttachment file)
        {
            DataTable tbl = null;
            try
            {
                using OleDbConnection conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file.Path(ConfigurationItem.DtsFields.ImportFiles.GID) + ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\"");
                // Jet with HDR=Yes also treats the first row as column names.
                conn.Open();
                // Sheet1$ is used only when the schema lists no tables; otherwise the first listed
                // table is read.
                string strTableName = "Sheet1$";
                DataTable dbSchema = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if ((dbSchema != null) && (dbSchema.Rows.Count > 0))
                {
                    strTableName = dbSchema.Rows[0]["TABLE_NAME"].ToString();
                }
                using OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand("SELECT * FROM [" + strTableName + "]", conn));
                tbl = new DataTable();
                // Setting Locale to the current culture affects how the table compares and sorts
                // its string values.
                tbl.Locale = System.Globalization.CultureInfo.CurrentCulture;
                da.Fill(tbl);
                conn.Close();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Resetting to null means a partly filled table is never returned.
                tbl = null;
            }
            return tbl;
        }
        private DataTable GetSrcData_csv(VNAttachment file)
        {
            DataTable tbl = null;
            try
            {
                // Exceptions from the CSV reader are logged below and null is returned.
                tbl = CSV.CSVFileToDataSet(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), true);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return tbl;

        }
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
        {
            VNAttachmentCollection col = null;
            try
            {
                string[] exts = { EXT_XLSX, EXT_XLS, EXT_CSV };
                // This attachment is built with the rule's ID only to obtain the rule's import
                // folder from BasePath.
                VNAttachment file = new VNAttachment(project);
                file.ID = rule.ID;
                string path = file.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
                if (Directory.Exists(path))
                {
                    MqEventLog.LogInformation("GetFolderFiles looking for files in " + path, MqEventLog.EventLogLevel.High);
                    foreach (string ext in exts)
                    {
                        // Files are collected in extension order .xlsx, .xls, .csv, each given the
                        // path Directory.GetFiles returns as its Name and marked as a file source.
                        foreach (string fn in Directory.GetFiles(path, "*" + ext))
                        {
                            file = new VNAttachment(project);
                            file.Name = fn;
                            file.Source = AttachmentSource.tFile;
                            MqEventLog.LogInformation("Found " + fn, MqEventLog.EventLogLevel.High);
                            // The collection is created on the first match, so the method returns
                            // null when the folder is missing or holds no matching files, and also
                            // on error.
                            if (col == null)
                            {
                                col = new VNAttachmentCollection(project);
                            }
                            col.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return col;
        }

    }

}
