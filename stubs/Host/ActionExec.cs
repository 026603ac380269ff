// Stand-in for the host system's action executers (MqHRITActionExec): the web API client, which
// only logs the request, and the Google executer, which moves a device to an OU in the directory
// file that GOOGLE_DIRECTORY_FILE names.
using System;
using System.IO;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MqHRITActionExec
{
    public class BRAVOVIOWebAPIClient
    {
        private string _baseUrl;

        public BRAVOVIOWebAPIClient(MqCensusSessionCore session, string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public void syncMS(bool fullSync)
        {
            MqEventLog.LogInformation("Web API request: syncMS(fullSync=" + fullSync + ") sent to '" + _baseUrl + "'");
        }
    }

    public class GoogleActionExecuter : IExternalEntityActionExecuter
    {
        public void UpdateOU(string deviceId, string orgUnitPath, ImportRule rule)
        {
            string file = Environment.GetEnvironmentVariable("GOOGLE_DIRECTORY_FILE");
            JObject directory = JObject.Parse(File.ReadAllText(file));
            JObject device = ((JArray)directory["devices"]).OfType<JObject>().FirstOrDefault(d => (string)d["deviceId"] == deviceId);
            if (device == null)
            {
                MqEventLog.LogWarning("Google device " + deviceId + " not found");
                return;
            }
            device["orgUnitPath"] = orgUnitPath;
            File.WriteAllText(file, directory.ToString(Formatting.Indented));
            MqEventLog.LogInformation("Google device " + deviceId + " moved to OU " + orgUnitPath);
        }
    }
}
