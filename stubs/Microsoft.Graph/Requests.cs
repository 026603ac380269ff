// Stands in for the Microsoft.Graph 4.x collection requests: GetAsync reads the tenant file named by the
// GRAPH_TENANT_FILE environment variable (at each call) and returns one page of "pageSize" items (default 100).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public abstract class CollectionRequest<T, TIPage, TPage, TRequest>
        where TPage : CollectionPage<T, TRequest>, TIPage, new()
        where TRequest : CollectionRequest<T, TIPage, TPage, TRequest>
    {
        private int skip;

        protected abstract IEnumerable<T> Items(JObject tenant);

        protected static List<TItem> Read<TItem>(JObject tenant, string key)
        {
            return ((JArray)tenant[key] ?? new JArray()).Select(i => i.ToObject<TItem>()).ToList();
        }

        /// <summary>
        /// Failures come back as a faulted task, not as a throw. There is no CancellationToken
        /// parameter, which Microsoft.Graph's GetAsync takes as an optional argument.
        /// </summary>
        public Task<TIPage> GetAsync()
        {
            try
            {
                string file = Environment.GetEnvironmentVariable("GRAPH_TENANT_FILE");
                if (string.IsNullOrEmpty(file))
                {
                    throw new InvalidOperationException("GRAPH_TENANT_FILE is not set");
                }
                JObject tenant = JObject.Parse(File.ReadAllText(file));
                int pageSize = tenant.Value<int?>("pageSize") ?? 100;
                List<T> all = Items(tenant).ToList();
                TPage page = new TPage();
                page.AddRange(all.Skip(skip).Take(pageSize));
                if (skip + pageSize < all.Count)
                {
                    TRequest next = (TRequest)MemberwiseClone();
                    next.skip = skip + pageSize;
                    page.NextPageRequest = next;
                }
                return Task.FromResult<TIPage>(page);
            }
            catch (Exception e)
            {
                return Task.FromException<TIPage>(e);
            }
        }
    }

    public class GraphServiceGroupsCollectionRequest : CollectionRequest<Group, IGraphServiceGroupsCollectionPage,
        GraphServiceGroupsCollectionPage, GraphServiceGroupsCollectionRequest>
    {
        private string filter;

        public GraphServiceGroupsCollectionRequest Filter(string value)
        {
            filter = value;
            return this;
        }

        protected override IEnumerable<Group> Items(JObject tenant)
        {
            List<Group> groups = Read<Group>(tenant, "groups");
            if (filter == null)
            {
                return groups;
            }
            // Only displayName eq '...' is understood here, compared case-insensitively, with ''
            // read as one quote. Any other OData filter, which Graph would evaluate on the
            // service, throws NotSupportedException.
            Match m = Regex.Match(filter, @"^\s*displayName\s+eq\s+'((?:[^']|'')*)'\s*$");
            if (!m.Success)
            {
                throw new NotSupportedException("Unsupported filter: " + filter);
            }
            string name = m.Groups[1].Value.Replace("''", "'");
            return groups.Where(g => string.Equals(g.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class GroupMembersCollectionWithReferencesRequest : CollectionRequest<DirectoryObject, IGroupMembersCollectionWithReferencesPage,
        GroupMembersCollectionWithReferencesPage, GroupMembersCollectionWithReferencesRequest>
    {
        private readonly string groupId;

        public GroupMembersCollectionWithReferencesRequest(string id)
        {
            groupId = id;
        }

        protected override IEnumerable<DirectoryObject> Items(JObject tenant)
        {
            JToken group = ((JArray)tenant["groups"] ?? new JArray()).FirstOrDefault(g => (string)g["id"] == groupId);
            // An unknown group fails here with InvalidOperationException, whereas Graph answers
            // 404 and the SDK throws ServiceException. Member IDs are looked up only among users,
            // so groups, devices and missing IDs are silently dropped.
            if (group == null)
            {
                throw new InvalidOperationException("Group not found: " + groupId);
            }
            List<User> users = Read<User>(tenant, "users");
            IEnumerable<string> ids = ((JArray)group["members"] ?? new JArray()).Select(i => (string)i);
            return ids.Select(id => users.FirstOrDefault(u => u.Id == id)).Where(u => u != null);
        }
    }

    public class GraphServiceDevicesCollectionRequest : CollectionRequest<Device, IGraphServiceDevicesCollectionPage,
        GraphServiceDevicesCollectionPage, GraphServiceDevicesCollectionRequest>
    {
        protected override IEnumerable<Device> Items(JObject tenant) => Read<Device>(tenant, "devices");
    }

    public class DeviceManagementManagedDevicesCollectionRequest : CollectionRequest<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage,
        DeviceManagementManagedDevicesCollectionPage, DeviceManagementManagedDevicesCollectionRequest>
    {
        protected override IEnumerable<ManagedDevice> Items(JObject tenant) => Read<ManagedDevice>(tenant, "managedDevices");
    }
}
