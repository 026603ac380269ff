/*
 * Runs the PowerSchool jobs against a local HTTP server fed from the store copy's
 * powerschool.json, and checks users, locations, organizations, rule state and logs.
 * PowerSchoolStore starts that server on a free port and redirects the PowerSchool rule's
 * ServiceURL to it before any job runs. Disposing it stops the server, then deletes the store. The
 * last two tests use no server: they call ImportToDataTableConverter directly with the PowerSchool
 * rule loaded from the store.
 */
using MqCenCore;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RecordImporter.Tests
{
    public class PowerSchoolConnectorTests
    {
        /// <summary>
        /// PS_RULE is the PowerSchool rule's record ID in ACTIONS. Record 1 of the SETTINGS project
        /// holds TypesToImport_PowerSchool.
        /// </summary>
        const int USERS = 2, ACTIONS = 28, SETTINGS = 90, PS_RULE = 4;

        /// <summary>A store copy whose PowerSchool rule points at the server stand-in, started on a free port.</summary>
        sealed class PowerSchoolStore : IDisposable
        {
            public TestStore Store = new TestStore();
            PowerSchoolServer.Server _server;

            public PowerSchoolStore()
            {
                // Binding port 0 lets the operating system pick a free port. The port is read and
                // the listener released so that the server can bind it.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The server serves the data file inside the store copy, so a test that edits
                // powerschool.json before running changes what the server returns.
                _server = new PowerSchoolServer.Server(port, Path.Combine(Store.Dir, "powerschool.json"));
                _server.Start();
                // The URL is written into the store file, so every job run afterwards talks to
                // this server.
                Store.SetValue(ACTIONS, PS_RULE, "ServiceURL", "http://127.0.0.1:" + port + "/");
            }

            public void Dispose()
            {
                // The server is stopped first, so its data file stays in place for as long as the
                // server runs.
                _server.Dispose();
                Store.Dispose();
            }
        }

        [Fact]
        public void Powerschool_ImportsStudentsAndStaffIntoTheirGroups()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                TestStore store = ps.Store;
                store.Run("powerschool");
                // S1001 is checked for its group, organization, location, student category and the
                // locker taken from an extension field. S1003 must be left out.
                JObject emma = store.Find(USERS, "Name", "S1001");
                Assert.Equal("Students", (string)emma["UserGroups"]);
                Assert.Equal("Springfield District", (string)emma["Organization"]);
                Assert.Equal("13", (string)emma["Location"]);
                Assert.Equal(((int)UserAccount.CategoryEnum.nStudents).ToString(), (string)emma["Category"]);
                Assert.Equal("A12", (string)emma["Locker"]);
                Assert.Null(store.Find(USERS, "Name", "S1003"));
                JObject teacher = store.Find(USERS, "Name", "T9201");
                Assert.Equal("Teachers", (string)teacher["UserGroups"]);
                // Staff locations are country/state/school paths, and exactly one USA location may
                // exist, so the country is reused instead of duplicated.
                Assert.Equal("USA/IL/Roosevelt Elementary", (string)teacher["Location"]);
                Assert.Single(store.Json["Locations"], l => (string)l["ShortName"] == "USA");
                // D9001 is imported too, the district becomes an Organizations entry, and a
                // completed run stamps LastRun.
                Assert.NotNull(store.Find(USERS, "Name", "D9001"));
                Assert.Contains(store.Json["Organizations"], o => (string)o["Name"] == "Springfield District");
                Assert.NotNull(store.Find(ACTIONS, "Name", "PowerSchool")["LastRun"]);
            }
        }

        [Fact]
        public void NewSchoolsInOneState_ShareItsLocation()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                string data = Path.Combine(ps.Store.Dir, "powerschool.json");
                // Renaming one school makes it new to the store. Exactly one IL location must
                // result, with parent 10 and two children, so the new school joins the existing
                // state.
                File.WriteAllText(data, File.ReadAllText(data).Replace("Lincoln High", "Lincoln Middle"));
                ps.Store.Run("powerschool");
                JToken state = ps.Store.Json["Locations"].Single(l => (string)l["ShortName"] == "IL");
                Assert.Equal(10, (int)state["ParentID"]);
                Assert.Equal(2, ps.Store.Json["Locations"].Count(l => (int)l["ParentID"] == (int)state["ID"]));
            }
        }

        [Fact]
        public void PowerschoolCount_LogsEachSchoolAndTheDistrictTotal()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                // The extra argument is passed to the job as a filter. The log numbers each school
                // with its count and ends with the district sum, 2 + 2 = 4.
                string log = ps.Store.Run("powerschool-count", "school_enrollment.enroll_status==A");
                Assert.Contains("1) Lincoln High = 2\r\n2) Roosevelt Elementary = 2\r\n", log);
                Assert.Contains("District total = 4", log);
            }
        }

        [Fact]
        public void PowerschoolTest_LogsTheConvertedRows()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                // The test job only logs rows, each as a source field, the target field and number
                // in parentheses, and the value. USERS still holds its single original record, so
                // nothing was imported.
                string log = ps.Store.Run("powerschool-test");
                Assert.Contains("local_id (Login Name-201) = S1001", log);
                Assert.Contains("EXT.u_students_extension.locker (Locker-255) = A12", log);
                Assert.Single(ps.Store.Records(USERS));
            }
        }

        [Fact]
        public void WrongSecret_ImportsNothingAndTheRuleStaysDue()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                // With a wrong secret the log shows an empty token and no user is added. LastRun
                // stays null, so the rule is still due on the next run.
                ps.Store.SetValue(ACTIONS, PS_RULE, "SecretKey", "wrong");
                Assert.Contains("authToken=<empty>", ps.Store.Run("powerschool"));
                Assert.Single(ps.Store.Records(USERS));
                Assert.Null(ps.Store.Find(ACTIONS, "Name", "PowerSchool")["LastRun"]);
            }
        }

        [Fact]
        public void OnlyStudentsInTheSetting_SkipsStaff()
        {
            using (PowerSchoolStore ps = new PowerSchoolStore())
            {
                // Limiting the setting to Students imports S2001, while no record ends up in the
                // Teachers group.
                ps.Store.SetValue(SETTINGS, 1, "TypesToImport_PowerSchool", "Students");
                ps.Store.Run("powerschool");
                Assert.NotNull(ps.Store.Find(USERS, "Name", "S2001"));
                Assert.Null(ps.Store.Find(USERS, "UserGroups", "Teachers"));
            }
        }

        [Fact]
        public void MaximumItems_LimitsTheConvertedRows()
        {
            using (TestStore store = new TestStore())
            {
                // With MaximumItems set to 3, the five input objects become only the first three
                // rows, in input order.
                store.SetValue(ACTIONS, PS_RULE, "MaximumItems", "3");
                ImportRule rule = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, store.Open())[0];
                string[] items = { "a", "b", "c", "d", "e" };
                var table = new ImportToDataTableConverter(null).Convert(items.Select(i => new { Name = i }).ToList(), rule);
                Assert.Equal(new[] { "a", "b", "c" }, table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Name"]));
            }
        }

        [Fact]
        public void NestedConversion_KeepsIntAndDateValues()
        {
            using (TestStore store = new TestStore())
            {
                ImportRule rule = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, store.Open())[0];
                DateTime entry = new DateTime(2023, 8, 21);
                var students = new[] { new { name = new { first_name = "Emma" }, grade_level = 10, entry_date = entry } }.ToList();
                // ConvertPropertiesInLowerLevels flattens nested members into dotted column names
                // such as name.first_name. Values come out as text: the int as "10" and the date
                // in the current culture's short date form.
                var table = new ImportToDataTableConverter(null) { ConvertPropertiesInLowerLevels = true }.Convert(students, rule);
                System.Data.DataRow row = table.Rows[0];
                Assert.Equal("Emma", row["name.first_name"]);
                Assert.Equal("10", row["grade_level"]);
                Assert.Equal(entry.ToShortDateString(), row["entry_date"]);
            }
        }
    }
}
