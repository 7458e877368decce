/*
 * A parameter attribute that keeps empty strings as empty instead of letting model binding turn
 * them into null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HelpDesk.Controllers
{
	[AttributeUsage(AttributeTargets.Parameter)]
	public class AllowEmptyParamAttribute : DisplayFormatAttribute
	{
		public AllowEmptyParamAttribute()
		{
			ConvertEmptyStringToNull = false;
		}
	}
}
