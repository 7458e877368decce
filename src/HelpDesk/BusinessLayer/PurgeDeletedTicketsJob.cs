using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Dapper;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	public class PurgeDeletedTicketsJob
	{
		private static ConcurrentDictionary<int, byte> _alreadyRunning = new();

		public static async Task PurgeDeletedTickets(CancellationToken cancellationToken, int instanceId = -1)
		{
			//if another thread is already running(from scheduler probably), skip
			if (_alreadyRunning.ContainsKey(instanceId))
				return;
			_alreadyRunning.TryAdd(instanceId, 0);

			var instanceIDsToProcess = instanceId == -1 ? Instance.GetInstanceIDs() : new List<int> { instanceId };

			try
			{
				foreach (var iteratingInstanceId in instanceIDsToProcess)
				{
					IEnumerable<int> ticketsToWipe;
					using (var conn = DBUtils.GetNewOpenReportsConnection())
					{
						ticketsToWipe = conn.Query<int>($"SELECT IssueID FROM hdIssues WITH(NOLOCK) WHERE StatusID=-1 {(instanceId == -1 ? "AND LastUpdated<getdate()-14" : "")} AND hdIssues.InstanceID={iteratingInstanceId}", commandTimeout: 20);
					}

					foreach (var i in ticketsToWipe)
					{
						await TicketUtils.DeleteTicketAsync(i, false, false, 0, new TicketBasicInfoWithBody { TicketID = i, InstanceID = iteratingInstanceId, StatusID = TicketStatus.Deleted });
						if (cancellationToken.IsCancellationRequested)
							return;

						//5-5 mins per 1000 tickets. This is to not waste resources. we'll get to wipe the old ones eventually
						await Task.Delay(300, cancellationToken); 
					}
				}
			}
			catch (System.Exception e)
			{
				ExceptionHandler.LogException(e);
				ExceptionHandler.SendErrorReport(e);
			}

			//release the lock, it's ok to run this job again (or for another instance)
			_alreadyRunning.TryRemove(instanceId, out _);
		}
	}
}
