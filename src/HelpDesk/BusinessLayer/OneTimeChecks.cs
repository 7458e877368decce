/*
 * Runs a fixed list of data migrations, each at most once per database, by recording its name in
 * the OneTimeChecks table after it completes. Go does nothing when the app runs as multiple
 * instances. It runs the checks in order and sends any exception as an error report. A failing
 * check is not recorded and the checks after it are skipped, so all of them are tried again on the
 * next call to Go.
 */
using System;
using System.Collections.Generic;
using Jitbit.Utils;
using Dapper;
using System.Linq;
using System.Data;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer
{
	public static class OneTimeChecks
	{
		private static object _lock = new object();

		public static void Go()
		{
			try
			{
				if (Instance.IsMultiInstanceApp)
					return;
				//here we store code  that needs to be run once after the update

				RunCheck("RefactorAccessTypes", RefactorAccessTypes);
				RunCheck("ExtractCompaniesFromDomains", ExtractCompaniesFromDomains);
				RunCheck("CopyCFOptionsToValues", CopyCFOptionsToValues);
				RunCheck("DeleteScheduledOnceTickets", DeleteScheduledOnceTickets);
			}
			catch (Exception e)
			{
				ExceptionHandler.SendErrorReport("OneTimeChecks error", e);
			}
		}


		/// <summary>
		/// A name already in OneTimeChecks is skipped. The name is inserted only after
		/// checkProcedure returns without throwing.
		/// </summary>
		private static void RunCheck(string name, Action checkProcedure)
		{
			// The lock keeps the lookup, the procedure and the insert together within this
			// process, so two callers cannot both see a name as missing and run it twice.
			lock (_lock)
			{
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					if (conn.Query("SELECT CheckID FROM OneTimeChecks WHERE CheckID=@name", new { name }).Any())
						return;
				}

				checkProcedure();

				using (var conn = DBUtils.GetNewOpenConnection())
				{
					conn.Execute("INSERT INTO OneTimeChecks (CheckID) VALUES (@name)", new { name });
				}
			}
		}

		private static void DeleteScheduledOnceTickets()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// Only schedule rows with FreqType 0 that already have a LastRecurrenceDate are
				// removed; those with a null date stay.
				conn.Execute("DELETE FROM hdIssueSchedule WHERE FreqType=0 AND (LastRecurrenceDate IS NOT NULL)");
			}
		}

		private static void RefactorAccessTypes()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				//1 was reused incorrectly. We need to reassign 2->200 first to avoid collisions
				conn.Execute("UPDATE hdStatus SET AccessType=200 WHERE AccessType=2");
				conn.Execute("UPDATE hdStatus SET AccessType=100 WHERE AccessType=1");
				// The same two-step order applies to custom fields, for the same reason.
				conn.Execute("UPDATE hdCustomFields SET AccessType=200 WHERE AccessType=2");
				conn.Execute("UPDATE hdCustomFields SET AccessType=100 WHERE AccessType=1");
			}
		}

		private static void ExtractCompaniesFromDomains()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// The domain is the text after the first '@': a 10-character email with '@' at
				// position 4 yields its last 6 characters. Only domain/instance pairs with more
				// than one user not yet in a company are returned.
				IEnumerable<dynamic> users = conn.Query(@"select RIGHT(Email, LEN(Email) - CHARINDEX('@', email)) as Domain, InstanceID, count(userid) as Users
					from hdUsers
					where CompanyID is null
					group by RIGHT(Email, LEN(Email) - CHARINDEX('@', email)), InstanceID
					having count(userid)>1");

				// The connection is closed while the DataTable is built in memory and reopened for
				// the temp-table work.
				conn.Close();

				var companies = new DataTable();
				companies.Columns.Add("Domain", typeof(string));
				companies.Columns.Add("InstanceID", typeof(int));

				foreach (var user in users)
				{
					string domain = user.Domain;
					// The domain is tested by joining it to a made-up local part, because the
					// free-mail check takes a full email.
					if (!string.IsNullOrWhiteSpace(domain) && !FreeEmailList.IsFreeEmail($"abc@{domain}"))
					{
						DataRow newCompanyRow = companies.NewRow();
						newCompanyRow[0] = domain;
						newCompanyRow[1] = (int)user.InstanceID;

						companies.Rows.Add(newCompanyRow);
					}
				}

				conn.Open();
				companies.AcceptChanges();

				//create and populate temp table
				conn.Execute("CREATE TABLE #tmpCompanies (Domain nvarchar(255) NOT NULL, InstanceID int NOT NULL) ");
				// The grouped query yields each (Domain, InstanceID) pair once, so the primary key
				// never meets a duplicate.
				conn.Execute("ALTER TABLE #tmpCompanies WITH NOCHECK ADD PRIMARY KEY CLUSTERED (Domain, InstanceID)");

				// The temp table exists only for this connection's session, so the bulk copy and
				// the batch below must use the same open connection.
				using (SqlBulkCopy s = new SqlBulkCopy(conn))
				{
					s.DestinationTableName = "#tmpCompanies";
					s.WriteToServer(companies);
				}

				// @maxcompanyid is read before the inserts, so later steps touch only companies
				// created here. A domain is skipped if any company already has that name. Names
				// are trimmed last because the user join matches on the full domain. For example,
				// "aa.bb.cc" becomes "aa.bb", and a name without a dot is left unchanged.
				conn.Execute(@"
					declare @maxcompanyid int
					SELECT @maxcompanyid = max(companyid) FROM hdcompanies

					INSERT into hdCompanies (Name, instanceid)
					SELECT domain, Instanceid FROM #tmpCompanies
					WHERE NOT EXISTS (SELECT * FROM hdCompanies WHERE Name=#tmpCompanies.Domain)

					INSERT INTO CompanyDomains (CompanyID, Domain)
					SELECT CompanyID, Name FROM hdCompanies WHERE CompanyID>@maxcompanyid
					AND NOT EXISTS (SELECT * FROM CompanyDomains WHERE CompanyID=hdCompanies.CompanyID AND Domain = hdCompanies.Name)

					UPDATE hdUsers SET CompanyID=c.CompanyID
					FROM hdUsers
					JOIN hdCompanies c on c.Name=RIGHT(hdUsers.Email, LEN(hdUsers.Email) - CHARINDEX('@', hdUsers.email)) AND hdUsers.InstanceID=c.InstanceID
					WHERE hdUsers.CompanyID is null AND c.CompanyID>@maxcompanyid

					UPDATE hdCompanies SET Name=left(Name, len(Name) - charindex('.', reverse(Name))) WHERE CompanyID>@maxcompanyid

					DROP TABLE #tmpCompanies
				");
			}
		}

		/// <summary>
		/// For custom fields of Type 3, each stored value gets the text of its selected option,
		/// first for ticket values and then for asset values. Each command gets a 60-second
		/// timeout.
		/// </summary>
		private static void CopyCFOptionsToValues()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				//update #1
				conn.Execute(@"UPDATE hdCustomFieldValues SET Value=hdCustomFieldOptions.OptionValue
					FROM hdCustomFieldValues
					JOIN hdCustomFieldOptions
						ON hdCustomFieldValues.FieldID = hdCustomFieldOptions.FieldID AND hdCustomFieldOptions.OptionID=hdCustomFieldValues.OptionID
					WHERE hdCustomFieldValues.FieldID IN (SELECT FieldID FROM hdCustomFields WHERE Type=3)", commandTimeout: 60);

				conn.Execute(@"UPDATE hdCustomFieldValuesForAssets SET Value=hdCustomFieldOptions.OptionValue
					FROM hdCustomFieldValuesForAssets
					JOIN hdCustomFieldOptions
						ON hdCustomFieldValuesForAssets.FieldID = hdCustomFieldOptions.FieldID AND hdCustomFieldOptions.OptionID=hdCustomFieldValuesForAssets.OptionID
					WHERE hdCustomFieldValuesForAssets.FieldID IN (SELECT FieldID FROM hdCustomFields WHERE Type=3)", commandTimeout: 60);
			}
		}
	}
}
