/*
 * Pulls ChromeOS devices from the Google Admin Directory into the asset project, and pushes
 * organizational units back to Google. Both flows build the same list request with
 * GetDevicesRequest and page through the results by following NextPageToken. The import passes
 * each page to AssetImportRule, skips pages that an earlier run already finished, and records or
 * clears a resume point after each page. The update flow compares each Google device's OU with its
 * matched asset record and asks the injected client to change the OU in Google when they differ.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;


namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        /// <summary>
        /// Fixed prefix for a ChromeOS search; the text after the colon is supplied by the caller.
        /// </summary>
        public const string QRY_SN = "id:";  //for ChromeOS
        public const string IMPORT_FOLDER_CHROMEBOOKS = "ChromeOsDevices";
        /// <summary>
        /// Also passed as the page size to the progress tracker, so the tracker's page arithmetic
        /// matches Google's pages.
        /// </summary>
        const int MAX_RESULTS_PER_QUERY_PAGE = 100;  //Google's default is 100, max is 300 https://developers.google.com/admin-sdk/directory/v1/limits
        const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";


        MqCensusSessionCore _session;
        DirectoryService _directoryService;
        ImportRule _importRule;
        /// <summary>
        /// Opened once in the constructor and reused by Import_Chromebooks and the converter; other
        /// methods fetch the same template project again from the session.
        /// </summary>
        VNProject _assetProject;

        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
            // The constructor opens the project immediately, so a session that cannot open the
            // assets project fails here rather than during the import.
            _assetProject = _session.OpenProject(VNProject.ProjTemplate.DistributionAssets);
        }

        //This is the method that will be inserted into the hosted import process, and will ultimately execute the MqActionRule import function
        public void Import()
        {
            Import_Chromebooks();
        }

        /// <summary>
        /// Every exception is caught and logged, so a failed run ends quietly, and
        /// AfterFinishImport is skipped if the failure happens before it.
        /// </summary>
        void Import_Chromebooks()
        {
            try
            {
                if (_directoryService != null)
                {


                    string NoMatchCriteriaMessage;
                    // Used only to build the message that tells users why devices were filtered
                    // out; it does not filter the Google request.
                    VNQuery qry = _assetProject.Queries.Get(MAX_RESULTS_PER_QUERY_PAGE);
                    if (qry != null && qry.ConditionExpressions.Count > 0)
                        NoMatchCriteriaMessage = "Devices need to meet the conditions in the query Sync From Google: " + qry.ConditionExpressions.Print();
                    else
                        NoMatchCriteriaMessage = "Devices need to meet the conditions in the query Sync From Google: [no conditions, so no devices filtered here]";

                    // Reads any resume point from an earlier interrupted run; its last imported
                    // serial number seeds both the progress tracker and the converter.
                    ImportContinuation impContinuation = new ImportContinuation(_importRule);

                    AssetImportRule assetImpRule = new AssetImportRule(_session, _importRule);
                    ProgressOfItemsProcessed importProgress = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 1,
                        LastItemProcessed = impContinuation.LastImportedItemInDB,
                        PageSize = MAX_RESULTS_PER_QUERY_PAGE,
                        TotalProcessed = 0
                    };

                    // Runs before the first Google call, so the rule sees the start even if the
                    // request then fails.
                    assetImpRule.BeforeStartImport(NoMatchCriteriaMessage, importProgress);
                    ChromeosdevicesResource.ListRequest chromeRequest = GetDevicesRequest();


                    ChromeOsDevices chromeDevicesPage = chromeRequest.Execute();



                    if (chromeDevicesPage != null)
                    {
                        GoogleAssetDataConverter googleConverter = new GoogleAssetDataConverter(_assetProject, _session, _importRule,
                            impContinuation.LastImportedItemInDB, impContinuation.GetLastCompletedImportTS());
                        // BeforeImport always returns true, so this check only attaches the extra
                        // field values to the converter.
                        if (BeforeImport(googleConverter))
                        {


                            // Ends when AfterPageImport_Google sets the page to null on the last
                            // page, or when the break below runs.
                            while (chromeDevicesPage != null && chromeDevicesPage.Chromeosdevices != null)
                            {

                                FieldValueCollection saveFlds = _importRule.DtsRecord.FieldValuesToSave();

                                // The request sorts by serial number ascending, so the last
                                // device's serial marks how far this page reaches; a page whose
                                // list is empty makes Last() throw, and the outer catch logs it.
                                string lastDeviceSN = chromeDevicesPage.Chromeosdevices.Last().SerialNumber;
                                // A page already completed in an earlier run is not imported
                                // again, but the loop still goes through AfterPageImport to fetch
                                // the next page.
                                if (!impContinuation.IsPageAlreadyProcessed(lastDeviceSN, importProgress))
                                {
                                    assetImpRule.ImportPage(chromeDevicesPage.Chromeosdevices, googleConverter, importProgress, _importRule, saveFlds);
                                }

                                // Passes the page by ref, so after this call the page variable
                                // already holds the next page from Google, or null.
                                bool ContinueImport = AfterPageImport(chromeRequest, ref chromeDevicesPage, importProgress, impContinuation,
                                    saveFlds, assetImpRule);
                                if (!ContinueImport)
                                {
                                    break;
                                }
                            }
                        }

                    }
                    // Called once the directory service exists and the first request succeeded,
                    // even when the first page was null, with an empty final message.
                    assetImpRule.AfterFinishImport("", importProgress);


                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the request shared by import and update: pages of 100, full projection, ascending
        /// serial-number order, and the rule's Source_Filter_2 as the Google query string.
        /// </summary>
        ChromeosdevicesResource.ListRequest GetDevicesRequest()
        { 
            // Stays false, so the registration-date clause below is not added and the query is
            // only the rule's filter.
            bool UseRegisterDate = false;
            DateTime lastRegisterDate = DateTime.MinValue;
            string TS_GOOGLE_FILTER_FORMAT = "yyyy-MM-dd'T'hh:mm:ss";
            ChromeosdevicesResource.ListRequest chromeRequest =  _directoryService.Chromeosdevices.List(_importRule.TenantID);
            chromeRequest.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
            // A stable ascending order lets the import compare a page's last serial number with
            // the saved progress.
            chromeRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.Serialnumber;
            chromeRequest.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
            chromeRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
            string qryFilter3 = _importRule.Source_Filter_2;
            if (UseRegisterDate)
            {
                //autoupdate_expiration	Autoupdate grace period expiration date for ChromeOS devices. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.
                //backlight_info_timestamp	Timestamp of the backlight information. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.
                //last_enrollment_time	Timestamp for the device's last enrollment in the G Suite domain. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.
                //last_sync	Timestamp for the last time a device was synced to the G Suite domain. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.
                //mac_address_timestamp	Timestamp of the MAC address. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.
                //manufacture_date	Manufacture date as defined by the customer. Date in the yyyy-mm-dd format.
                //register	Chrome device registration date. Timestamps in the format: uuuu-mm-ddThh:mm:ss.fffZ, yyyy-mm-dd, or epoch timestamp.

                qryFilter3 = qryFilter3 + " AND register:" + lastRegisterDate.ToString(TS_GOOGLE_FILTER_FORMAT) + "..";
            }
            chromeRequest.Query = qryFilter3;

            string sLogSearchText = "Querying the ChromeOS devices from the Google application:" + _directoryService.ApplicationName;
            // An empty filter sends no query, so Google returns every device in the tenant.
            if (string.IsNullOrEmpty(qryFilter3))
                sLogSearchText += " with NO query, so all devices";
            else
                sLogSearchText += " with the query: " + qryFilter3;
            sLogSearchText += ". Other filters will be applied after.";

            _importRule.Logger.LogInformation(sLogSearchText, MqUtilsNET.MqEventLog.EventLogLevel.Medium);

            return chromeRequest;
        }


        /// <summary>
        /// Selects the newest Source_Enrollment_Time among records whose IntegrationSource is this
        /// rule's ID, by sorting descending and taking one row; IfNullDate turns a missing value
        /// into a date.
        /// </summary>
        DateTime GetLastEnrollmentTS()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(Asset.DtsFields.Source_Enrollment_Time.Name, "tblDts", 1);
            sql.AddEqualCondition(Asset.DtsFields.IntegrationSource, _importRule.ID);
            sql.Sort(Asset.DtsFields.Source_Enrollment_Time.Name, OrderDirection.Descending);
            return MqUtilsNET.MqCenUtils.IfNullDate(_session.Projects.Get(VNProject.ProjTemplate.DistributionAssets).ExecuteScalar(sql));
        }

        bool BeforeImport(GoogleAssetDataConverter googleConverter)
        {
            // Each converted record also receives these values, so every imported asset is tagged
            // with the ID of the import rule that created it.
            FieldValueCollection additionalImportFlds = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.DistributionAssets));
            additionalImportFlds.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
            googleConverter.CustomConverter = googleConverter;

            googleConverter.AdditionalFieldValues = additionalImportFlds;

            return true;
        }

        /// <summary>
        /// Advances the shared request and the page in place: when a next-page token exists it
        /// fetches that page here, and when no token exists it sets the page to null so the
        /// caller's while loop stops.
        /// </summary>
        bool AfterPageImport_Google(ChromeosdevicesResource.ListRequest chromeRequest, ref ChromeOsDevices chromeDevicesPage, ProgressOfItemsProcessed importProgress)
        {
            bool ContinueImport = false;
            string sMessage = "Finished processing all devices in page #" + importProgress.CurrentPage + ", devices processed: " + importProgress.TotalProcessed + ", at " + DateTime.Now;

            if (!string.IsNullOrEmpty(chromeDevicesPage.NextPageToken))
            {
                ContinueImport = true;
                // The same request object is reused with the new token, so its query, ordering and
                // page size carry over to every later page.
                chromeRequest.PageToken = chromeDevicesPage.NextPageToken;
                sMessage += ". This is not the last page. There is one or more pages of devices to retrieve from Google.";
                chromeDevicesPage = chromeRequest.Execute();
            }
            else
            {
                chromeDevicesPage = null;
                sMessage += ". This was the last page. There are no more pages to retrieve from Google.";
            }
            _importRule.Logger.LogInformation(sMessage, MqEventLog.EventLogLevel.Medium);
            return ContinueImport;
        }

        bool AfterPageImport(ChromeosdevicesResource.ListRequest chromeRequest, ref ChromeOsDevices chromeDevicesPage,
            ProgressOfItemsProcessed importProgress, ImportContinuation impContinuation, FieldValueCollection saveFlds, AssetImportRule assetImpRule)
        {
            // On success this has already replaced chromeDevicesPage with the next page.
            bool ContinueImport = AfterPageImport_Google(chromeRequest, ref chromeDevicesPage, importProgress);
            if (ContinueImport)
            {
                // Stores the resume point only when there are more pages and the last processed
                // serial is not already behind the saved point; finishing the last page clears it,
                // so the next run starts from the beginning.
                if (!impContinuation.IsPageAlreadyProcessed(importProgress.LastItemProcessed, importProgress))
                    impContinuation.SetResumePoint(importProgress.LastItemProcessed, saveFlds);
            }
            else
            {
                impContinuation.ClearResumePoint(saveFlds);
            }
            // Called on every page, including the last, so the rule can save the page's field
            // values and may request a stop.
            bool impRuleAfterPageContinue = assetImpRule.AfterPageImport(importProgress, _importRule, saveFlds);

            // The non-short-circuit & has no effect here because both values are already computed;
            // the import goes on only if Google has more pages and the rule agrees.
            return ContinueImport & impRuleAfterPageContinue;
        }

        /// <summary>
        /// Writes one page of devices to an XML file in the ChromeOsDevices folder under the
        /// external imports path, with a file name that covers the running item range.
        /// </summary>
        void ProcessDevicesPageToImport(ChromeOsDevices chromeDevicesPage, GoogleAssetDataConverter googleConverter, int runningTotal, int pageNumber)
        {
           

            ExtDataConversionParams extParams = new ExtDataConversionParams()
            {
                AdditionalFields = new string[] { Asset.DtsFields.Manufacturer.Name, Asset.DtsFields.IntegrationSource.Name },
                OutputFolderPath = System.IO.Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), IMPORT_FOLDER_CHROMEBOOKS),
                OutputFileName = GetExportFileName(runningTotal + 1, runningTotal + chromeDevicesPage.Chromeosdevices.Count)

            };
            googleConverter.ConvertToXML<ChromeOsDevice>(chromeDevicesPage.Chromeosdevices, extParams);

            MqEventLog.LogInformation("Getting " + chromeDevicesPage.Chromeosdevices.Count + " in one query page " + pageNumber + ". from a running total of " + runningTotal + " devices, for Directory Name:" + _directoryService.Name);
        }

        string GetExportFileName(int startRange, int EndRange)
        {
            // The random suffix keeps two files for the same range from overwriting each other;
            // for example, start 101 and end 200 give ChromeOSDevices.xml_101-200_ followed by a
            // six-digit number from 100000 to 999999, then .xml.
            Random random = new Random();

            return "ChromeOSDevices.xml_" + startRange + "-" + EndRange + "_" + random.Next(100000, 999999) + ".xml";
        }

        #region "Updates in Google"
        /// <summary>
        /// Pages through the same device query as the import but does not import; for each device
        /// it may push the asset record's OU to Google through the injected client.
        /// </summary>
        public void UpdateDevicesInGoogle(IExternalEntityActionExecuter googleClient)
        {
            try
            {
                if (_directoryService != null)
                {
                    MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name);
                    // CurrentPage starts at 0 because the loop increments it before each page, so
                    // the first page counts as 1.
                    ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = MAX_RESULTS_PER_QUERY_PAGE,
                        TotalProcessed = 0
                    };


                    //initial request
                    ChromeosdevicesResource.ListRequest chromeRequest = GetDevicesRequest();
                    ChromeOsDevices chromeDevicesPage = chromeRequest.Execute();

                    //subsequent pages, per request
                    if (chromeDevicesPage != null)
                    {

                        while (chromeDevicesPage != null && chromeDevicesPage.Chromeosdevices != null)
                        {
                            processProgress.CurrentPage++;
                            UpdateDevicesInGoogle(chromeDevicesPage.Chromeosdevices, processProgress, googleClient);
                            processProgress.OnPageComplete("UpdateDevicesInGoogle");

                            // The limit is checked only between pages, so the count can overshoot
                            // by up to one page: with MaxToProcess 250, pages of 100 stop after
                            // 300 items; 0 means no limit.
                            if (!String.IsNullOrEmpty(chromeDevicesPage.NextPageToken) && (processProgress.TotalProcessed < _importRule.MaxToProcess || _importRule.MaxToProcess == 0))
                            {
                                chromeRequest.PageToken = chromeDevicesPage.NextPageToken;
                                chromeDevicesPage = chromeRequest.Execute();
                            }
                            else
                            {
                                MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess + " items to process. 0 means no limit.", MqEventLog.EventLogLevel.Detail);
                                // Setting the page to null ends the while loop whether the limit
                                // was reached or Google had no further pages.
                                chromeDevicesPage = null;
                            }
                        }

                    }

                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + processProgress.TotalProcessed);


                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.Detail);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Matches each Google device to an asset record by using its DeviceId as the external ID;
        /// unmatched devices are skipped but still counted.
        /// </summary>
        void UpdateDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress, IExternalEntityActionExecuter googleClient)
        {
            try
            {
                VNProject assetProject = _session.Projects.Get(VNProject.ProjTemplate.DistributionAssets);
                foreach (ChromeOsDevice chDevice in chromeDevicesPage)
                {
                    string googleOU = chDevice.OrgUnitPath;
                    DtsRecord dev = assetProject.Records.GetRecordWithExternalID(chDevice.DeviceId);
                    if (dev != null)
                    {
                        string vzOU = dev.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                        // When the OUs differ, only records in query 95 are pushed; when they
                        // match, the record is only logged.
                        if (!DtsField_Text.Equal(googleOU, vzOU))
                        {
                            VNQuery qry = assetProject.Queries.Get(95);  //95 is the query in the project to identify chromebooks that should be in google

                            if (dev.InQuery(qry))
                            {
                                MqEventLog.LogInformation("Asset ID:" + dev.ID + " has an OU in VZ:\n" + vzOU + " but the OU in Google is:\n" + googleOU, MqEventLog.EventLogLevel.Information);
                                // The OU held in the asset record is the one sent to Google, so
                                // the record's value overwrites Google's.
                                googleClient.UpdateOU(chDevice.DeviceId, vzOU, _importRule);
                                
                            }

                        }
                        else
                        {
                            MqEventLog.LogInformation("Asset ID:" + dev.ID + " has an OU in VZ:\n" + vzOU + " and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.Medium);
                        }
                    }
                    // Runs for every device, matched or not, so TotalProcessed counts all devices
                    // seen and drives the MaxToProcess check in the caller.
                    processProgress.LastItemProcessed = chDevice.SerialNumber;
                    processProgress.TotalProcessed++;
                    




                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of this page only; the caller still marks the page
                // complete and moves on to the next page.
                MqEventLog.LogError(ex);
            }

        }
        #endregion

    }
}
