// Stands in for the Microsoft.Graph 4.x collection page interfaces and classes: a page is the list of its items,
// with CurrentPage and NextPageRequest (null on the last page).
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>
    /// In Microsoft.Graph 4.x, CollectionPage takes only the item type and also has AdditionalData,
    /// and each page's NextPageRequest is typed as a request interface with a private setter; here
    /// it is a public, settable property typed as the request class.
    /// </summary>
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
    }

    public class CollectionPage<T, TRequest> : List<T>, ICollectionPage<T>
    {
        public IList<T> CurrentPage => this;

        public TRequest NextPageRequest { get; set; }
    }

    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group>
    {
        GraphServiceGroupsCollectionRequest NextPageRequest { get; }
    }

    public interface IGraphServiceDevicesCollectionPage : ICollectionPage<Device>
    {
        GraphServiceDevicesCollectionRequest NextPageRequest { get; }
    }

    public interface IDeviceManagementManagedDevicesCollectionPage : ICollectionPage<ManagedDevice>
    {
        DeviceManagementManagedDevicesCollectionRequest NextPageRequest { get; }
    }

    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject>
    {
        GroupMembersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class GraphServiceGroupsCollectionPage
        : CollectionPage<Group, GraphServiceGroupsCollectionRequest>, IGraphServiceGroupsCollectionPage
    {
    }

    public class GraphServiceDevicesCollectionPage
        : CollectionPage<Device, GraphServiceDevicesCollectionRequest>, IGraphServiceDevicesCollectionPage
    {
    }

    public class DeviceManagementManagedDevicesCollectionPage
        : CollectionPage<ManagedDevice, DeviceManagementManagedDevicesCollectionRequest>, IDeviceManagementManagedDevicesCollectionPage
    {
    }

    public class GroupMembersCollectionWithReferencesPage
        : CollectionPage<DirectoryObject, GroupMembersCollectionWithReferencesRequest>, IGroupMembersCollectionWithReferencesPage
    {
    }
}
