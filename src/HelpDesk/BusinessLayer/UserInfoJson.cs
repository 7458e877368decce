/*
 * Interfaces that narrow a user object to the fields the API serializes. The derived ones add
 * company data, or the IsTech flag worked out for ticket subscribers.
 */
namespace HelpDesk.BusinessLayer
{
	//the parts of UserInfo that the API returns
	public interface IUserInfoLiteForJson
	{
		int UserID { get; }
		string Username { get; }
		string Email { get; }
		string FirstName { get; }
		string LastName { get; }
		string FullName { get; }
	}

	public interface IUserInfoLiteWithCompanyForJson : IUserInfoLiteForJson
	{
		int? CompanyId { get; }
		string CompanyName { get; }
	}

	public interface ISubscriberForJson : IUserInfoLiteForJson
	{
		bool IsTech { get; }
	}
}
