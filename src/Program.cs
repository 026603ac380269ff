/*
 * Console entry point. It checks the arguments, opens a session on the store file, runs one named
 * import job, and waits for background work before closing the session. A custom
 * SynchronizationContext is installed only around the job, so async void methods the job starts
 * register with it; Main then blocks until their count falls to zero. RunJob maps the job name to
 * an importer, and only chromebook-files takes numeric limits.
 */
using Google.Apis.Admin.Directory.directory_v1;
using MqCenCore;
using MqHRITActionExec;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace RecordImporter
{
    /// <summary>
    /// Starts one import job on a store: Excel.Users.Console &lt;store.json&gt; &lt;job&gt; [args].
    /// </summary>
    public static class Program
    {
        const string USAGE = "Usage: Excel.Users.Console <store.json> <job> [args]\n"
            + "Jobs: users | assets | chromebooks | google-ou | chromebook-files [maxFiles] [maxPerFile]\n"
            + "      | powerschool | powerschool-count [query] | powerschool-test | azure | azure-sync";

        /// <summary>
        /// This list must hold every name RunJob handles; a name missing here is rejected as a
        /// usage error before RunJob sees it.
        /// </summary>
        static readonly string[] JOBS = { "users", "assets", "chromebooks", "google-ou", "chromebook-files",
            "powerschool", "powerschool-count", "powerschool-test", "azure", "azure-sync" };

        /// <summary>
        /// Runs the job and waits for the imports it starts; 0 when done, 2 for a wrong or missing argument.
        /// </summary>
        public static int Main(string[] args)
        {
            // These stay zero unless chromebook-files is given the optional numbers; they go
            // unchanged to AssetImportRule.ImportFromFile.
            int maxFiles = 0;
            int maxPerFile = 0;
            // Example: "store.json chromebook-files 5 x" fails because x is not an integer, while
            // extra arguments after other jobs are never checked.
            if (args.Length < 2 || !File.Exists(args[0]) || Array.IndexOf(JOBS, args[1]) < 0
                || (args[1] == "chromebook-files" && ((args.Length > 2 && !int.TryParse(args[2], out maxFiles))
                    || (args.Length > 3 && !int.TryParse(args[3], out maxPerFile)))))
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }

            // ExcelDataReader needs the code page encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            MqCensusSessionCore session = new MqCensusSessionCore(args[0]);
            PendingOperations pending = new PendingOperations();
            // The context is installed on this thread only for the job. An async void method
            // started inside it captures it and reports start and end through OperationStarted and
            // OperationCompleted, while its continuations, posted through the base Post, run on
            // the thread pool.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(pending);
            try
            {
                RunJob(session, args, maxFiles, maxPerFile);
            }
            finally
            {
                // The context is restored even when RunJob throws; the exception then leaves Main
                // without waiting or closing the session.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // Returns at once if nothing was started, otherwise when the last tracked operation
            // completes.
            pending.WaitAll();
            session.CloseSession();
            return 0;
        }

        static void RunJob(MqCensusSessionCore session, string[] args, int maxFiles, int maxPerFile)
        {
            switch (args[1])
            {
                case "users":
                    new ExcelImporter(session).ImportUsers();
                    break;
                case "assets":
                    new ExcelImporter(session).ImportAssets();
                    break;
                case "chromebooks":
                // Both jobs loop over every Google asset rule, each with its own importer; the job
                // name only picks between importing devices and pushing updates to Google.
                case "google-ou":
                    foreach (ImportRule rule in ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.Google, session))
                    {
                        GoogleAssetImporter importer = new GoogleAssetImporter(new DirectoryService() { ApplicationName = "Excel.Users.Console" }, session, rule);
                        if (args[1] == "chromebooks")
                            importer.Import();
                        else
                            importer.UpdateDevicesInGoogle(new GoogleActionExecuter());
                    }
                    break;
                case "chromebook-files":
                    AssetImportRule.ImportFromFile(session, maxFiles, maxPerFile);
                    break;
                case "powerschool":
                    new PowerSchoolConnector().ImportUsers(session);
                    break;
                case "powerschool-count":
                    // An absent query is passed as an empty string.
                    new PowerSchoolConnector().GetStudentsCount(session, args.Length > 2 ? args[2] : "");
                    break;
                case "powerschool-test":
                    new PowerSchoolConnector().TestPowerSchoolExtensions(session);
                    break;
                case "azure":
                    new MSGraphImporter(session).SyncAll();
                    break;
                case "azure-sync":
                    new MSGraphImporter(session).sync();
                    break;
            }
        }

        /// <summary>
        /// Counts the async void operations started under it, so the start can wait for them.
        /// </summary>
        class PendingOperations : SynchronizationContext
        {
            /// <summary>
            /// The count changes only through Interlocked, since operations can finish on pool
            /// threads. Example: two start (0 to 1 resets the event, then 1 to 2) and both end (2
            /// to 1, then 1 to 0 sets it), which releases WaitAll.
            /// </summary>
            int _count;
            /// <summary>
            /// The event starts set, so a job with no async work never blocks.
            /// </summary>
            readonly ManualResetEventSlim _idle = new ManualResetEventSlim(true);

            public override void OperationStarted()
            {
                if (Interlocked.Increment(ref _count) == 1)
                    _idle.Reset();
            }

            public override void OperationCompleted()
            {
                if (Interlocked.Decrement(ref _count) == 0)
                    _idle.Set();
            }

            public void WaitAll()
            {
                _idle.Wait();
            }
        }
    }
}
