// Stands in for the Csv package's CsvExport: rows filled by column name, written out as CSV.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Csv
{
	public class CsvExport
	{
		private readonly string _separator;
		private readonly bool _sepLine, _columnNames;
		private readonly List<string> _fields = new List<string>();
		private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();

		/// <param name="include_sep_line">starts the file with Excel's "sep=" line naming the separator</param>
		/// <param name="first_line_column_names">writes the column names as the first row</param>
		public CsvExport(string columnSeparator = ",", bool include_sep_line = true, bool first_line_column_names = true)
		{
			_separator = columnSeparator;
			_sepLine = include_sep_line;
			_columnNames = first_line_column_names;
		}

		/// <summary>Sets a cell of the current row; a new name adds a column.</summary>
		public object this[string field]
		{
			set
			{
				if (!_fields.Contains(field)) _fields.Add(field);
				_rows[_rows.Count - 1][field] = value;
			}
		}

		public void AddRow() => _rows.Add(new Dictionary<string, object>());

		public static string MakeValueCsvFriendly(object value)
		{
			if (value == null || value is DBNull) return "";
			var s = value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
			if (s.IndexOfAny(new[] { ',', ';', '\t', '"', '\r', '\n' }) >= 0 || s.Trim() != s)
				return "\"" + s.Replace("\"", "\"\"") + "\"";
			return s;
		}

		/// <summary>The column names are written as given; callers make them CSV friendly where needed.</summary>
		private string Export()
		{
			var sb = new StringBuilder();
			if (_sepLine) sb.Append("sep=").Append(_separator).Append("\r\n");
			if (_columnNames) sb.Append(string.Join(_separator, _fields)).Append("\r\n");
			foreach (var row in _rows)
				sb.Append(string.Join(_separator, _fields.Select(f => MakeValueCsvFriendly(row.TryGetValue(f, out var v) ? v : null)))).Append("\r\n");
			return sb.ToString();
		}

		/// <summary>UTF-8 with a byte order mark unless another encoding is given, so Excel reads non-ASCII text.</summary>
		public byte[] ExportToBytes(Encoding encoding = null)
		{
			encoding ??= new UTF8Encoding(true);
			return encoding.GetPreamble().Concat(encoding.GetBytes(Export())).ToArray();
		}
	}
}
