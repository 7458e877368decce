/*
 * Exposes a SOAP method that maps an external CRM ID to the help desk company ID in the current
 * instance, gated by the API shared secret.
 */
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Web.SessionState;
using Jitbit.Utils;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    [WebService(Namespace = "http://www.jitbit.com/helpdesk-software/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class WebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns -1 or ID of the HelpDesk company linked with a given CRMID within a given instance
        /// </summary>
        [WebMethod(EnableSession=true)]
        public int? GetHdIdFromCrmId(string sharedSecret, int crmId)
        {
            // A wrong secret yields a null result rather than a SOAP fault.
            if (!Controllers.APIController.VerifySharedSecret(sharedSecret)) return null;
           
            var result = UserUtils.GetCompanyIdByCrmId(Instance.CurrentInstanceID, crmId);

            // A null lookup result becomes -1, which keeps it distinct from the null returned for
            // a rejected secret.
            return result ?? -1;
        }
    }
}
