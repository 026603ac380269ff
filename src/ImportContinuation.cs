/*
 * Tracks how far an import got so that an interrupted run can resume. The last imported item is
 * kept in a field of the import rule's configuration record. SetResumePoint and ClearResumePoint
 * only add that field to a caller's save collection. The constructor reads the field's value and
 * the time of its latest change once. LastImportCompleted and IsPageAlreadyProcessed use the
 * stored item to decide whether to skip work, while GetLastCompletedImportTS searches the field's
 * history for the latest time it was cleared, which marks a finished run.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Rules for an imports that allow the importer to decide how to treat an import that
    /// was stopped partway through.
    /// </summary>
    public class ImportContinuation
    {
        MqCenCore.ImportRule _importRule;

        private string _lastImportedItem;

        private DateTime _lastImportedTimestamp;

        /// <summary>
        /// The timestamp falls back to DateTime.MinValue when the field has no recorded change.
        /// </summary>
        public ImportContinuation(ImportRule importRule)
        {
            _importRule = importRule;
            _lastImportedItem = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem);
            DtsRecHistoryChange hist = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.LastImportedItem);
            if (hist != null)
                _lastImportedTimestamp = hist.TimeStamp;
            else
                _lastImportedTimestamp = DateTime.MinValue;
        }

        public string LastImportedItemInDB
        {
            get { return _lastImportedItem; }
        }

        public DateTime LastImportedTimestamp
        {
            get { return _lastImportedTimestamp; }
        }

        /// <summary>
        /// The Last item imported in the db gets cleared when the import is complete.  
        /// Meaning if there IS an item in the db, then the last run of the import flaged it to stop i progress.
        /// Also check the timestamp.  If it's been more than an x minutes 
        /// then assume the last run was stopped, crashed, or something so
        /// like it stopped.
        /// </summary>
        /// <returns></returns>
        public bool LastImportCompleted()
        {
            // The age is measured from the latest change of the stored item. Example: an item set
            // 200 minutes ago gives 200 > 180, so the result is false, while one set 30 minutes
            // ago gives true. With no history, the span from MinValue far exceeds the limit and
            // gives false.
            int minutesLimit = 180;
            bool lastImportCompleted = true;


            if (string.IsNullOrEmpty(LastImportedItemInDB))
            { lastImportCompleted = true; }
            else
            {
                // History is read again here rather than using the timestamp cached by the
                // constructor.
                DtsRecHistoryChange timestampLastChange =  _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.LastImportedItem);
                DateTime lastchangeTimestamp = DateTime.MinValue;

                if (timestampLastChange != null)
                    lastchangeTimestamp = timestampLastChange.TimeStamp;
                TimeSpan ts = DateTime.Now.Subtract(lastchangeTimestamp);
                if (ts.TotalMinutes > minutesLimit)
                    lastImportCompleted = false;
                else
                    lastImportCompleted = true;

            }

            return lastImportCompleted;
        }

        public bool IsPageAlreadyProcessed(string lastItemInPage, ProgressOfItemsProcessed importProgress)
        {
            bool alreadyDone = false;
            // The comparison is ordinal. With a stored item of "B200", a page ending at "B150"
            // compares below it and is skipped, while one ending at "B250" is processed. Skipping
            // is right only when pages come in ascending ordinal order. A null lastItemInPage
            // sorts before any string, so it is skipped too.
            if (string.IsNullOrEmpty(LastImportedItemInDB) == false
                && string.CompareOrdinal(lastItemInPage, LastImportedItemInDB) <= 0)
            {
                alreadyDone = true;
                this._importRule.Logger.LogInformation(
                    "The last sync was not complete. Skipping the current page of the import until reaching item: "
                    + LastImportedItemInDB
                    + " which was the last item sync'ed in the database. The last item in this current page to sync is "
                    + lastItemInPage + ".\nCurrent query page: "
                    + importProgress.CurrentPage + ".\nRunning total processed:"
                    + importProgress.TotalProcessed
                    + " items, for Tenant ID:" + _importRule.TenantID);
            }
            return alreadyDone;
        }

        private  void ResetLastRunTime()
        {
            // This only lowers LastRun. If the last completed import is earlier than the recorded
            // last run, LastRun is set back to it and saved at once.
            DateTime ts = GetLastCompletedImportTS();
            if (ts < _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun))
            {

                FieldValueCollection flds = _importRule.DtsRecord.FieldValuesToSave();
                flds.Add(ConfigurationItem.DtsFields.LastRun, ts);
                _importRule.DtsRecord.Update(flds);
                MqEventLog.LogInformation("Resetting the last run of the import for Tenant "
                    + _importRule.TenantID + " to " + ts, 
                    MqEventLog.EventLogLevel.Minimum);
                
            }
        }

        public DateTime GetLastCompletedImportTS()
        {
            DateTime ts = DateTime.MinValue;
            DtsRecHistoryQuery qryhist = new DtsRecHistoryQuery(_importRule.DtsRecord.Project);
            int[] fldIDs = new int[] { ConfigurationItem.DtsFields.LastImportedItem.ID };

            // The filter selects history entries where the item field's value became empty, which
            // is what ClearResumePoint writes at the end of a run. Without such an entry the
            // result stays MinValue.
            if (qryhist.GetMostRecent(DateTime.MinValue, _importRule.DtsRecord.ID, fldIDs, " tCurrentValue='' "))
            {
                DtsRecHistoryChange chg = qryhist.Changes.FirstOrDefault();
                if (chg != null)
                    ts = chg.TimeStamp;
            }
            return ts;
        }
        public void SetResumePoint(string lastItemImported, FieldValueCollection saveFlds)
        {
            // A null or empty item adds nothing, so the save leaves the earlier resume point in
            // place.
            if (!string.IsNullOrEmpty(lastItemImported))
            {
                saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, lastItemImported);
            }
        }
        public void ClearResumePoint(FieldValueCollection saveFlds)
        {
            // Writing an empty value marks the run complete for LastImportCompleted and creates
            // the history entry that GetLastCompletedImportTS looks for.
            saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, "");
        }
    }
}
