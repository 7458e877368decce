/*
 * Builds one string parameter on an IDbCommand, mapping IsAnsi and IsFixedLength to the four
 * string DbTypes and choosing a size.
 */
using System;
using System.Data;

namespace Dapper
{
	/// <summary>
	/// A string parameter value with control over its database type and size
	/// </summary>
	public sealed class DbString
	{
		public DbString()
		{
			// -1 marks the length as unspecified; AddParameter tests for this value.
			Length = -1;
		}

		public bool IsAnsi { get; set; }

		public bool IsFixedLength { get; set; }

		public int Length { get; set; }

		public string Value { get; set; }

		public void AddParameter(IDbCommand command, string name)
		{
			if (IsFixedLength && Length == -1)
			{
				throw new InvalidOperationException("If specifying IsFixedLength,  a Length must also be specified");
			}

			IDbDataParameter param = command.CreateParameter();
			param.ParameterName = name;
			param.Value = (object)Value ?? DBNull.Value;

			// An unspecified length with a value of up to 4000 chars gets size 4000, e.g. "abc"
			// gives 4000; a null or longer value keeps size -1.
			if (Length == -1 && Value != null && Value.Length <= 4000)
			{
				param.Size = 4000;
			}
			else
			{
				param.Size = Length;
			}

			if (IsAnsi)
			{
				param.DbType = IsFixedLength ? DbType.AnsiStringFixedLength : DbType.AnsiString;
			}
			else
			{
				param.DbType = IsFixedLength ? DbType.StringFixedLength : DbType.String;
			}

			command.Parameters.Add(param);
		}
	}
}
