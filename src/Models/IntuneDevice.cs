using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;

namespace RecordImporter.Models
{
    /// <summary>
    /// Converts Intune managed devices to assets. The rule's mapped fields are loaded by AssetImportRule.
    /// </summary>
    public class IntuneDevice : IExternalEntityConverter<ManagedDevice, AssetBase>
    {
        private MqCensusSessionCore _session;
        private ImportRule _rule;

        public IntuneDevice(MqCensusSessionCore session, GraphServiceClient graphClient, ImportRule rule)
        {
            _session = session;
            _rule = rule;
        }

        /// <summary>
        /// Without a session and rule this converter can't convert; the devices are read with the client.
        /// </summary>
        public IntuneDevice(GraphServiceClient graphClient)
        {
        }

        public FieldValueCollection AdditionalFieldValues { get; set; }

        public void Convert(ManagedDevice device, AssetBase asset)
        {
            asset.ExternalID = device.Id;
            asset.Name = device.DeviceName;
            asset.SerialNumber = device.SerialNumber;
            asset.AssetType = MqCenUtils.IfNullL(_rule.GetDefaultValues(_session.Projects.Get(VNProject.ProjTemplate.Assets)).GetValueS(Asset.DtsFields.AssetType));
        }

        public bool ValidateAdd(ManagedDevice device)
        {
            return true;
        }
    }
}
