/*
 * Runs the Google asset import end to end on a throwaway copy of the store, then reads the store's
 * JSON or the directory file back to check what was created, updated, moved or logged. Each test
 * builds its own TestStore and may edit rule fields or the directory file first. It then runs a
 * job through the program's entry point. A few tests instead call GoogleUser and GoogleLocation
 * directly, with a rule loaded from the same store. Tests never share a store, because a run
 * changes both store.json and the directory file.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RecordImporter.Tests
{
    public class GoogleAssetImporterTests
    {
        /// <summary>
        /// ASSETS and ACTIONS are project IDs in the store, for asset records and import rules.
        /// GOOGLE_RULE is the record ID of the Google rule inside ACTIONS, which SetValue needs
        /// because it addresses records by ID.
        /// </summary>
        const int ASSETS = 15, ACTIONS = 28, GOOGLE_RULE = 3;

        [Fact]
        public void Chromebooks_CreatesNewDevicesThenUpdatesThem()
        {
            // Running the job twice checks that the second run matches devices by tSID and updates
            // them instead of adding new records.
            using (TestStore store = new TestStore())
            {
                store.Run("chromebooks");
                JObject created = store.Find(ASSETS, "tSID", "dev-1003");
                Assert.Equal("CB1003", (string)created["SerialNumber"]);
                Assert.Equal("1", (string)created["AssetType"]);
                Assert.Equal("Lenovo 300e Chromebook", (string)created["Model"]);
                Assert.Equal("3", (string)created["IntegrationSource"]);
                Assert.Equal("Acer Chromebook 311", (string)store.Find(ASSETS, "tSID", "dev-1001")["Model"]);
                // The count is taken after the first run so that the second run can be compared
                // against it.
                int count = store.Records(ASSETS).Count;

                store.Run("chromebooks");
                Assert.Equal(count, store.Records(ASSETS).Count);
                JObject rule = store.Find(ACTIONS, "Name", "Google ChromeOS");
                // After the second run the rule reports 5 synchronized items.
                Assert.Equal("5", (string)rule["Total_Synchronized2"]);
                // The ?? fallback lets a missing or null LastImportedItem count as empty, since
                // the finished run leaves no resume point.
                Assert.Equal("", (string)rule["LastImportedItem"] ?? "");
            }
        }

        [Fact]
        public void GoogleOu_MovesOnlyTheMismatchedDeviceInQuery95()
        {
            using (TestStore store = new TestStore())
            {
                store.Run("google-ou");
                // The move is checked in the directory file itself, because the run writes org
                // unit changes back there. Only dev-1004 ends in /Staff/IT, while dev-1002 stays
                // in /Students.
                JArray devices = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(store.Dir, "google_directory.json")))["devices"];
                Assert.Equal("/Staff/IT", (string)devices.First(d => (string)d["deviceId"] == "dev-1004")["orgUnitPath"]);
                Assert.Equal("/Students", (string)devices.First(d => (string)d["deviceId"] == "dev-1002")["orgUnitPath"]);
            }
        }

        [Theory]
        [InlineData("SN", "SN")]
        [InlineData("SNB", "SNa")]
        public void ResumePoint_SkipsTheDonePagesAndIsClearedAtTheEnd(string donePage, string nextPage)
        {
            using (TestStore store = new TestStore())
            {
                // Builds 150 devices. The first 100 get the donePage prefix on serials 2000 to
                // 2099, and the last 50 get the nextPage prefix on 2100 to 2149. With the resume
                // point at donePage+2099, everything up to and including that item is skipped. The
                // two cases give both groups either one prefix or different ones.
                JObject directory = new JObject(new JProperty("devices", new JArray(Enumerable.Range(0, 150).Select(i =>
                    new JObject(new JProperty("deviceId", "d" + (2000 + i)), new JProperty("serialNumber", (i < 100 ? donePage : nextPage) + (2000 + i)))))));
                File.WriteAllText(Path.Combine(store.Dir, "google_directory.json"), directory.ToString());
                // The rule is loaded through the library and its LastImportedItem is written
                // before the run, so the run starts as if resuming at that item.
                ImportRule rule = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.Google, store.Open())[0];
                FieldValueCollection resumePoint = rule.DtsRecord.FieldValuesToSave();
                resumePoint.Add(ConfigurationItem.DtsFields.LastImportedItem, donePage + "2099");
                rule.DtsRecord.Update(resumePoint);
                string log = store.Run("chromebooks");
                // The log line shows that the skip path ran. The resume item itself is not
                // imported, while the first and last items after it are.
                Assert.Contains("Skipping the current page of the import until reaching item: " + donePage + "2099", log);
                Assert.Null(store.Find(ASSETS, "SerialNumber", donePage + "2099"));
                Assert.NotNull(store.Find(ASSETS, "SerialNumber", nextPage + "2100"));
                Assert.NotNull(store.Find(ASSETS, "SerialNumber", nextPage + "2149"));
                // Finishing the import resets the resume point to an empty string.
                Assert.Equal("", (string)store.Find(ACTIONS, "Name", "Google ChromeOS")["LastImportedItem"]);
            }
        }

        [Fact]
        public void MaxToProcess_ImportsExactlyThatMany()
        {
            using (TestStore store = new TestStore())
            {
                // A MaxToProcess of 2 caps the run. The processed total is 2, the device found by
                // its model is imported, and dev-1003 is not.
                store.SetValue(ACTIONS, GOOGLE_RULE, "MaxToProcess", "2");
                store.Run("chromebooks");
                JObject rule = store.Find(ACTIONS, "Name", "Google ChromeOS");
                Assert.Equal("2", (string)rule["Total_Processed2"]);
                Assert.NotNull(store.Find(ASSETS, "Model", "Acer Chromebook 311"));
                Assert.Null(store.Find(ASSETS, "tSID", "dev-1003"));
            }
        }

        [Theory]
        [InlineData(ImportRule.ImportNewEnum.Group_No, false, true)]
        [InlineData(ImportRule.ImportNewEnum.Group_OnlyNew, true, false)]
        public void ImportNewItems_DecidesWhatIsCreatedAndUpdated(ImportRule.ImportNewEnum setting, bool creates, bool updates)
        {
            using (TestStore store = new TestStore())
            {
                // The enum is stored as its integer value in text form, like every other field
                // that SetValue writes.
                store.SetValue(ACTIONS, GOOGLE_RULE, "ImportNewItems", ((int)setting).ToString());
                store.Run("chromebooks");
                Assert.Equal(creates, store.Find(ASSETS, "tSID", "dev-1003") != null);
                Assert.Equal(updates, (string)store.Find(ASSETS, "tSID", "dev-1001")["Model"] != null);
            }
        }

        [Fact]
        public void GetVZGroups_JoinsDirectoryGroupsAndOUGroups()
        {
            using (TestStore store = new TestStore())
            {
                // Three mappings for the Google rule: one by directory group name and two by org
                // unit path. For a user in /Staff/IT the expected result is "Pupils;Staff". So
                // /Staff matches as a parent of the user's unit, /Students does not match, and
                // Pupils comes from a directory group the user belongs to.
                store.Edit(j => j["MappedGroups"] = JArray.FromObject(new[]
                {
                    new { RuleID = GOOGLE_RULE, ExternalName = "Students", InternalName = "Pupils" },
                    new { RuleID = GOOGLE_RULE, ExternalName = "/Staff", InternalName = "Staff" },
                    new { RuleID = GOOGLE_RULE, ExternalName = "/Students", InternalName = "Young" }
                }));
                ImportRule rule = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.Google, store.Open())[0];
                string groups = new GoogleUser().GetVZGroups("/Staff/IT", "ann@district.example", rule, "district.example", new DirectoryService());
                Assert.Equal("Pupils;Staff", groups);
            }
        }

        [Fact]
        public void GetGoogleGroups_ListsTheUsersGroupsOrNull()
        {
            // The store is never read here. Its constructor still points GOOGLE_DIRECTORY_FILE at
            // a fresh copy of the directory file.
            using (TestStore store = new TestStore())
            {
                GoogleUser user = new GoogleUser();
                Assert.Equal(new[] { "Teachers" }, user.GetGoogleGroups("carol@district.example", "district.example", new DirectoryService()));
                // An address unknown to the directory yields null rather than an empty array.
                Assert.Null(user.GetGoogleGroups("nobody@district.example", "district.example", new DirectoryService()));
            }
        }

        [Fact]
        public void ComvertTo_TakesTheCountryFromTheOrganizationAndBlanksDesk()
        {
            // Only Country is set on the organization. Country comes from it, City is blank, and
            // BuildingId, FloorSection and DeskCode map to Building_School, Room and
            // RoomSubLocation. Area and FloorName are not asserted.
            OrganizationAccount org = new OrganizationAccount { Country = "USA" };
            MqUtilsNET.LocationBase location = GoogleLocation.ComvertTo(new UserLocation { Area = "Desk", BuildingId = "B1", FloorName = "2", FloorSection = "East", DeskCode = "D7" }, org);
            Assert.Equal("USA", location.Country);
            Assert.Equal("", location.City);
            Assert.Equal("B1", location.Building_School);
            Assert.Equal("East", location.Room);
            Assert.Equal("D7", location.RoomSubLocation);
        }
    }
}
