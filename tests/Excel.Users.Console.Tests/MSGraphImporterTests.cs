/*
 * Runs the Microsoft Graph jobs, azure and azure-sync, on a fresh store copy and checks the
 * imported users and devices, the Azure rule's LastRun and the captured log. USERS, ASSETS and
 * ACTIONS are store project IDs, matching the other test classes.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace RecordImporter.Tests
{
    public class MSGraphImporterTests
    {
        const int USERS = 2, ASSETS = 15, ACTIONS = 28;

        [Fact]
        public void Azure_ImportsGroupMembersAndDevicesOfEveryPage()
        {
            using (TestStore store = new TestStore())
            {
                // One run must put users into their mapped groups and import devices from both
                // device sources, including entries past the first page.
                store.Run("azure");
                Assert.Equal("Teachers", (string)store.Find(USERS, "Name", "bob.brown@contoso.example")["UserGroups"]);
                Assert.Equal("Students", (string)store.Find(USERS, "Name", "david.davis@contoso.example")["UserGroups"]);
                JObject desktop = store.Find(ASSETS, "tSID", "aad-dev-3");
                Assert.Equal("2", (string)desktop["AssetType"]);
                Assert.Equal("HP", (string)desktop["Manufacturer"]);
                Assert.Equal("INT-SN-3", (string)store.Find(ASSETS, "tSID", "intune-3")["SerialNumber"]);
            }
        }

        [Fact]
        public void AzureSync_SyncsWhenTheScheduleIsDueOnly()
        {
            using (TestStore store = new TestStore())
            {
                // The first run finds the schedule due, logs an incremental sync and stamps
                // LastRun. The run straight after it therefore logs no sync at all.
                Assert.Contains("syncMS(fullSync=False)", store.Run("azure-sync"));
                Assert.NotNull(store.Find(ACTIONS, "Name", "Azure")["LastRun"]);
                Assert.DoesNotContain("syncMS", store.Run("azure-sync"));
            }
        }

        [Fact]
        public void MappedGroupMissingFromTheTenant_ImportsNothingAndTheRunGoesOn()
        {
            using (TestStore store = new TestStore())
            {
                // The mapping to a group that is absent from the tenant is inserted first, so the
                // run meets it before the valid ones. Nothing lands in Staff, yet the four tenant
                // users and the devices still import.
                store.Edit(j => ((JArray)j["MappedGroups"]).Insert(0, JObject.FromObject(new { RuleID = 5, ExternalName = "Nobody's Group", InternalName = "Staff" })));
                store.Run("azure");
                Assert.Null(store.Find(USERS, "UserGroups", "Staff"));
                Assert.Equal(4, store.Records(USERS).Count(u => (string)u["Name"] != null && ((string)u["Name"]).EndsWith("@contoso.example")));
                Assert.NotNull(store.Find(ASSETS, "tSID", "intune-1"));
            }
        }
    }
}
