// Stand-in: billing is not rebuilt, so there is no per-tech price to calculate.
using System.Threading;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer
{
	public static class PerTechPricingCalculationJob
	{
		public static Task Start(CancellationToken token) => Task.CompletedTask;
	}
}
