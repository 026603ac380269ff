// Stands in for Microsoft.Graph 4.x GraphServiceClient and its request builders (Groups, Groups[id].Members,
// Devices, DeviceManagement.ManagedDevices). The credential is accepted and never asked for a token.
using System;
using System.Collections.Generic;
using Azure.Core;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
        }

        public string BaseUrl => "https://graph.microsoft.com/v1.0";

        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder();

        public RequestBuilder<GraphServiceDevicesCollectionRequest> Devices =>
            new RequestBuilder<GraphServiceDevicesCollectionRequest>(() => new GraphServiceDevicesCollectionRequest());

        public DeviceManagementRequestBuilder DeviceManagement => new DeviceManagementRequestBuilder();
    }

    public class RequestBuilder<TRequest>
    {
        private readonly Func<TRequest> create;

        public RequestBuilder(Func<TRequest> create)
        {
            this.create = create;
        }

        /// <summary>
        /// Only a parameterless Request() is offered here. Microsoft.Graph request builders also
        /// have a Request overload that takes query and header options.
        /// </summary>
        public TRequest Request() => create();
    }

    public class GraphServiceGroupsCollectionRequestBuilder
    {
        public GroupRequestBuilder this[string id] => new GroupRequestBuilder(id);

        public GraphServiceGroupsCollectionRequest Request() => new GraphServiceGroupsCollectionRequest();
    }

    public class GroupRequestBuilder
    {
        private readonly string groupId;

        public GroupRequestBuilder(string id)
        {
            groupId = id;
        }

        public RequestBuilder<GroupMembersCollectionWithReferencesRequest> Members =>
            new RequestBuilder<GroupMembersCollectionWithReferencesRequest>(() => new GroupMembersCollectionWithReferencesRequest(groupId));
    }

    public class DeviceManagementRequestBuilder
    {
        public RequestBuilder<DeviceManagementManagedDevicesCollectionRequest> ManagedDevices =>
            new RequestBuilder<DeviceManagementManagedDevicesCollectionRequest>(() => new DeviceManagementManagedDevicesCollectionRequest());
    }
}
