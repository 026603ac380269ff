namespace RecordImporter.Options
{
    /// <summary>
    /// The Azure application settings an import rule signs in to Microsoft Graph with.
    /// </summary>
    public class AzureAuthenticationProvider
    {
        public AzureAuthenticationProvider(string clientId, string secret, string serviceUrl, string tenantId)
        {
            ClientId = clientId;
            Secret = secret;
            ServiceUrl = serviceUrl;
            TenantId = tenantId;
        }

        public string ClientId { get; }
        public string Secret { get; }
        public string ServiceUrl { get; }
        public string TenantId { get; }
    }
}
