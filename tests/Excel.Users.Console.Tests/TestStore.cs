/*
 * Gives each test its own copy of stubs/data in a fresh temp folder. Jobs run through Program.Main
 * with the copy's store.json as the first argument, and the tests read or edit that JSON directly.
 * Edits go straight to the file, so they take effect only if made before Run or Open. Environment
 * variables point the Google and Graph sources at files in the copy. Because these are
 * process-wide, the assembly attribute turns off parallel test runs.
 */
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecordImporter.Tests
{
    /// <summary>
    /// A temporary copy of stubs/data; runs jobs through the program's start on it and reads the store back.
    /// </summary>
    sealed class TestStore : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps stores apart. The folder itself is created by the copy
        /// loop when the first file is written.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        public string StorePath { get { return Path.Combine(Dir, "store.json"); } }

        public TestStore()
        {
            string data = AppContext.BaseDirectory;
            // Walks up from the test binary folder until some parent holds stubs/data. If none
            // does, GetDirectoryName finally returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(data, "stubs", "data")))
                data = Path.GetDirectoryName(data);
            data = Path.Combine(data, "stubs", "data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the subfolder layout intact in the copy.
                string target = Path.Combine(Dir, Path.GetRelativePath(data, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // These settings are process-wide, so the most recently created TestStore decides
            // which files the jobs read.
            Environment.SetEnvironmentVariable("GOOGLE_DIRECTORY_FILE", Path.Combine(Dir, "google_directory.json"));
            Environment.SetEnvironmentVariable("GRAPH_TENANT_FILE", Path.Combine(Dir, "graph_tenant.json"));
        }

        /// <summary>Runs the job through Program.Main and returns what it logged.</summary>
        public string Run(params string[] jobArgs)
        {
            // Console output is captured for the run, and the old writer is restored in finally
            // even if Main or the assertion throws. Any non-zero exit code fails the test.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { StorePath }.Concat(jobArgs).ToArray()));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public MqCensusSessionCore Open()
        {
            return new MqCensusSessionCore(StorePath);
        }

        public JObject Json
        {
            // Parses the file on every access, so each read sees the latest run. Changes to the
            // returned object are saved only through Edit.
            get { return JObject.Parse(File.ReadAllText(StorePath)); }
        }

        public void Edit(Action<JObject> edit)
        {
            JObject json = Json;
            edit(json);
            File.WriteAllText(StorePath, json.ToString());
        }

        public static JArray Records(JObject json, int projectID)
        {
            // Throws if no project has that ID. Callers receive the raw record objects, each with
            // ID and Values.
            return (JArray)json["Projects"].First(p => (int)p["ID"] == projectID)["Records"];
        }

        public List<JObject> Records(int projectID)
        {
            return Records(Json, projectID).Select(r => (JObject)r["Values"]).ToList();
        }

        /// <summary>The values of the first record whose field holds the value, or null.</summary>
        public JObject Find(int projectID, string field, string value)
        {
            // Compares as strings, so numbers must be passed in the stored text form. A missing
            // field reads as null and never matches a non-null value.
            return Records(projectID).FirstOrDefault(v => (string)v[field] == value);
        }

        public void SetValue(int projectID, int recordID, string field, string value)
        {
            // Throws if no record has that ID. The value is always stored as a string.
            Edit(j => Records(j, projectID).First(r => (int)r["ID"] == recordID)["Values"][field] = value);
        }

        public void Dispose()
        {
            // Deletes the whole copy recursively, including files written by runs.
            Directory.Delete(Dir, true);
        }
    }
}
