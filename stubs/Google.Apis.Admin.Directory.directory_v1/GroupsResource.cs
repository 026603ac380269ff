// Stands in for Google.Apis.Admin.Directory.directory_v1.GroupsResource (the groups.list call).
using System;
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class GroupsResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        public class ListRequest
        {
            public string Domain { get; set; }

            public string UserKey { get; set; }

            public Data.Groups Execute()
            {
                List<Group> found = new List<Group>();
                foreach (StoredGroup stored in DirectoryFile.Load().Groups)
                {
                    // With no UserKey this stub still filters by membership, whereas the API then
                    // lists every group of the domain or customer.
                    bool member = stored.Members != null
                        && stored.Members.Exists(m => string.Equals(m, UserKey, StringComparison.OrdinalIgnoreCase));
                    bool inDomain = string.IsNullOrEmpty(Domain)
                        || (stored.Email != null && stored.Email.EndsWith("@" + Domain, StringComparison.OrdinalIgnoreCase));
                    if (member && inDomain)
                    {
                        found.Add(new Group { Id = stored.Id, Email = stored.Email, Name = stored.Name });
                    }
                }
                Data.Groups result = new Data.Groups();
                result.GroupsValue = found.Count > 0 ? found : null;
                return result;
            }
        }
    }
}
