// Stands in for Google.Apis.Admin.Directory.directory_v1.DirectoryService (Admin Directory API v1 client),
// answering from the JSON file named by the GOOGLE_DIRECTORY_FILE environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        /// <summary>
        /// Unlike the library's client, this one takes no initializer or credentials, and every
        /// request reads the JSON file instead of calling the Admin API.
        /// </summary>
        public DirectoryService()
        {
            Chromeosdevices = new ChromeosdevicesResource();
            Groups = new GroupsResource();
        }

        public string Name
        {
            get { return "admin"; }
        }

        public string ApplicationName { get; set; }

        public ChromeosdevicesResource Chromeosdevices { get; }

        public GroupsResource Groups { get; }
    }

    // The JSON file's contents; read anew on each request.
    internal class DirectoryFile
    {
        public List<ChromeOsDevice> Devices { get; set; }

        public List<StoredGroup> Groups { get; set; }

        public static DirectoryFile Load()
        {
            string path = Environment.GetEnvironmentVariable("GOOGLE_DIRECTORY_FILE");
            DirectoryFile file = JsonConvert.DeserializeObject<DirectoryFile>(File.ReadAllText(path));
            if (file.Devices == null)
            {
                file.Devices = new List<ChromeOsDevice>();
            }
            if (file.Groups == null)
            {
                file.Groups = new List<StoredGroup>();
            }
            return file;
        }
    }

    internal class StoredGroup
    {
        public string Id { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }

        public List<string> Members { get; set; }
    }
}
