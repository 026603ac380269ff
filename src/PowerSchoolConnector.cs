/*
 * Runs PowerSchool user operations once per import rule. Each public method loads the session's
 * PowerSchool user import rules and gets an OAuth token for each rule through
 * GetAuthenticationToken. It then passes that token, with a UserImportRule, to a
 * PowerSchoolImporter that counts students, imports users or tests extensions. Rules are handled
 * one after another, and the token wait for each is bounded by the 12-hour constant. The entry
 * points are async void, so callers cannot await them, and every failure they catch is only
 * logged.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;

namespace RecordImporter
{
  public class PowerSchoolConnector
  {
    /// <summary>
    /// Maximum milliseconds to wait for the Power School import to finish.
    /// Currently to 12 hrs.
    /// </summary>
    const int MAX_WAITING_IMPORT_USERS_FROM_PS = 43200000;
    public PowerSchoolConnector()
    {
    }

    /// <summary>
    /// Unlike ImportUsers, this method runs every loaded rule whether or not it is due. Each rule's
    /// count is awaited before the next rule starts.
    /// </summary>
    public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - Start");
        List<ImportRule> importRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);
        // A null list logs the "no import rules" message. An empty list skips the loop and logs
        // only Start and End.
        if (importRules != null)
        {
          if (importRules.Count > 0)
          {
            var usersProject = session.Projects.GetUsersProject();
            foreach (var r in importRules)
            {
              MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount. Executing # rule: {r.ID}");

              UserImportRule userImportRule = new UserImportRule(session, r);
              var taskAuthToken = GetAuthenticationToken(r);
              // Wait blocks this thread until the token task ends or the limit passes. On timeout
              // it returns false, and the rule is skipped with nothing logged.
              if (taskAuthToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
              {
                string strAuthToken = taskAuthToken.Result;
                // Only whether the token is empty is logged; the token itself is masked. A failed
                // token request still yields an empty token, which is passed to the importer.
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount authToken=" + (string.IsNullOrEmpty(strAuthToken) ? "<empty>" : "***"));
                PowerSchoolImporter svr = new PowerSchoolImporter(userImportRule, session, strAuthToken);
                // An exception thrown here goes to the outer catch, so no later rule runs.
                await svr.GetStudentCount(conditionsQuery);
              }
            }
          }
        }
        else
        {
          MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.LogAlways);
        }

        MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - End");
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);				
      }
    }

    /// <summary>
    /// The property names match the JSON keys exactly, so Json.NET maps them without attributes.
    /// Only access_token is read.
    /// </summary>
    private class PowerSchoolOAuth
    {
      public string access_token { get; set; }
      public string token_type { get; set; }
      public string expires_in { get; set; }
    }

    /// <summary>
    /// Sends a client-credentials grant with a Basic header built from "clientID:secret". For
    /// example, "abc" and "xyz" give "YWJjOnh5eg==". Any exception returns an empty string instead
    /// of propagating.
    /// </summary>
    public async Task<string> GetAuthenticationToken(ImportRule rule)
    {
      try
      {
        string strResponse = "";
        string strURL = rule.ServiceURL;
        string strClientID = rule.ClientID;
        string strClientSecret = rule.SecretKey;
        MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + strURL + "; strClientID=" + strClientID + "; strClientSecret=***");
        string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{strClientID}:{strClientSecret}"));
        var baseAddress = new Uri(strURL);

        using var httpClient = new HttpClient { BaseAddress = baseAddress };
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Basic {authToken}");
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
        string data = "grant_type=client_credentials";

        httpRequestMessage.Content = new StringContent(data, Encoding.UTF8, "application/x-www-form-urlencoded");

        // Resuming off the captured context matters here because every caller blocks on this task
        // with Wait.
        using var response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        // On a non-success status the response body stays empty. Json.NET then returns null for
        // it, so reading access_token throws and the catch returns "".
        if (response.IsSuccessStatusCode)
        {
          strResponse = await response.Content.ReadAsStringAsync();
        }

        var jsonObject = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);

        return jsonObject.access_token;
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
        return "";
      }
    }

    /// <summary>
    /// Only rules whose IsTimeToRun returns true are imported. Both the token request and the
    /// import are waited on with the same 12-hour limit.
    /// </summary>
    public async void ImportUsers(MqCensusSessionCore session)
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start");
        List<ImportRule> importRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);

        // 2024/06/24 || If it is not time to Run the import then remove it from the list.
        if (importRules != null)
        {
          // Rules that are not due are dropped. If none remain, nothing runs and only Start and
          // End are logged.
          importRules = importRules.Where(r => r.IsTimeToRun()).ToList();

          if (importRules.Count > 0)
          {
            MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers. Executing # rules: {importRules.Count}");
            var usersProject = session.Projects.GetUsersProject();
            foreach (var r in importRules)
            {
              MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers. Executing # rule: {r.ID}");

              UserImportRule userImportRule = new UserImportRule(session, r);
              var taskAuthToken = GetAuthenticationToken(r);
              if (taskAuthToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
              {
                string strAuthToken = taskAuthToken.Result;
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken=" + (string.IsNullOrEmpty(strAuthToken) ? "<empty>" : "***"));
                PowerSchoolImporter svr = new PowerSchoolImporter(userImportRule, session, strAuthToken);
                var taskImport = svr.Import();
                // If the import faults, Wait throws an AggregateException. The outer catch then
                // logs it, and the remaining rules are not processed.
                if (taskImport.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                {
                  MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users");
                  // Last-run data is recorded only after the import finishes within the limit. On
                  // timeout it is left unchanged.
                  r.SetLastRunData();    // 2024/06/24
                }
                else
                {
                  MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                }
              }
            }
          }
        }
        else
        {
          MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.LogAlways);
        }

        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End");
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);				
      }
    }

    /// <summary>
    /// Follows the same per-rule token-then-importer path as GetStudentsCount, with no IsTimeToRun
    /// filter, but calls the importer's extension test instead.
    /// </summary>
    public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
    {
      try
      {
        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - Start");
        List<ImportRule> importRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);
        if (importRules != null)
        {
          if (importRules.Count > 0)
          {
            MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: {importRules.Count}");
            var usersProject = session.Projects.GetUsersProject();
            foreach (var r in importRules)
            {
              MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: {r.ID}");

              UserImportRule userImportRule = new UserImportRule(session, r);
              var taskAuthToken = GetAuthenticationToken(r);
              if (taskAuthToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
              {
                string strAuthToken = taskAuthToken.Result;
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions authToken=" + (string.IsNullOrEmpty(strAuthToken) ? "<empty>" : "***"));
                PowerSchoolImporter svr = new PowerSchoolImporter(userImportRule, session, strAuthToken);
                await svr.TestPowerSchoolExtensions();
              }
            }
          }
        }
        else
        {
          MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.LogAlways);
        }

        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - End");
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);				
      }
    }

    public void SyncCharges(MqCensusSessionCore session)
    {
      try
      {
        MqEventLog.LogInformation("SyncCharges");
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    /// <summary>
    /// Returns the list of ids of the record in the project that don't have a related transaction. 
    /// </summary>
    /// <param name="session"></param>
    /// <param name="project"></param>
    /// <returns></returns>
    private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
    {
      // Stays null if loading the IDs throws, so the caller receives null rather than an empty
      // array.
      int[] ids = null;

      try
      {
        DtsRecordCollection recs = project.Records;
        SQLStatementBuilder stm = new SQLStatementBuilder();
        // Selects records whose Related_Money_Transaction field is null, meaning those with no
        // linked transaction yet.
        stm.AddCondition_IsNull("Related_Money_Transaction");

        ids = recs.GetIDs(stm);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return ids;
    }
  }
}
