/*
 * A user record mapped from database rows, carrying login, profile, role flags and links to a
 * company and department, with several values loaded lazily on first read. CompanyName,
 * CompanyNotes, DepartmentName and the saved-filters JSON use the string "\0" as a not-yet-loaded
 * marker, so a null in those fields means the value was already looked up and is absent. IsTech
 * and the allowed tech categories use null as their marker instead. Saved filters are read from
 * and written to the UserSavedFilters table, and writes also refresh the cached copy. Equality and
 * hashing depend only on UserID. CompanyInfo and AvatarImg are plain row shapes with no behaviour.
 */
using Dapper;
using Jitbit.Utils;
using MapDataReader;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HelpDesk.BusinessLayer
{
	[Serializable]
	[GenerateDataReaderMapper]
	public class UserInfo : ISubscriberForJson, IUserInfoLiteForJson, IUserInfoLiteWithCompanyForJson, IEquatable<UserInfo>
	{
		#region Getters

		public int UserID { get; set; }

		public string Username { get; set; }

		[JsonIgnore, Newtonsoft.Json.JsonIgnore]
		public string Password { get; set; }

		public string Email { get; set; }

		[JsonPropertyName("IsAdmin")]	//have to do it since IsAdministrator is not part of *lite* interface
		public bool IsAdministrator { get; set; }

		public bool Disabled { get; set; }

		[JsonIgnore]
		public int InstanceID { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public string Notes { get; set; }

		public string Location { get; set; }

		public string Phone { get; set; }

		/// <summary>
		/// "\0" marks not yet loaded; InitCompany replaces it with the company name or null on
		/// first read.
		/// </summary>
		private string _companyName = "\0";
		public string CompanyName
		{
			get
			{
				if (_companyName == "\0")
				{
					InitCompany();
				}

				return _companyName;
			}
			set => _companyName = value;
		}

		private string _departmentName = "\0";
		public string DepartmentName
		{
			get
			{
				if (_departmentName == "\0")
				{
					// Without a DepartmentID the name becomes null, which also stops later reads
					// from retrying.
					if (DepartmentID.HasValue)
					{
						_departmentName = UserUtils.GetDepartmentNameById(DepartmentID.Value);
					}
					else
					{
						_departmentName = null;
					}
				}
				return _departmentName;
			}
			set => _departmentName = value;
		}

		public string IPAddress { get; set; }

		public string HostName { get; set; }

		public string Lang { get; set; }

		public string UserAgent { get; set; }

		public string AvatarURL { get; set; }

		public string Signature { get; set; }

		public string Greeting { get; set; }

		public int? CompanyId { get; set; }

		public int? DepartmentID { get; set; }

		public bool DarkMode { get; set; }

		private string _companyNotes = "\0";
		public string CompanyNotes
		{
			get
			{
				if (_companyNotes == "\0")
				{
					InitCompany();
				}

				return _companyNotes;
			}
			set => _companyNotes = value;
		}

		[JsonIgnore]
		public int? TicketsHandled { get; set; }

		[JsonIgnore]
		public int? TicketsSubmitted { get; set; }

		public bool IsTech
		{
			get
			{
				if (!_isTech.HasValue)
				{
					// Administrators count as techs without a query; otherwise one lookup on a new
					// connection is made and cached, and the setter can override it.
					_isTech = IsAdministrator || UserUtils.IsTech(UserID, DBUtils.GetNewConnection(), true);
				}

				return _isTech.Value;
			}
			set => _isTech = value;
		}
		private bool? _isTech = null;

		public bool SendEmail { get; set; } = true;

		public DateTime? LastSeen { get; set; }

		public bool IsManager { get; set; }

		public bool IsDepartmentManager { get; set; }

		[JsonIgnore]
		public bool AdminTutorialShown { get; set; }

		[JsonIgnore]
		public string PushToken { get; set; }

		public bool TwoFactorAuthEnabled { get; set; }

		[JsonIgnore]
		public string TimezoneID { get; set; }

		public bool OutOfOffice { get; set; }

		public DateTime? LastPasswordChange { get; set; }

		[JsonIgnore]
		public DateTime? LastLogoutDate { get; set; }

		[JsonIgnore]
		public DateTime? DateCreated { get; set; }

		public string FullNameAndLogin
		{
			get
			{
				return UserUtils.GetUserFullName(Username, FirstName, LastName, true, false);
			}
		}

		public string FullName
		{
			get
			{
				return UserUtils.GetUserFullName(Username, FirstName, LastName, false, false);
			}
		}

		/// <summary>
		/// The greeting name in the page header: the first name, or the login when there is none.
		/// </summary>
		public string GetFirstnameOrLogin()
		{
			return string.IsNullOrWhiteSpace(FirstName) ? Username : FirstName;
		}
		#endregion

		/// <summary>
		/// Both fields are nulled first so that when there is no CompanyId, or no company is found,
		/// neither getter retries. Reading either property refills both, overwriting a value set
		/// earlier on the other one.
		/// </summary>
		private void InitCompany()
		{
			CompanyName = null;
			CompanyNotes = null;

			if (!CompanyId.HasValue)
			{
				return;
			}

			var company = UserUtils.GetCompanyInfoById(CompanyId.Value);
			CompanyName = company?.Name;
			CompanyNotes = company?.Notes;
		}

		public bool IsManagerOfCompany()
		{
			// The IsDepartmentManager flag splits managers: false means company scope, true means
			// department scope.
			return IsManager && !IsDepartmentManager;
		}

		public bool IsManagerOfDepartment()
		{
			return IsManager && IsDepartmentManager;
		}

		private List<int> _allowedTechCategories = null;
		/// <summary>
		/// Cached per instance after the first call, so later category changes are not seen by this
		/// object.
		/// </summary>
		public List<int> GetAllowedTechCategories()
		{
			if (_allowedTechCategories == null)
			{
				_allowedTechCategories = TicketCategories.GetAllowedCategoriesForTech(UserID);
			}

			return _allowedTechCategories;
		}

		private string _saveFiltersJson = "\0";
		public string GetSavedFiltersJson()
		{
			// When no row exists, ExecuteScalar gives null, which is cached so the table is not
			// queried again.
			if (_saveFiltersJson == "\0")
			{
				using var conn = DBUtils.GetNewOpenConnection();
				_saveFiltersJson = conn.ExecuteScalar<string>(
					@"SELECT SavedFiltersJson FROM UserSavedFilters WHERE UserID=@UserID"
					, new { UserID });
			}

			return _saveFiltersJson;
		}

		public void UpdateSavedFilters(string json)
		{
			// The cache is set before the write, so GetSavedFiltersJson returns this value without
			// a query.
			_saveFiltersJson = json;

			using var conn = DBUtils.GetNewOpenConnection();
			// An empty value or an empty filter list deletes the row rather than storing it.
			if (string.IsNullOrEmpty(json) || json == "{\"Filters\":[]}")
			{
				conn.Execute("DELETE FROM UserSavedFilters WHERE UserID=@UserID",
					new { json, UserID });
			}
			else
			{
				// The update runs first and the insert only when it matched no row, so each user
				// keeps at most one row from this path.
				conn.Execute(@"UPDATE UserSavedFilters SET SavedFiltersJson=@json WHERE UserID=@UserID
									if @@ROWCOUNT=0
										INSERT INTO UserSavedFilters (UserID, SavedFiltersJson) VALUES (@UserID, @json)",
					new { json, UserID });
			}
		}

		/// <summary>
		/// The hash uses UserID, matching Equals, so the same user from two loads counts as equal.
		/// </summary>
		public override int GetHashCode()
		{
			return UserID;
		}

		public bool Equals(UserInfo other)
		{
			return other.UserID == UserID;
		}
	}

	[GenerateDataReaderMapper]
	public class CompanyInfo
	{
		public int CompanyID { get; set; }

		public string Name { get; set; }

		public string Notes { get; set; }

		[JsonIgnore]
		public int InstanceID { get; set; }

		public int UsersCount { get; set; }

		public string EmailDomain { get; set; }

		public List<TicketBasicInfo> RecentTickets { get; set; }
	}

	[GenerateDataReaderMapper]
	public class AvatarImg
	{
		public byte[] ImageData { get; set; }

		public string ImageUrl { get; set; }
	}
}
