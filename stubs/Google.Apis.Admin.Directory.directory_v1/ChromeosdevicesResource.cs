// Stands in for Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource (the chromeosdevices.list call).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class ChromeosdevicesResource
    {
        /// <summary>
        /// customerId is ignored here; the API uses it to choose the account whose devices are
        /// listed.
        /// </summary>
        public ListRequest List(string customerId)
        {
            return new ListRequest();
        }

        public class ListRequest
        {
            public enum OrderByEnum
            {
                AnnotatedLocation,
                AnnotatedUser,
                LastSync,
                Notes,
                Serialnumber,
                Status
            }

            public enum SortOrderEnum
            {
                ASCENDING,
                DESCENDING
            }

            public enum ProjectionEnum
            {
                BASIC,
                FULL
            }

            public int? MaxResults { get; set; }

            public OrderByEnum? OrderBy { get; set; }

            public SortOrderEnum? SortOrder { get; set; }

            public ProjectionEnum? Projection { get; set; }

            public string Query { get; set; }

            public string PageToken { get; set; }

            public ChromeOsDevices Execute()
            {
                IEnumerable<ChromeOsDevice> devices = DirectoryFile.Load().Devices;
                if (!string.IsNullOrEmpty(Query))
                {
                    foreach (string term in Query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = term.Split(':', 2);
                        string field = parts[0].ToLowerInvariant() == "id" ? "SerialNumber" : parts[0];
                        string value = parts.Length > 1 ? parts[1] : "";
                        PropertyInfo property = typeof(ChromeOsDevice).GetProperty(field,
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        devices = devices.Where(d => property != null
                            && string.Equals(Convert.ToString(property.GetValue(d)), value, StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                }
                // Only Serialnumber ordering is applied in this stub; the API also sorts by the
                // other OrderBy values.
                if (OrderBy == OrderByEnum.Serialnumber)
                {
                    devices = devices.OrderBy(d => d.SerialNumber, StringComparer.Ordinal);
                    if (SortOrder == SortOrderEnum.DESCENDING)
                    {
                        devices = devices.Reverse();
                    }
                }
                List<ChromeOsDevice> all = devices.ToList();
                // Page tokens here are plain integer offsets; the API's tokens are opaque strings.
                int offset = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken);
                int size = MaxResults ?? 100;
                List<ChromeOsDevice> page = all.Skip(offset).Take(size).ToList();
                ChromeOsDevices result = new ChromeOsDevices();
                result.Chromeosdevices = page.Count > 0 ? page : null;
                result.NextPageToken = offset + size < all.Count ? (offset + size).ToString() : null;
                return result;
            }
        }
    }
}
