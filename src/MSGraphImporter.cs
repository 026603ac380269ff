#if DtsDbServerIsMsSql
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Threading.Tasks;
using MqCenCore;
using MqRulesNET;
using MqHRITActionExec;
using MqUtilsNET;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Net;
using System.Runtime.Serialization.Json;
using System.IO;
using RecordImporter.Options;
using RecordImporter.Models;
using Google.Apis.Admin.Directory.directory_v1.Data;
using System.Data.SqlClient;
using System.Data.Common;
using ExcelDataReader;
using Microsoft.Graph;
using Azure.Core;
using Azure.Identity;
using System.Threading;


namespace RecordImporter
{
    public partial class MSGraphImporter
    {
        /// <summary>
        /// The graph allows up to 1000, but it may not be a good idea since if something fails it will retry the whole query
        /// </summary>
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        public static int Max_Waiting = 7200000; //WAIT A MAX OF 2 hours

        private MqCensusSessionCore _session; //MQ session

        private string _serviceLogonFile; //Logon file to authenticate to the API

        private VNLogonInfoFile _logonInfoFile; //File with service logon info

        private bool _enabled; //True if Azure is enabled to work on this server

        /// <summary>
        /// Integration settings fetched from database on construction
        /// </summary>
        private ImportRule _mIntegr;

        private VNProject _assetProject;

        //AZURE CLIENT SECRET CREDENTIAL
        Azure.Identity.ClientSecretCredential _csc = null;

        private int wait_time;

        public MSGraphImporter(MqCensusSessionCore session)
        {
            _session = session;

            _serviceLogonFile = VNLogonInfoFile.GetServiceLogonInfoFile();
            _logonInfoFile = new VNLogonInfoFile(_serviceLogonFile);

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                       | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;
            _mIntegr = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.MS_Azure, session);
            if (_mIntegr != null)
                _enabled = _mIntegr.Enabled;
            MqEventLog.LogInformation("AzureConnector.IsEnabled: " + _enabled.ToString(), MqEventLog.EventLogLevel.Normal);
        }

        ///CONSTRUCTOR WITH AZURE CLIENT SECRET CREDENTIAL
        public MSGraphImporter(MqCensusSessionCore session, ClientSecretCredential csc) : this(session)
        {
            _csc = csc;
        }

