// Stands in for the data classes of Google.Apis.Admin.Directory.directory_v1.Data (Admin Directory API v1).
using System;
using System.Collections.Generic;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }

        public string NextPageToken { get; set; }
    }

    public class ChromeOsDevice
    {
        public string DeviceId { get; set; }

        public string SerialNumber { get; set; }

        public string OrgUnitPath { get; set; }

        public string AnnotatedAssetId { get; set; }

        public string AnnotatedUser { get; set; }

        public string AnnotatedLocation { get; set; }

        public string Model { get; set; }

        public string MacAddress { get; set; }

        public string Status { get; set; }

        public string OsVersion { get; set; }

        public DateTime? LastSync { get; set; }
    }

    /// <summary>
    /// Unlike the library's Groups, this class has no NextPageToken, so a groups list here always
    /// arrives as one page.
    /// </summary>
    public class Groups
    {
        public IList<Group> GroupsValue { get; set; }
    }

    public class Group
    {
        public string Id { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }
    }

    public class UserLocation
    {
        public string Area { get; set; }

        public string BuildingId { get; set; }

        public string DeskCode { get; set; }

        public string FloorName { get; set; }

        public string FloorSection { get; set; }

        public string Type { get; set; }
    }
}
