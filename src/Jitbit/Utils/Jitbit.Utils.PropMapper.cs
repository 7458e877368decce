/*
 * Declares object-to-object copies whose bodies Riok.Mapperly supplies from the [Mapper]
 * attribute. Values move between properties with matching names. CopyTo overloads fill an existing
 * destination object, while From overloads return a new object of another type. The HttpMessage
 * copy is used by the Office 365 token retry.
 */
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.Integrations.ZapierIntegration;
using HelpDesk.Models;
using Riok.Mapperly.Abstractions;

namespace Jitbit.Utils
{
#nullable enable
	[Mapper]
	public static partial class PropMapper
	{
		//Http client requests
		public static partial void CopyTo(HttpMessage source, HttpMessage dest);

		//model to-model
		public static partial void CopyTo(AssetInfo source, AssetInfo dest);
		/// <summary>
		/// Source and destination types differ here, so only properties present on both by name
		/// carry over.
		/// </summary>
		public static partial void CopyTo(ViewTicketModel source, TicketDetailsModel dest);
		public static partial void CopyTo(TicketBasicInfo source, TicketBasicInfo dest);
		public static partial void CopyTo(UserInfo source, EditUserModel dest);
		public static partial void CopyTo(EmailTemplates source, EmailTemplates dest);

		//convert a db-model to a model, source-mapped
		public static partial AutomationTicketInfo? From(TicketBasicInfo source);

		public static partial AutomationTicketInfo? From(TicketBasicInfoWithBody source);

		public static partial EditUserModel? From(UserInfo source);

		public static partial EditTicketModel? From(ViewTicketModel source);

		public static partial ZapierTicketBasicInfo? From(AutomationTicketInfo source);
	}
#nullable disable
}
