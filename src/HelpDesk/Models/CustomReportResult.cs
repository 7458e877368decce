/*
 * One custom report row: a group name plus average and sum, both as strings and integers.
 */
using System.ComponentModel.DataAnnotations;

namespace HelpDesk.Models;

public class CustomReportResult
{
	public string DataName { get; set; }
	public string AVG { get; set; }
	public string SUM { get; set; }

	public int iAVG { get; set; }
	public int iSUM { get; set; }
}
