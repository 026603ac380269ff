using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace RecordImporter.Tests
{
    public class AssetImportRuleTests
    {
        const int ASSETS = 15;

        static string DropFolder(TestStore store)
        {
            return Path.Combine(store.Dir, "ExternalImports", "ChromeOsDevices");
        }

        [Fact]
        public void ChromebookFiles_UpdatesKnownAssetsAndDeletesTheFile()
        {
            using (TestStore store = new TestStore())
            {
                int count = store.Records(ASSETS).Count;
                Assert.Contains("Updated 2 assets with external ids:\ndev-1001, dev-1004", store.Run("chromebook-files"));
                Assert.Equal("/Students/Grade10", (string)store.Find(ASSETS, "tSID", "dev-1001")["Organizational_Unit"]);
                Assert.Equal("HP Chromebook 14", (string)store.Find(ASSETS, "tSID", "dev-1004")["Model"]);
                Assert.Equal("42", (string)store.Find(ASSETS, "tSID", "dev-1004")["Source_Type"]);
                Assert.Null((string)store.Find(ASSETS, "tSID", "dev-1004")["Brand"]);
                Assert.Equal(count, store.Records(ASSETS).Count);
                Assert.Empty(Directory.GetFiles(DropFolder(store)));
            }
        }

        [Fact]
        public void ChromebookFiles_WithAPerFileLimit_UpdatesThatManyAndKeepsTheFile()
        {
            using (TestStore store = new TestStore())
            {
                // With the arguments 0 and 1, only the first device in the file (dev-1001) is
                // applied. dev-1004 keeps its old unit, and the file is not deleted but stays
                // behind with a .processing extension.
                store.Run("chromebook-files", "0", "1");
                Assert.Equal("/Students/Grade10", (string)store.Find(ASSETS, "tSID", "dev-1001")["Organizational_Unit"]);
                Assert.Equal("/Staff/IT", (string)store.Find(ASSETS, "tSID", "dev-1004")["Organizational_Unit"]);
                Assert.Single(Directory.GetFiles(DropFolder(store), "*.processing"));
            }
        }

        [Fact]
        public void ConvertToXML_WritesAFileThatImportFromFileReads()
        {
            using (TestStore store = new TestStore())
            {
                // The sample is deleted first, so the only file ImportFromFile can find is the
                // page.xml written below.
                File.Delete(Path.Combine(DropFolder(store), "ChromeOSDevices_sample.xml"));
                MqCensusSessionCore session = store.Open();
                VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
                ImportRule rule = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.Google, session)[0];
                GoogleAssetDataConverter converter = new GoogleAssetDataConverter(assets, session, rule, "", DateTime.MinValue);
                // The ampersand, percent sign and space make the check a round trip through the
                // XML writer's escaping. The values must come back unchanged after import.
                ChromeOsDevice[] devices = { new ChromeOsDevice { DeviceId = "dev-1002", SerialNumber = "CB1002", Model = "Model & Co 100%", OrgUnitPath = "/A B" } };
                converter.ConvertToXML(devices, new ExtDataConversionParams { OutputFolderPath = DropFolder(store), OutputFileName = "page.xml" });

                AssetImportRule.ImportFromFile(session, 0, 0);
                Assert.Equal("Model & Co 100%", (string)store.Find(ASSETS, "tSID", "dev-1002")["Model"]);
                Assert.Equal("/A B", (string)store.Find(ASSETS, "tSID", "dev-1002")["Organizational_Unit"]);
            }
        }

        /// <summary>
        /// Three rows give one of each outcome. CB1002 matches an existing serial number and is
        /// updated, and TotalSynchronized becomes 1. NEW-1 has type 2 and is created, so TotalAdded
        /// is 1. NEW-2 has an empty Type and is not created, so TotalErrors is 1.
        /// </summary>
        [Fact]
        public void ImportDataTable_UpdatesMatchesCreatesNewOnesAndCountsRowsWithoutAType()
        {
            using (TestStore store = new TestStore())
            {
                MqCensusSessionCore session = store.Open();
                ImportRuleCollection rules = new ImportRuleCollection(session);
                rules.GetByProjectRedonly(ASSETS, MqRulesNET.ImportRuleType.tByFileExcelAssets);
                ImportRule rule = rules[0];
                // The rule's stored mappings are replaced, so only these three columns drive the
                // import. The Serial column is mapped to the serial-number field that the match
                // and the Find calls use.
                rule.MappedFields.Clear();
                rule.MappedFields.Add(new MappedField(session, rule.ID) { ExternalFieldName = "Serial", FieldID = Asset.DtsFields.SerialNumber.ID });
                rule.MappedFields.Add(new MappedField(session, rule.ID) { ExternalFieldName = "Type", FieldID = Asset.DtsFields.AssetType.ID });
                rule.MappedFields.Add(new MappedField(session, rule.ID) { ExternalFieldName = "Title", FieldID = Asset.DtsFields.Name.ID });
                DataTable table = new DataTable();
                table.Columns.Add("Serial");
                table.Columns.Add("Type");
                table.Columns.Add("Title");
                table.Rows.Add("CB1002", "1", "Updated");
                table.Rows.Add("NEW-1", "2", "Created");
                table.Rows.Add("NEW-2", "", "No type");

                AssetImportRule importRule = new AssetImportRule(session, rule);
                importRule.Import(table);
                Assert.Equal("Updated", (string)store.Find(ASSETS, "SerialNumber", "CB1002")["Name"]);
                // Source_Name is not among the mapped columns, yet the updated record carries
                // "Excel assets", so the import sets it.
                Assert.Equal("Excel assets", (string)store.Find(ASSETS, "SerialNumber", "CB1002")["Source_Name"]);
                Assert.Equal("2", (string)store.Find(ASSETS, "SerialNumber", "NEW-1")["AssetType"]);
                Assert.Null(store.Find(ASSETS, "SerialNumber", "NEW-2"));
                Assert.Equal(new[] { 1, 1, 1 }, new[] { rule.TotalSynchronized, rule.TotalAdded, rule.TotalErrors });
            }
        }
    }
}
