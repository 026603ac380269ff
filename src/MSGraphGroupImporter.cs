using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace RecordImporter
{
    /// <summary>
    /// Imports the members of an Azure AD group into one of the system's user groups.
    /// </summary>
    class MSGraphGroupImporter
    {
        private UserImportRule _userImportRule;
        private MqCensusSessionCore _session;
        private GraphServiceClient _graphClient;

        public MSGraphGroupImporter(UserImportRule userImportRule, MqCensusSessionCore session, GraphServiceClient graphClient)
        {
            _userImportRule = userImportRule;
            _session = session;
            _graphClient = graphClient;
        }

        /// <summary>
        /// Reads every page of the group's members and imports the users among them. The work is
        /// done before this returns, so the task returned is already complete.
        /// </summary>
        public Task ImportUsers(Group group, string internalGroupName)
        {
            try
            {
                List<User> users = new List<User>();
                IGroupMembersCollectionWithReferencesPage page = _graphClient.Groups[group.Id].Members.Request().GetAsync().Result;
                while (page != null)
                {
                    users.AddRange(page.CurrentPage.OfType<User>());
                    page = page.NextPageRequest == null ? null : page.NextPageRequest.GetAsync().Result;
                }
                MqEventLog.LogInformation("MSGraphGroupImporter.ImportUsers: " + users.Count + " users in the group " + group.DisplayName, MqEventLog.EventLogLevel.Verbose);
                if (users.Count > 0)
                {
                    UserDataConverter userDataConverter = new UserDataConverter(_session);
                    userDataConverter.ImportRule = _userImportRule.ImpRuleDefinition;
                    DataTable table = new ImportToDataTableConverter(userDataConverter).Convert(users, _userImportRule.ImpRuleDefinition);
                    _userImportRule.ImpRuleDefinition.TotalProcessed += table.Rows.Count;
                    _userImportRule.Import(table, new[] { internalGroupName });
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return Task.FromException(ex);
            }
        }
    }
}
