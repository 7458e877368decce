/*
 * Builds a flat list of every non-archived ClickUp list that the configured token can reach, and
 * caches it per integration instance. GetAllLists walks teams, then spaces, then folders and the
 * lists inside them. It also collects lists that sit directly under a space. GetItems issues each
 * request and returns the parsed JSON, which is read dynamically.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{
    public static partial class ClickUp
    {
        public static async Task<List<(long, string, string, string)>> GetAllLists(IntegrationSettings integrationSettings)
        {
            if(_listCachePerInstance.TryGet(integrationSettings.InstanceID, out var list))
                return list;

            list = new();

            //GetTeams
            var resultObj = await GetItems("/team", integrationSettings);
            // Reassigning resultObj inside this loop does not disturb it, because foreach
            // evaluated resultObj.teams once before iterating. The nested loops over spaces and
            // folders rely on the same behaviour.
            foreach (var team in resultObj.teams)
            {
                resultObj = await GetItems($"/team/{team.id}/space?archived=false", integrationSettings);
                foreach (var space in resultObj.spaces)
                {
                    //SPACE LIST
                    resultObj = await GetItems($"/space/{space.id}/folder?archived=false", integrationSettings);
                    foreach (var folder in resultObj.folders)
                    {
                        resultObj = await GetItems($"/folder/{folder.id}/list?archived=false", integrationSettings);
                        foreach (var folderList in resultObj.lists)
                        {
                            // Each tuple holds list ID, list name, folder name and space name, in
                            // that order.
                            list.Add(((long)folderList.id, folderList.name, folder.name, space.name));
                        }
                    }

                    //// get space-level lists
                    resultObj = await GetItems($"/space/{space.id}/list?archived=false", integrationSettings);
                    foreach (var folderList in resultObj.lists)
                    {
                        // Space-level lists have no folder, so a single space fills the
                        // folder-name slot.
                        list.Add(((long)folderList.id, folderList.name, " ", space.name));
                    }
                }
            }

            _listCachePerInstance.AddOrUpdate(integrationSettings.InstanceID, list, TimeSpan.FromMinutes(20));
            return list;
        }

        private static async Task<dynamic> GetItems(string urlPath, IntegrationSettings integrationSettings)
        {
            // A null token still sends an Authorization header, with an empty value.
            var response = await JitbitHttpClient.SendAsync(new HttpMessage
            {
                RequestUri = new Uri(_baseUrl + urlPath),
                Headers = { { "Authorization", integrationSettings.ClieckUpToken ?? "" } }
            }, 10000, default, true);

            return JsonConvert.DeserializeObject(response);
        }
    }
}
