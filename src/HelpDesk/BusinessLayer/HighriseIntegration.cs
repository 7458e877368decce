/*
 * Looks up a Highrise person by email for an instance and returns the first match's person object
 * as JSON text, or null when the search returns an empty list. The instance's API token is sent as
 * the Basic auth user name, with a fixed placeholder password.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Jitbit.Utils;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
    public static partial class Integrations
    {
        public static class HighriseIntegration
        {
            public static async Task<string> SearchContact(string email, int instanceId)
            {
                //https://developers.highrisehq.com/people/search-people

                var settings = Settings.Get(instanceId).Integration;

                // A null email is searched as an empty string, and escaping keeps characters such
                // as + or & intact in the query.
                var url = $"{settings.HighriseUrl}/people/search.json?criteria[email]={Uri.EscapeDataString(email ?? "")}";
                var token = settings.HighriseToken;

                var result = JsonConvert.DeserializeObject<System.Collections.Generic.List<dynamic>>(
                    await Jitbit.Utils.JitbitHttpClient.SendAsync(new HttpMessage()
                    {
                        BasicAuthorization = (token, "doesnt matter"),
                        RequestUri = new Uri(url),
                        Headers = { { "user-agent", "Jitbit Helpdesk (https://helpdesk.example/support/)" } }
                    }, 10000));

                if (result.Any())
                    return result.First().person.ToString();

                return null;
            }
        }
    }
}
