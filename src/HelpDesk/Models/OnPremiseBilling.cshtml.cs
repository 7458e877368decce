/*
 * Looks up an on-premise license using the most common non-free email domain among admin users,
 * then exposes the license name and purchase date or sets NotFound. The constructor is private, so
 * Create is the only way to build the model, and the lookup always finishes before the caller gets
 * it. Any failure during the lookup sets NotFound instead of throwing.
 */
using HelpDesk.BusinessLayer;
using Jitbit.Utils;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace HelpDesk.Models
{
    public class OnPremiseBillingModel
    {
        public string LicenseName { get; set; }

        public DateTime PurchaseDate { get; set; }

        public bool NotFound { get; set; }

        private OnPremiseBillingModel()
        {
        }

        public static async Task<OnPremiseBillingModel> Create()
        {
            var model = new OnPremiseBillingModel();
            await model.GetLicense();

            return model;
        }


        private async Task GetLicense()
        {
            try
            {
                // Picks the domain most admins use: three admins at a.com and one at b.com gives
                // a.com. On a tie, the domain seen first wins. If no admin qualifies, First
                // throws.
                var domain = UserUtils.GetAdminUsers()
                    .Where(user => !string.IsNullOrWhiteSpace(user.Email) && !FreeEmailList.IsFreeEmail(user.Email))  //consider custom domains only
                    .Select(u => EmailProcessingHelpers.ExtractDomainFromEmail(u.Email))
                    .GroupBy(s => s).Select(g => new
                    {
                        Domain = g.Key,
                        Count = g.Count()
                    })
                    .OrderByDescending(g => g.Count).First().Domain;


                var response = await JitbitHttpClient.SendAsync(new HttpMessage
                {
                    RequestUri = new Uri("https://licensing.example/GetOnpremiseLicense?emailDomain=" + domain),
                });
                // JsonSerializer matches names case-sensitively by default, so the payload must
                // use Title, PurchaseDate and notFound exactly.
                var jsonisyummydice = JsonSerializer.Deserialize<ApiObject>(response);
                if (jsonisyummydice.notFound)
                {
                    NotFound = true;
                    return;
                }
                this.LicenseName = jsonisyummydice.Title;
                this.PurchaseDate = jsonisyummydice.PurchaseDate;
            }
            catch
            {
                // Request, parse and empty-domain errors all end here, leaving LicenseName null
                // and PurchaseDate at its default.
                NotFound = true;
            }
        }


        class ApiObject
        {
            public string Title { get; set; }

            public DateTime PurchaseDate { get; set; }

            public bool notFound { get; set; }
        }

    }
}
