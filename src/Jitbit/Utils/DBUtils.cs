/*
 * Centralizes SQL Server access: a static constructor reads the main and reports connection
 * strings once, factory methods hand out new connections built from them, and extension methods
 * run commands and map query rows to objects. Query<T> sends a fixed set of entity types through
 * MapDataReader mappers and all other types through Dapper. Full-text search availability is
 * probed once per process and cached in static nullable flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using HelpDesk.BusinessLayer;
using MapDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using AppChangeLog = HelpDesk.BusinessLayer.AppChangeLog;

namespace Jitbit.Utils
{
    public static class DBUtils
	{
        private static readonly string _connStr;
        /// <summary>
        /// Runs once before any member is used, so every connection factory sees finished strings.
        /// </summary>
        static DBUtils()
        {
            //building the connection strings
            _connStr = (HelpDesk.Startup.StaticConfiguration.GetConnectionString("DBConnectionString")).FixConnectionString();
            // If no reports connection string is configured, reports connections use the main
            // database string.
            _connStrReports = (HelpDesk.Startup.StaticConfiguration.GetConnectionString("DBReportsConnectionString"))?.FixConnectionString() ?? _connStr;
        }

        public static int ExecuteWithSqlInErr(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                return cnn.Execute(sql, param, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
                // The SQL text is appended to the message so logs show which statement failed; the
                // original exception stays as InnerException.
                throw new Exception(ex.Message + sql, ex);
            }
        }

        /// <summary>
        /// Returns null for null input. Otherwise, a string with no "encrypt=" key (matched without
        /// regard to case) gets ";Encrypt=false" appended.
        /// </summary>
        private static string FixConnectionString(this string connString)
        {
            if (connString == null)
                return null;

            if (!connString.Contains("encrypt=", StringComparison.OrdinalIgnoreCase))
                return connString + ";Encrypt=false";//old certs don't have MS root
            
            return connString;
        }


        public static List<T> Query<T>(this SqlConnection cn, string sql, object parameters = null)
        {

            // Types with a MapDataReader mapper are read through ExecuteReader and that mapper,
            // and the result is cast back with as. For example, Query<Tag> uses ToTag, while
            // Query<int> falls through to Dapper.
            if (typeof(T) == typeof(UserInfo))
                return (cn.ExecuteReader(sql, parameters).ToUserInfo() as List<T>);
            else if (typeof(T) == typeof(TicketStatus))
                return (cn.ExecuteReader(sql, parameters).ToTicketStatus() as List<T>);
            else if (typeof(T) == typeof(AppChangeLog.ChangeLogItem))
                return (cn.ExecuteReader(sql, parameters).ToChangeLogItem() as List<T>);
            else if (typeof(T) == typeof(TicketCategory))
                return (cn.ExecuteReader(sql, parameters).ToTicketCategory() as List<T>);
            else if (typeof(T) == typeof(Tag))
                return (cn.ExecuteReader(sql, parameters).ToTag() as List<T>);
            else if (typeof(T) == typeof(AvatarImg))
                return (cn.ExecuteReader(sql, parameters).ToAvatarImg() as List<T>);
            else if (typeof(T) == typeof(KBArticle))
                return (cn.ExecuteReader(sql, parameters).ToKBArticle() as List<T>);
            else if (typeof(T) == typeof(CustomFieldInfo))
                return (cn.ExecuteReader(sql, parameters).ToCustomFieldInfo() as List<T>);
            else if (typeof(T) == typeof(CompanyInfo))
                return (cn.ExecuteReader(sql, parameters).ToCompanyInfo() as List<T>);
            else if (typeof(T) == typeof(HelpDesk.Models.AssetInfo))
                return (cn.ExecuteReader(sql, parameters).ToAssetInfo() as List<T>);
            else if (typeof(T) == typeof(CustomFieldOption))
                return (cn.ExecuteReader(sql, parameters).ToCustomFieldOption() as List<T>);
            else
                return SqlMapper.Query<T>(cn, sql, parameters).AsList();
        }

        /// <summary>
        /// Returns an unopened connection; the caller opens and disposes it.
        /// </summary>
        public static SqlConnection GetNewConnection()
		{
            return new SqlConnection(_connStr);
        }

        public static SqlConnection GetNewOpenConnection()
        {
            var conn = new SqlConnection(_connStr);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Opens against the reports string, which is the main database when no reports string is
        /// set.
        /// </summary>
        public static SqlConnection GetNewOpenReportsConnection()
        {
            var conn = new SqlConnection(_connStrReports);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Turns null into DBNull.Value so it can be passed as an ADO.NET parameter value.
        /// </summary>
        public static object NullToDBNull(this object value)
		{
			return value ?? DBNull.Value;
		}

		public static object DBNullToNull(this object value)
		{
			return value is DBNull ? null : value;
		}

        /// <summary>
        /// Null means not yet checked; once set, the value is kept for the life of the process.
        /// </summary>
        private static bool? _isFullTextInstalled = null;
        /// <summary>
        /// Checks on the SQL server if the full text stuff is installed
        /// </summary>
		public static bool IsFullTextInstalled()
        {
			if (_isFullTextInstalled == null)
            {
                // Setting DisableFTS to "true" turns the feature off without contacting the
                // server.
                if (HelpDesk.Startup.StaticConfiguration["DisableFTS"] == "true")
                {
                    _isFullTextInstalled = false;
                } else
                using (var conn = GetNewOpenConnection())
                {
                    try
                    {
                        _isFullTextInstalled = conn.ExecuteScalar<int>(@"SELECT FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')") == 1;
                    }
                    catch
                    {
                        // Any failure of the probe query is cached as "not installed".
                        _isFullTextInstalled = false;
                    }
                }
            }

            return _isFullTextInstalled.Value;
        }

		private static bool? _isFullTextIndexSetUp = null;
		public static bool IsFullTextIndexSetUp()
		{
			// Unlike IsFullTextInstalled, this has no exception handling, so a failed query
			// propagates and leaves the flag null for a later retry.
			if (_isFullTextIndexSetUp == null)
			{
				using (var conn = GetNewOpenConnection())
				{
					var x = conn.Query(@"select * from sys.fulltext_indexes");
					// True if at least one full-text index exists anywhere in the database.
					_isFullTextIndexSetUp = x.Count() > 0;
				}
			}

			return _isFullTextIndexSetUp.Value;
		}

        private static readonly string _connStrReports;
    }
}
