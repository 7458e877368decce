/*
 * Builds a list of full names for the Bitbucket repositories the configured account is a member
 * of, with the most recently updated first. It does this by requesting one API page at a time and
 * following each page's next link until none is returned.
 */
using HtmlAgilityPack;
using Jitbit.Utils;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{
    public static partial class Bitbucket
    {

        public static async Task<List<string>> GetBitbucketRepos(int instanceId)
        {
            var integrationSettings = Settings.Get(instanceId).Integration;
            var retval = new List<string>();
            var url = $"https://bitbucket.org/api/2.0/repositories?role=member&sort=-updated_on";
            //repeat until next link is empty
            dynamic values;
            do
            {
                // Each page request sends the username and password from this instance's
                // integration settings as basic authorization.
                var stringResponse = await JitbitHttpClient.SendAsync(new HttpMessage()
                {
                    RequestUri = new Uri(url),
                    BasicAuthorization = (integrationSettings.BitbucketUsername, integrationSettings.BitbucketPassword)
                });
                values = JsonConvert.DeserializeObject(stringResponse);
                // The page's "values" array holds the repository objects, and each object
                // contributes its full_name.
                foreach (var value in values.values)
                    retval.Add(value.full_name.ToString());

                //get next link
                if (values.next != null)
                    url = values.next.ToString();
                    
            } while (values.next != null);
            // When the loop ends, the list holds the names from every page in the order they were
            // received.
            return retval;
        }
    }

}
