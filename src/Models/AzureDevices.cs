/*
 * Maps a Microsoft Graph Device to an asset: Id becomes the external ID and DisplayName the name.
 * The asset type comes from the rule's defaults for the session's Assets project. ValidateAdd
 * accepts every device, so nothing is filtered out.
 */
using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;

namespace RecordImporter.Models
{
    /// <summary>
    /// Converts Azure AD devices to assets. The rule's mapped fields are loaded by AssetImportRule.
    /// </summary>
    public class AzureDevices : IExternalEntityConverter<Device, AssetBase>
    {
        private MqCensusSessionCore _session;
        private ImportRule _rule;

        public AzureDevices(MqCensusSessionCore session, ImportRule rule)
        {
            _session = session;
            _rule = rule;
        }

        public FieldValueCollection AdditionalFieldValues { get; set; }

        public void Convert(Device device, AssetBase asset)
        {
            asset.ExternalID = device.Id;
            asset.Name = device.DisplayName;
            asset.AssetType = MqCenUtils.IfNullL(_rule.GetDefaultValues(_session.Projects.Get(VNProject.ProjTemplate.Assets)).GetValueS(Asset.DtsFields.AssetType));
        }

        public bool ValidateAdd(Device device)
        {
            return true;
        }
    }
}
