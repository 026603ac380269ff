/*
 * Runs the console program's users and assets commands against a fresh TestStore and reads back
 * the saved records. Names in the input files become IDs of existing locations, organizations and
 * people, or stay as text where no match exists. A rule that is not due does nothing. A file that
 * cannot be read or converted saves nothing. Bad arguments make Main return 2. The failure tests
 * assert a single user record, so the store starts with one user, and a full users run brings it
 * to three.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using Xunit;

namespace RecordImporter.Tests
{
    public class ExcelImporterTests
    {
        /// <summary>
        /// These numbers are passed to Records, Find and SetValue to pick which records are read or
        /// changed.
        /// </summary>
        const int USERS = 2, ASSETS = 15, ACTIONS = 28;

        [Fact]
        public void Users_ImportsTheCsvWithConvertedValues()
        {
            using (TestStore store = new TestStore())
            {
                Assert.Contains("Number of SAVED records is: 2", store.Run("users"));
                JObject anna = store.Find(USERS, "Name", "asmith");
                Assert.Equal("Anna", (string)anna["FirstName"]);
                // Location holds "13" rather than the location text from the CSV, so the import
                // converts names to IDs.
                Assert.Equal("13", (string)anna["Location"]);
                Assert.Equal("Contoso Schools", (string)anna["Organization"]);
                Assert.Equal("Teacher", (string)anna["JobTitle"]);
                JObject brian = store.Find(USERS, "Name", "bjones");
                Assert.Equal("12", (string)brian["Location"]);
                Assert.Equal("Robotics", (string)brian["Department"]);
                Assert.Equal("Coach", (string)brian["JobTitle"]);
                // The expected ID is looked up by name in the store's JSON, so the check holds
                // whatever ID the Riverside Academy organization has.
                JObject org = (JObject)store.Json["Organizations"].First(o => (string)o["Name"] == "Riverside Academy");
                Assert.Equal((string)org["ID"], (string)brian["Organization"]);
            }
        }

        [Fact]
        public void Assets_ImportsTheXlsxWithIDsInPlaceOfNames()
        {
            using (TestStore store = new TestStore())
            {
                Assert.Contains("Number of SAVED records is: 3", store.Run("assets"));
                JObject projector = store.Find(ASSETS, "SerialNumber", "PJ-100");
                Assert.Equal("4", (string)projector["AssetType"]);
                Assert.Equal("13", (string)projector["Location"]);
                Assert.Equal("500", (string)projector["Allocated_To_Person"]);
                JObject laptop = store.Find(ASSETS, "SerialNumber", "LT-200");
                // A location or person name with no match is kept as given ("Mars Base", "None").
                // Exactly four locations remain, so no location is created for the unknown name.
                Assert.Equal("Mars Base", (string)laptop["Location"]);
                Assert.Equal("None", (string)laptop["Allocated_To_Person"]);
                Assert.Equal(4, store.Json["Locations"].Count());
                Assert.Equal("500", (string)store.Find(ASSETS, "SerialNumber", "LT-201")["Allocated_To_Person"]);
            }
        }

        [Fact]
        public void RuleNotDue_IsSkipped()
        {
            using (TestStore store = new TestStore())
            {
                // The first run saves two users. The second run starts right after it, and a
                // changed field is set in between. The second run saves nothing, and the count
                // stays at 3 (the one starting user plus the two imported), so the rule was
                // skipped rather than run again.
                store.Run("users");
                store.SetValue(USERS, 500, "FirstName", "Changed");
                Assert.DoesNotContain("SAVED", store.Run("users"));
                Assert.Equal(3, store.Records(USERS).Count);
            }
        }

        [Theory]
        [InlineData("users.txt")]
        [InlineData("users.xls")]
        public void FileNotRead_ImportsNothingAndLogsTheFailure(string fileName)
        {
            using (TestStore store = new TestStore())
            {
                // The ImportFiles value on record 1 of the actions set is pointed at a .txt or
                // .xls name. The run then fails, logs its error and leaves only the starting user.
                store.SetValue(ACTIONS, 1, "ImportFiles", fileName);
                Assert.Contains("Something wrong with import", store.Run("users"));
                Assert.Single(store.Records(USERS));
            }
        }

        [Fact]
        public void ConversionFails_ImportsNothingAndLogsTheFailure()
        {
            using (TestStore store = new TestStore())
            {
                // users.csv is overwritten with one row whose values cannot be converted. The
                // whole import fails, and no row is saved, not even partially.
                File.WriteAllText(Path.Combine(store.Dir, "Attachments", "1", "users.csv"), "Name,Organization\ncwhite,Hill School\n");
                Assert.Contains("Something wrong with import", store.Run("users"));
                Assert.Single(store.Records(USERS));
            }
        }

        [Theory]
        [InlineData(true, "Robotics", true)]
        [InlineData(false, "Robotics", false)]
        public void MissingDepartment_IsCreatedOnlyWhenTheMappingAllows(bool allowed, string department, bool created)
        {
            using (TestStore store = new TestStore())
            {
                // The mapping with FieldID 204 is the one governing Department, as the assertions
                // below read it. In both cases bjones ends up with "Robotics" as Department. Only
                // when CreateChoiceValIfMissing is true is a Roles entry with that name added.
                store.Edit(j => j["MappedFields"].First(m => (int)m["FieldID"] == 204)["CreateChoiceValIfMissing"] = allowed);
                store.Run("users");
                Assert.Equal(department, (string)store.Find(USERS, "Name", "bjones")["Department"]);
                Assert.Equal(created, store.Json["Roles"].Any(r => (string)r["Name"] == department));
            }
        }

        [Fact]
        public void WrongArguments_PrintTheUsage()
        {
            using (TestStore store = new TestStore())
            {
                // Main returns 2 in three cases: for an unknown command, for a store path with no
                // command, and for chromebook-files with an argument that is not a number.
                Assert.Equal(2, Program.Main(new[] { store.StorePath, "nonsense" }));
                Assert.Equal(2, Program.Main(new[] { store.StorePath }));
                Assert.Equal(2, Program.Main(new[] { store.StorePath, "chromebook-files", "x" }));
            }
        }
    }
}