        /// <summary>
        /// Returns true if Azure is enabled for working in this server
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _enabled;
            }
        }
        public void ImportUsers(ImportRule rule)
        {
            try
            {
                VNProject userProject = _session.Projects.GetUsersProject();
                UserImportRule userImportRule = new UserImportRule(_session, rule);
                GraphServiceClient graphServiceClient = null;

                MqEventLog.LogInformation("Creating provider with: " +
                    "\nClient:" + (rule.ClientID) +
                    " \nSecret key:" + (string.IsNullOrEmpty(rule.SecretKey) ? "" : "********") +
                    " \n serviceURL:" + (rule.ServiceURL) +
                    " \ntennantiD" + (rule.TenantID),
                    MqEventLog.EventLogLevel.Verbose
                    );

                graphServiceClient = GetGraphClient(rule);
                Task<IGraphServiceGroupsCollectionPage> groupsTask = graphServiceClient.Groups.Request().GetAsync();
                waitForTask(groupsTask);
                if (groupsTask.Status == TaskStatus.RanToCompletion)
                {
                    var resultOfTask = groupsTask.Result;
                    if (resultOfTask.Count > 0)
                    {
                        MqEventLog.LogInformation("MSGraphImporter.GetUsers: Finished getting found groups: " + resultOfTask.Count, MqEventLog.EventLogLevel.Verbose);
                        try
                        {
                            rule.InitializeImport();
                            foreach (MappedEntity mappedGrp in rule.MappedGroups.List)
                            {
                                SyncGroupUsers(mappedGrp, userImportRule, graphServiceClient);
                            }
                            rule.FinalizeImport();
                        }
                        catch (Exception e)
                        {
                            MqEventLog.LogError(e, MqEventLog.EventLogLevel.Verbose);
                        }
                    }
                    else
                    {
                        MqEventLog.LogError("MSGraphImporter.ImportUsers: NO Groups return", MqEventLog.EventLogLevel.Verbose);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("GetAzureUsers: " + e);
            }
        }
        public void sync()
        {
            ScheduledTask integrationSchedule = _mIntegr?.GetScheduledTask();
            if (integrationSchedule != null && integrationSchedule.IsTimeToRun())
            {
                BRAVOVIOWebAPIClient client = new BRAVOVIOWebAPIClient(_session, "");
                client.syncMS(false);
                integrationSchedule.FinishRun();
            }
        }

        public bool SyncAll()
        {
            bool status = false;
            try
            {
                _assetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                List<ImportRule> integrList = ImportRuleCollection.Load(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.MS_Azure, _session);
                integrList = integrList.Where(r => r.IsTimeToRun()).ToList();
                MqEventLog.LogInformation("MSGraphImporter.SyncAll." + integrList.Count.ToString());
                if (integrList.Count > 0)
                {
                    MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + integrList.Count + " rules from Azure", MqEventLog.EventLogLevel.Verbose);
                    foreach (ImportRule i in integrList)
                    {
                        this.ImportUsers(i);
                        this.ImportDevices(i);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("SyncAll: there are no import rules to execute", MqEventLog.EventLogLevel.Verbose);
                }
                status = true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError("SynAll: " + e.ToString(), MqEventLog.EventLogLevel.Verbose);
            }
            return status;
        }
        private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {
            try
            {
                MqEventLog.LogInformation("MSGraphImporter.ImportUsers: Synchronizing with Azure group: " + mappedUserGroup.ExternalName, MqEventLog.EventLogLevel.Verbose);
                Task<IGraphServiceGroupsCollectionPage> getGrpTask = graphSvcClient.Groups.Request().Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? "").Replace("'", "''") + "'").GetAsync();
                waitForTask(getGrpTask);
                if (getGrpTask.Status == TaskStatus.RanToCompletion)
                {
                    var resultOfTask = getGrpTask.Result;
                    MSGraphGroupImporter GraphGroupImporter = new MSGraphGroupImporter(userImpRule, _session, graphSvcClient);
                    if (resultOfTask.Count > 0)
                    {
                        Microsoft.Graph.Group myGroup = resultOfTask[0];
                        var finalTask = GraphGroupImporter.ImportUsers(myGroup, mappedUserGroup.InternalName);
                        if (finalTask.Status == TaskStatus.RanToCompletion)
                        {
                            MqEventLog.LogInformation("MSGraphImporter.GetUsers: Finished getting Users from group " + myGroup.DisplayName, MqEventLog.EventLogLevel.Verbose);
                        }
                        else
                        {
                            MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + myGroup.DisplayName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Import the individual rule
        /// </summary>
        /// <param name="rule"></param>
        public void ImportDevices(ImportRule rule)
        {
            MqEventLog.LogInformation("MSGraphImporter.GetAzureDevices Started", MqEventLog.EventLogLevel.Minimal);
            try
            {
                _assetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                AssetImportRule assetImportRule = new AssetImportRule(_session, rule);
                //Intialize Microsoft GRAPH
                GraphServiceClient graphSvcClient = null;

                graphSvcClient = GetGraphClient(rule);
                rule.InitializeImport();
                StartDevicesImport(graphSvcClient, rule, _session);
                StartIntunesImport(graphSvcClient, rule, _session);

            }
            catch (Exception e)
            {
                MqEventLog.LogError("ImportDevices Error: " + (e), MqEventLog.EventLogLevel.Minimal);
            }
        }


        private GraphServiceClient GetGraphClient(ImportRule rule)
        {
            GraphServiceClient graphServiceClient;
            if (_csc == null)
            {
                AzureAuthenticationProvider provider = new AzureAuthenticationProvider(rule.ClientID, rule.SecretKey, rule.ServiceURL, rule.TenantID);
                var tokenAzure = new ClientSecretCredential(rule.TenantID, rule.ClientID, rule.SecretKey);
                string[] scopeToAsk = new[] { "https://graph.microsoft.com/.default" };
                graphServiceClient = new GraphServiceClient(tokenAzure, scopeToAsk);

                MqEventLog.LogInformation("GraphServiceClient was created. " +
                    "Interval in minutes: " + rule.ScheduledTask.IntervalInMinutes +
                    "\nLastRun: " + rule.ScheduledTask.LastRun +
                    "\nGroups to synchronize: " + rule.MappedGroups.List.Count +
                    "\nImport Rule: " + rule.ID + "\nNow checking if we have access to Azure...",
                    MqEventLog.EventLogLevel.Verbose
                    );
            }
            else
            {
                graphServiceClient = new GraphServiceClient(_csc, null);
            }
            return graphServiceClient;
        }
        #region AZURE METHODS

        /// <summary>
        /// Get devices from Azure
        /// </summary>
        private void StartDevicesImport(GraphServiceClient graphSvcClient, ImportRule rule, MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("StartDevicesImport started", MqEventLog.EventLogLevel.Verbose);
            //Azure Devices
            var azureConverter = new AzureDevices(session, rule);
            rule.GetMappedFields(false);
            // Import all devices from azure, subsequent pages too
            ImportFromAzure(graphSvcClient, rule, azureConverter);
            // Associate assets with users
            rule.FinalizeImport();
        }
        private void StartIntunesImport(GraphServiceClient graphSvcClient, ImportRule rule, MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("StartIntunesImport started", MqEventLog.EventLogLevel.Verbose);
            //Intune Devices
            var intunesConverter = new IntuneDevice(session, graphSvcClient, rule);
            rule.GetMappedFields(false);
            // Import all devices from intune, subsequent pages too
            ImportFromIntune(graphSvcClient, rule, intunesConverter);
            // Associate assets with users
            rule.FinalizeImport();
        }

        /// <summary>
        /// Loop on all Azure Devices for import
        /// </summary>
        /// <param name="graphSvcClient"></param>
        /// <param name="importRule"></param>
        /// <param name="azureConverter"></param>
        private void ImportFromAzure(GraphServiceClient graphSvcClient, ImportRule importRule, AzureDevices azureConverter)
        {
            try
            {
                MqEventLog.LogInformation("ImportFromAzure:Getting list from :" + graphSvcClient.BaseUrl, MqEventLog.EventLogLevel.Verbose);

                AssetImportRule assetImportRule = new AssetImportRule(_session, importRule);
                ProgressOfItemsProcessed importProgress = new ProgressOfItemsProcessed()
                {
                    CurrentPage = 0,
                    LastItemProcessed = "",
                    PageSize = MAX_RESULTS_PER_QUERY_PAGE,
                    TotalProcessed = 0
                };

                //Get list of Azure devices
                Task<IGraphServiceDevicesCollectionPage> getDevicesTask = graphSvcClient.Devices.Request().GetAsync();

                waitForTask(getDevicesTask);
                if (getDevicesTask.Status == TaskStatus.RanToCompletion)
                {
                    var resultOfTask = getDevicesTask.Result;
                    MqEventLog.LogInformation("ImportFromAzure: Azure devices #:" + resultOfTask.Count, MqEventLog.EventLogLevel.Verbose);
                    IGraphServiceDevicesCollectionPage devicesPage = resultOfTask;
                    if (devicesPage != null && BeforeImport(azureConverter, importRule))
                    {
                        while (devicesPage != null && devicesPage.CurrentPage != null)
                        {
                            MqEventLog.LogInformation("ImportFromAzure: Azure devices #:" + devicesPage.Count, MqEventLog.EventLogLevel.Verbose);
                            assetImportRule.ImportPage(devicesPage.CurrentPage, azureConverter, importProgress, importRule);

                            if (!AfterPageImport_Azure(devicesPage, ref devicesPage, importProgress, importRule))
                            {
                                break;
                            }
                        }
                    }

                    MqEventLog.LogInformation("Finished importing for Tenant:" + importRule.TenantID
                            + ", total items processed: "
                            + importProgress.TotalProcessed, MqEventLog.EventLogLevel.Minimal);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ImportFromIntune(GraphServiceClient graphSvcClient, ImportRule importRule, IntuneDevice azureconverter)
        {
            try
            {
                MqEventLog.LogInformation("Getting list from intune :" + graphSvcClient.BaseUrl, MqEventLog.EventLogLevel.Minimal);

                AssetImportRule assetImportRule = new AssetImportRule(_session, importRule);
                ProgressOfItemsProcessed importProgress = new ProgressOfItemsProcessed()
                {
                    CurrentPage = 0,
                    LastItemProcessed = "",
                    PageSize = MAX_RESULTS_PER_QUERY_PAGE,
                    TotalProcessed = 0
                };

                var intuneDevices = new IntuneDevice(graphSvcClient);

                //Get list of Azure devices
                Task<IDeviceManagementManagedDevicesCollectionPage> getIntuneTask = graphSvcClient.DeviceManagement.ManagedDevices.Request().GetAsync();
                waitForTask(getIntuneTask);
                if (getIntuneTask != null && getIntuneTask.IsCompleted)
                {
                    var resultOfTask = getIntuneTask.Result;
                    MqEventLog.LogInformation("Intune devices #:" + resultOfTask.Count, MqEventLog.EventLogLevel.Minimal);
                    IDeviceManagementManagedDevicesCollectionPage devicesPage = resultOfTask;
                    if (devicesPage != null)
                    {
                        IExternalEntityConverter<Microsoft.Graph.ManagedDevice, AssetBase> tmpConv = azureconverter;
                        if (BeforeImport(tmpConv, importRule))
                        {
                            while (devicesPage != null && devicesPage.CurrentPage != null)
                            {
                                assetImportRule.ImportPage(devicesPage.CurrentPage, tmpConv, importProgress, importRule);
                                if (!AfterPageImport(devicesPage, ref devicesPage, importProgress, importRule))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    MqEventLog.LogInformation("Finished importing for Tenant:" + importRule.TenantID
                            + ", total items intune processed: "
                            + importProgress.TotalProcessed, MqEventLog.EventLogLevel.Minimal);
                }
                else
                {
                    MqEventLog.LogWarning("Intune didn't bring back any device:", MqEventLog.EventLogLevel.Minimal);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private bool BeforeImport<T>(IExternalEntityConverter<T, AssetBase> azureConverter, ImportRule importRule)
        {
            MqEventLog.LogInformation("BeforeImport", MqEventLog.EventLogLevel.Verbose);

            return true;
        }

        /// <summary>
        /// For Azure devices
        /// Get next page of devices if exists.
        /// </summary>
        /// <param name="devicesPage"></param>
        /// <param name="devicesPage2">Next devices page</param>
        /// <param name="importProgress"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        private bool AfterPageImport_Azure(IGraphServiceDevicesCollectionPage devicesPage, ref IGraphServiceDevicesCollectionPage devicesPage2, ProgressOfItemsProcessed importProgress, ImportRule rule)
        {
            bool bRetVal = false;
            if (devicesPage.NextPageRequest != null)
            {
                Task<IGraphServiceDevicesCollectionPage> devicesPage3 = devicesPage.NextPageRequest.GetAsync();
                if (devicesPage3.Wait(10000))
                {
                    bRetVal = true;
                    devicesPage2 = devicesPage3.Result;
                }

            }
            else
            {
                devicesPage = null;
            }

            return bRetVal;
        }

        private bool AfterPageImport(IDeviceManagementManagedDevicesCollectionPage devicesPage, ref IDeviceManagementManagedDevicesCollectionPage devicesPage2, ProgressOfItemsProcessed importProgress, ImportRule importRule)
        {
            bool bRetVal = false;

            // Update processed progress
            FieldValueCollection fVals = importRule.DtsRecord.FieldValuesToSave();
            fVals.Add(ConfigurationItem.DtsFields.Total_Processed, importProgress.TotalProcessed);
            if (devicesPage.NextPageRequest != null)
            {
                Task<IDeviceManagementManagedDevicesCollectionPage> nextPage = devicesPage.NextPageRequest.GetAsync();
                if (nextPage.Wait(10000))
                {
                    bRetVal = true;
                    devicesPage2 = nextPage.Result;
                }
            }
            importRule.DtsRecord.Update(fVals, true);
            // Check if large importProgress.TotalProcessed
            if (importProgress.TotalProcessed >= importRule.MaxToProcess && importRule.MaxToProcess > 0)
            {
                bRetVal = false;
                MqEventLog.LogInformation("Exiting the import because there's a limit of " + importRule.MaxToProcess, MqEventLog.EventLogLevel.Minimal);
            }            
            return bRetVal;
        }
        /// <summary>
        /// Wait for execution to complete
        /// </summary>
        /// <param name="tasky"></param>
        public void waitForTask(Task tasky)
        {
            try
            {
                
                wait_time = 0;
                while (tasky.Status == TaskStatus.Running || wait_time < Max_Waiting)
                {
                    wait_time += 100;
                    tasky.Wait(100);

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("WaitForTask crash:" + e, MqEventLog.EventLogLevel.Minimal);
            }
        }
        #endregion
    }

}
#endif
