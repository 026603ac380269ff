/*
 * Works out which local groups a Google user belongs to by combining mapped Google group
 * memberships with groups mapped from the user's OU. The group names are fetched from the
 * Directory API.
 */
using MqUtilsNET;
using Google.Apis.Admin.Directory.directory_v1.Data;

using System;
using System.Collections.Generic;

using Google.Apis.Admin.Directory.directory_v1;
using MqCenCore;

namespace RecordImporter
{
    class GoogleUser
    {

        /// <summary>
        /// Returns a semicolon-joined list, for example "A;B" for external-group mapping "A" and OU
        /// mapping "B". It returns an empty string when either argument is empty or anything
        /// throws.
        /// </summary>
        public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule, string googleDomain, DirectoryService directorySvc)
        {
            string VZgroups = "";
            try
            {
                if (!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
                {
                    // Google groups are fetched only when some mapping uses a real external group;
                    // if every mapping is an OU, the API call is skipped.
                    if (!rule.MappedGroups.AllExternalGroupsAreOUs())
                    {
                        VZgroups = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, googleDomain, directorySvc));
                    }
                    // The separator is added only when external groups produced something, so an
                    // OU-only result has no leading semicolon.
                    if (VZgroups != "")
                        VZgroups += ";";


                    VZgroups += rule.MappedGroups.GetGroupsListFromOU(userOU);


                    

                    MqEventLog.LogInformation("User " + userGoogleID + " should be mapped to the VZ groups [" + VZgroups + "] ");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);


            }

            return VZgroups;
        }

        public List<string> GetGoogleGroups(string userGoogleID, string googleDomain, DirectoryService directorySvc)
        {
            // Stays null when Google returns no group list or the call fails, so callers see null
            // rather than an empty list in those cases.
            List<string> googleList = null;
            string logText = "Groups of user: " + userGoogleID;
            try
            {
                GroupsResource.ListRequest request = directorySvc.Groups.List();

                
                
                request.Domain = googleDomain;
                request.UserKey = userGoogleID;

                

                // List groups.
                Google.Apis.Admin.Directory.directory_v1.Data.Groups groups = request.Execute();
                IList<Google.Apis.Admin.Directory.directory_v1.Data.Group> groupList = groups.GroupsValue;
                
                if (groupList != null)
                {
                    googleList = new List<string>();
                    foreach (Google.Apis.Admin.Directory.directory_v1.Data.Group group in groupList)
                    {
                        googleList.Add(group.Name);
                        logText += "\n" + group.Name;
                    }
                }

                
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
            // Logged even after an error, listing whichever group names were collected, one per
            // line.
            MqEventLog.LogInformation(logText);
            return googleList;
        }



    }
}
