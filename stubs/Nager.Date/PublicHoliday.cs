// Stands in for the Nager.Date package's holiday item.
using System;

namespace Nager.Date.Model
{
	public class PublicHoliday
	{
		public DateTime Date { get; set; }
		/// <summary>False for a holiday kept only in some regions of the country.</summary>
		public bool Global { get; set; }
	}
}
