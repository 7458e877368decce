// Stand-in: billing is not rebuilt. Every answer is "not paid"; no plan can be switched and no products are listed.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	public class AdminBillingModel
	{
		public static Task<AdminBillingModel> Create(int instanceId) => Task.FromResult(new AdminBillingModel());

		public Task<(bool Success, string Message)> UpgradePlan(string planName) => Task.FromResult((false, "Billing is not available."));

		public static Task<List<object>> FSGetAllProducts() => Task.FromResult(new List<object>());
	}
}
