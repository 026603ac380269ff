// Stands in for the Microsoft.Graph 4.x model classes (Entity, DirectoryObject, User, Group, Device, ManagedDevice):
// only the properties the importer reads, all strings.
namespace Microsoft.Graph
{
    /// <summary>
    /// In Microsoft.Graph 4.x these classes carry many more properties, with Entity also having
    /// ODataType and AdditionalData and DirectoryObject having DeletedDateTime; here only the
    /// listed properties exist.
    /// </summary>
    public class Entity
    {
        public string Id { get; set; }
    }

    public class DirectoryObject : Entity
    {
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string EmployeeId { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Mail { get; set; }
    }

    public class Device : DirectoryObject
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
    }

    public class ManagedDevice : Entity
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OperatingSystem { get; set; }
        public string OsVersion { get; set; }
        public string UserPrincipalName { get; set; }
        public string AzureADDeviceId { get; set; }
    }
}
