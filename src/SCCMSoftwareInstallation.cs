#if DtsDbServerIsMsSql
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using RecordImporter.Options;
using VNDBUtils;
using MqHRITActionExec;

namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation() { }
    }

}
#endif
