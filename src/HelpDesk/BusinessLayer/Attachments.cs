using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace HelpDesk.BusinessLayer
{
	public static partial class Attachments
	{
		public static async Task<int> AddAttachmentAsync(int issueOrArticleID, int userID, FileAttachment attachment, int commentId = 0,
			int? assetId = null, bool skipDupeCheck = false)
		{
			if (string.IsNullOrWhiteSpace(attachment.FileName))
			{
				return 0;
			}

			//multi instance is extremely safety-critical. Cross-instance attachments=!=good
			if (Instance.IsMultiInstanceApp && attachment.InstanceID == 0)
			{
				throw new ArgumentException("Attachment without instanceID passed");
			}

			// Control and invalid path characters are removed first, so the length cap and
			// extension checks see the cleaned name.
			attachment.FileName = ValidateFileName(attachment.FileName);

			if (attachment.FileName.Length > 250)
			{
				// Keeps the last 250 characters rather than the first, so the extension survives.
				// For example, a 300-character name drops its first 50 characters.
				attachment.FileName = attachment.FileName.Substring(attachment.FileName.Length - 250);
			}

			if (attachment.GoogleDriveUrl is null)
			{
				//NULL googleDriveUrl - means "normal" upload to our service / not google
				//GDrive attachments are created in GDriveService
				var extToCheck = Path.GetExtension(attachment.FileName);
				if (_forbiddenExtensions.Contains(extToCheck, StringComparer.OrdinalIgnoreCase))
				{
					return 0;
				}

				//since 10.2 - approved extensions only
				if (_allowedExtensions.Length > 0 && !_allowedExtensions.Contains(extToCheck, StringComparer.OrdinalIgnoreCase))
				{
					return 0;
				}

				if (attachment.FileData == null || attachment.FileData.Length == 0)
				{
					return 0;
				}
			}

			if (attachment.GoogleDriveUrl is null && issueOrArticleID != 0)
			{
				// The hash and size are set only for ticket or article uploads with local data.
				// Asset uploads (issueOrArticleID 0) and Google Drive links are inserted with a
				// null FileHash.
				attachment.FileHash = MD5.HashData(attachment.FileData);
				attachment.FileSize = attachment.FileData.Length;

				if (!skipDupeCheck)
				{
					await using var cn = DBUtils.GetNewOpenConnection();

					//check for existing attachment with same content
					var existingFile = cn.Query<FileAttachment>(@"SELECT FileID, FileName, FileData, IssueID, UserID, FileHash, FileSize, CommentID, InstanceID FROM hdFileAttachments
								WHERE IssueID=@IssueID AND GoogleDriveUrl is null
								AND (FileHash=@FileHash OR (FileHash IS NULL AND FileName=@FileName))", // for pre-PG attachments - fallback to filename match
							new
							{
								IssueID = issueOrArticleID,
								attachment.FileName,
								attachment.FileHash
							}).FirstOrDefault();

					if (existingFile is not null)
					{
						if (existingFile.FileHash is not null)
						{
							//if an attachment with exact same content was already uploaded - use that instead of creating a new attachment
							if (commentId != 0)
							{
								// A duplicate in a new comment is linked to the existing FileID
								// through DuplicateFiles, not stored again. This is why comment
								// deletion checks DuplicateFiles before deleting a file.
								AddDuplicateFileRecord(existingFile.FileID, commentId, cn);
							}

							attachment.IsDuplicate = true;

							attachment.FileID = existingFile.FileID;

							return existingFile.FileID;
						}

						//hash-less legacy attachments - update hash now! otherwise some attachemnts wont be deduplicated ever 
						var existingData = (await EnsureFileData(existingFile)).FileData;
						existingFile.FileHash = MD5.HashData(existingData);
						await cn.ExecuteAsync("UPDATE hdFileAttachments SET FileHash=@FileHash, FileSize=@FileSize WHERE FileID=@FileID", new
						{
							existingFile.FileID,
							existingFile.FileHash,
							FileSize = existingData.Length
						});

						//and now we need to double check the hash
						if (existingFile.FileHash.SequenceEqual(attachment.FileHash))
						{
							attachment.IsDuplicate = true;

							attachment.FileID = existingFile.FileID;

							return existingFile.FileID;
						}
					}
				}
			}

			// The virus check runs after deduplication, so a duplicate of an existing row is
			// returned before it is scanned.
			if (Startup.StaticConfiguration["EnableAV"] == "true" && IsVirus(attachment))
			{
				ExceptionHandler.LogDebugInfo("Virus detected in " + attachment.FileName + ", file skipped");
				return 0;
			}

			if (SaveToDisk || SaveToS3)
			{
				if (attachment.GoogleDriveUrl is null) //do not save google attachments to S3/DB at all. only to google
				{
					if (SaveToS3)
					{
						var s3util = new S3Util();
						var path = GetS3DirPath(attachment.InstanceID, userID, issueOrArticleID, assetId);
						// Each store is given its own unique name. When both S3 and disk are
						// enabled, the disk check can rename again, and the last name chosen is
						// the one stored in the row.
						attachment.FileName =
							await ChangeFileNameIfAlreadyExistsAsync(attachment.FileName, path, s3util)
								.ConfigureAwait(false);
						await s3util.UploadAsync(path + "/" + attachment.FileName, new MemoryStream(attachment.FileData))
							.ConfigureAwait(false);
					}

					if (SaveToDisk)
					{
						var path = GetUploadDirPath(attachment.InstanceID, userID, issueOrArticleID, assetId);
						// The disk path here is built from issueOrArticleID and assetId.
						// GetUploadFilePath must rebuild the same path from the row, so the
						// IssueID, UserID and AssetID saved in the row must match these values.
						attachment.FileName = await ChangeFileNameIfAlreadyExistsAsync(attachment.FileName, path);

						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(path);
						}

						await using var fs = File.Create(Path.Combine(path, attachment.FileName));
						await fs.WriteAsync(attachment.FileData, 0, attachment.FileData.Length);
						await fs.FlushAsync();
						fs.Close();
					}
				}
			}


			await using var cn2 = DBUtils.GetNewOpenConnection();
			await using var cmd = new SqlCommand();
			cmd.Connection = cn2;
			cmd.CommandText =
				@"INSERT INTO hdFileAttachments (IssueID, UserID, FileName, FileData, CommentID, GoogleDriveUrl, FileHash, FileSize, AssetID, InstanceID, HiddenFromTickets)
								VALUES (@IssueID, @UserID, @FileName, @FileData, @CommentID, @GoogleDriveUrl, @FileHash, @FileSize, @AssetID, @InstanceID, @HiddenFromTickets)
							SELECT CAST(SCOPE_IDENTITY() as int)";
			cmd.Parameters.AddWithValue("@IssueID", issueOrArticleID);
			cmd.Parameters.Add(new SqlParameter("@FileName", System.Data.SqlDbType.NVarChar, 4000)
			{
				Value = attachment.FileName
			});
			cmd.Parameters.AddWithValue("@UserID", userID);
			// File bytes go into the FileData column only when neither disk nor S3 is configured.
			// EnsureFileData reads them back from the same store.
			if (SaveToDisk || SaveToS3 || attachment.FileData == null)
			{
				//do not store file data in the database
				cmd.Parameters.Add(new SqlParameter("@FileData", System.Data.SqlDbType.Image)
				{
					Value = DBNull.Value
				});
			}
			else
			{
				cmd.Parameters.AddWithValue("@FileData", attachment.FileData);
			}

			cmd.Parameters.AddWithValue("@CommentID", commentId);
			cmd.Parameters.Add(new SqlParameter("@GoogleDriveUrl", System.Data.SqlDbType.NVarChar, 4000)
			{
				Value = attachment.GoogleDriveUrl ?? (object)DBNull.Value
			});
			cmd.Parameters.Add(new SqlParameter("@FileHash", System.Data.SqlDbType.Binary)
			{
				Value = attachment.FileHash ?? (object)DBNull.Value
			});
			cmd.Parameters.AddWithValue("@FileSize", attachment.FileSize);
			cmd.Parameters.AddWithValue("@AssetID", assetId ?? (object)DBNull.Value);
			cmd.Parameters.AddWithValue("@InstanceID", attachment.InstanceID);
			cmd.Parameters.AddWithValue("@HiddenFromTickets", attachment.HiddenFromTickets);
			// SCOPE_IDENTITY returns the identity created by this INSERT on this connection. The
			// new FileID is also written back onto the passed attachment.
			return attachment.FileID = (int)(await cmd.ExecuteScalarAsync());
		}


		// This method is used to save file attachment info for duplicate attachments in the same comment.
		// This includes not only files in the same email, but also files in the same comment.
		// This is why the `attachment.FileName` in this case may not match what is actually in `hdFileAttachments` and need a separate join table
		// If you want to make this efficient, you can add Filename to this table and use in queries instead on joins,
		// but that will require a force refresh/redownload of all attachment links saved in comments and KB articles.
		public static void AddDuplicateFileRecord(int fileId, int commentId, SqlConnection cn)
		{
			// The existence check makes the link idempotent, so the same file in the same comment
			// is recorded only once.
			cn.Execute(
				@"if not exists (SELECT FileID FROM DuplicateFiles WHERE FileID=@fileId and CommentID=@commentId)
			INSERT INTO DuplicateFiles (FileID, CommentID) VALUES (@fileId, @commentId)", new
				{
					fileId,
					commentId
				});
		}

		public static async Task DeleteAllTicketAttachmentsAsync(int ticketId)
		{
			var all = Enumerable.Empty<FileAttachment>();

			//get all, disregarding HiddenFromTickets
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				// Tickets and KB articles share the IssueID column. The NOT EXISTS clause skips
				// rows whose ID is also a KB article, so article attachments survive a ticket
				// purge.
				all = cn.Query<FileAttachment>(@"SELECT FileID, FileName, IssueID, UserID, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments
					WHERE IssueID=@IssueID AND NOT EXISTS (SELECT ArticleID FROM KBArticles WHERE ArticleID=@IssueID)", new
					{
						IssueID = ticketId
					});
			}

			foreach (var attachment in all)
			{
				// Passes deleteFromTicket=true and deleteFromKb=false. A row still used by a KB
				// article is only flagged HiddenFromTickets, and its file is not removed.
				await DeleteAttachmentAsync(attachment, attachment.UserID, true, true, false);
			}
		}

		public static async Task DeleteAllKBArticleAttachmentsAsync(int articleId)
		{
			var all = Enumerable.Empty<FileAttachment>();

			//get all, disregarding hiddenFromKB
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				all = cn.Query<FileAttachment>(@"SELECT FileID, FileName, IssueID, UserID, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments
					WHERE IssueID=@IssueID", new
					{
						IssueID = articleId
					});
			}
			foreach (var attachment in all)
			{
				// deleteFromKb defaults to true and deleteFromTicket is false. A row still shown
				// in an existing ticket is only flagged HiddenFromKB.
				await DeleteAttachmentAsync(attachment, attachment.UserID, true, false);
			}
		}


		public static bool IsVirus(FileAttachment a)
		{
			// The extension is lower-cased so the skip list and the ".svg" test match regardless
			// of the case used in the file name.
			var fileExt = Path.GetExtension(a.FileName)?.ToLower() ?? "";
			//skip check for e.g. txt files
			if (_skipAVExtensions.Contains(fileExt))
				return false;

			//old, 12-y-o files may not have been backfilled with `FileData` value just yet.
			if (a.FileData == null)
				return false;

			if (fileExt == ".svg")
			{
				using var r = new StreamReader(new MemoryStream(a.FileData), detectEncodingFromByteOrderMarks: true);
				string line;
				while ((line = r.ReadLine()) != null)
				{
					// This is a line-based, case-sensitive substring test. A tag split across
					// lines or written in another case is not matched.
					if (line.Contains("<script"))
						return true;
				}
			}

			return false;
		}

		public static async Task DeleteAllAssetAttachmentsAsync(int assetId)
		{
			var all = Enumerable.Empty<FileAttachment>();

			//get asset attachments
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				all = cn.Query<FileAttachment>(@"SELECT FileID, FileName, IssueID, UserID, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments WHERE IssueID=0 AND AssetID=@assetId", new
				{
					assetId
				});
			}

			// for attachments there may be both ticket and KB(inserted in the body) - full delete!
			foreach (var attachment in all)
			{
				await DeleteAttachmentAsync(attachment, attachment.UserID, true);
			}
		}

		private static string GetUploadDirPath(int instanceId, int userId, int issueId = -1, int? assetId = null)
		{
			if (assetId is not null)
				return Path.Combine(Startup.StaticConfiguration["AttachmentsPath"], instanceId.ToString(),
					userId.ToString(), $"a{assetId}");

			// An issueId of -1 means the per-user root folder. An issueId of 0 still adds a "0"
			// folder.
			return issueId == -1
				? Path.Combine(Startup.StaticConfiguration["AttachmentsPath"], instanceId.ToString(), userId.ToString())
				: Path.Combine(Startup.StaticConfiguration["AttachmentsPath"], instanceId.ToString(), userId.ToString(),
					issueId.ToString());
		}

		// always returns directory paths without trailing slashes!	
		private static string GetS3DirPath(int instanceId, int userId, int issueId = -1, int? assetId = null)
		{
			if (assetId is not null)
				// NOTE: userId is always 0 for assets - we do not track who created the asset
				return $"{instanceId}/{userId}/a{assetId}";

			// There is no trailing slash, so callers always join with "/". For example, instance
			// 3, user 7, ticket 42 gives "3/7/42".
			return issueId == -1 ? $"{instanceId}/{userId}" : $"{instanceId}/{userId}/{issueId}";
		}

		// this method determines the actual physical file path on disk
		public static string GetUploadFilePath(FileAttachment a)
		{
			//try this folder first
			var dir1 = Path.Combine(GetUploadDirPath(a.InstanceID, a.UserID, a.IssueID, a.AssetID), a.FileName);

			//this file exists - good, return it
			if (File.Exists(dir1))
				return dir1;

			//nothing? we need to iterate over all "pre-merge" ticket IDs, because these might be merged into this ticket
			if (a.IssueID != 0)
			{
				// Merged tickets keep their files under the old ticket folder, so every pre-merge
				// ID is probed in turn.
				var ids = TicketUtils.FindPreMergedTicketIds(a.IssueID);

				foreach (var oldId in ids)
				{
					// No assetId is passed, so the fallback only covers ticket folders, not asset
					// folders.
					dir1 = Path.Combine(GetUploadDirPath(a.InstanceID, a.UserID, oldId), a.FileName);
					if (File.Exists(dir1))
						return dir1;
				}
			}

			//we did not find it, return the last path tried
			return dir1;
		}

		public static string GetS3FilePath(FileAttachment a)
		{
			return GetS3DirPath(a.InstanceID, a.UserID, a.IssueID, a.AssetID) + "/" + a.FileName;
		}

		// Deletes attachments AND fixes database
		public static async Task DeleteAttachmentsFromTicketsSubmittedByUser(int userId, int instanceId)
		{
			await using var cn = DBUtils.GetNewConnection();
			if (SaveToDisk || SaveToS3)
			{
				var s3util = SaveToS3 ? new S3Util() : null;
				var reader = cn.Query<FileAttachment>(@$"SELECT IssueID, UserID, FileName, InstanceID FROM hdFileAttachments WHERE IssueID IN (SELECT IssueID FROM hdIssues WITH (NOLOCK) WHERE UserID=@userId AND InstanceID=@instanceId) AND IssueID NOT IN (SELECT ArticleID FROM KBArticles WHERE InstanceID=@instanceId)", new
				{
					userId,
					instanceId,
				});

				foreach (var attachment in reader)
				{
					if (SaveToDisk)
					{
						var fullpath = GetUploadFilePath(attachment);
						if (File.Exists(fullpath))
						{
							File.Delete(fullpath);
						}
					}

					if (SaveToS3)
					{
						await s3util.DeleteFileAsync(GetS3FilePath(attachment));
					}
				}
			}

			// DuplicateFiles links are removed before the attachment rows, so no link is left
			// pointing at a deleted FileID.
			cn.Execute(@$"DELETE FROM DuplicateFiles WHERE FileID IN (SELECT FileID FROM hdFileAttachments WHERE IssueID IN (SELECT IssueID FROM hdIssues WITH (NOLOCK) WHERE UserID=@userId AND InstanceID=@instanceId))", new
			{
				userId,
				instanceId
			});

			// Rows are deleted in batches of 500 to keep each statement short. The loop ends when
			// a batch deletes fewer than 500 rows; for example, 1,203 rows take three passes.
			while (cn.Execute(@$"DELETE TOP (500) FROM hdFileAttachments WHERE IssueID IN (SELECT IssueID FROM hdIssues WITH (NOLOCK) WHERE UserID=@userId AND InstanceID=@instanceId) AND IssueID NOT IN (SELECT ArticleID FROM KBArticles WHERE InstanceID=@instanceId)", new
			{
				userId,
				instanceId
			}) == 500)
			{
				await Task.Delay(200);
			}
		}

		public static async Task<FileAttachment?> GetAttachmentAsync(int fileId, int instanceId,
			bool getFileDataForDiskAttachments = true)
		{
			if (fileId == 0)
				return null;

			FileAttachment attachment;

			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				attachment = cn.Query<FileAttachment>("SELECT * FROM hdFileAttachments WHERE FileID=@fileId AND InstanceID=@instanceId",
					new
					{
						fileId,
						instanceId
					}).FirstOrDefault();
			}

			// This uses the non-short-circuit "&", so EnsureFileData is only safe because a null
			// attachment makes the whole condition false.
			if (attachment != null & getFileDataForDiskAttachments) await attachment.EnsureFileData();

			return attachment;
		}

		/// <summary>
		/// This is predominantly used for image previews. The filedata is required for image resizing.
		/// Public attachments should not load file data here, to avoid memory starvation attacks and do use temp files
		/// </summary>
		/// <param name="attachment"></param>
		/// <returns></returns>
		public static async Task<FileAttachment> EnsureFileData(this FileAttachment attachment, S3Util s3util = null)
		{
			if (attachment.FileData != null) return attachment;

			if (!SaveToS3 && !SaveToDisk)
			{
				await using var cn = DBUtils.GetNewOpenConnection();
				attachment.FileData = cn.Query<byte[]>("SELECT FileData FROM hdFileAttachments WHERE FileID=@FileID"
					, new
					{
						attachment.FileID
					}).FirstOrDefault();
			}

			//get AMAZON S3 FILES here
			if (SaveToS3)
			{
				var oldFullPath = GetS3FilePath(attachment);
				s3util ??= new S3Util(); //crete only if param is null
				await using var stream = await s3util.GetStreamAsync(oldFullPath).ConfigureAwait(false);
				if (stream != null)
				{
					// The stream is pre-sized to the recorded FileSize. GetBuffer avoids a copy
					// when the size matches exactly; otherwise ToArray trims the buffer to the
					// real length, because GetBuffer may be padded.
					var ms = new MemoryStream(attachment.FileSize);
					await stream.CopyToAsync(ms).ConfigureAwait(false);
					attachment.FileData = ms.GetBuffer();
					if (attachment.FileSize != attachment.FileData.Length)
					{
						attachment.FileData = ms.ToArray();
					}
				}
			}

			//get files from the disk
			if (attachment.FileData == null && SaveToDisk)
			{
				var newPath = GetUploadFilePath(attachment);
				if (File.Exists(newPath))
				{
					attachment.FileData = await File.ReadAllBytesAsync(newPath);
				}
			}

			return attachment;
		}

		public static List<FileAttachment> GetTicketAttachments(int ticketId, int commentId = 0,
			bool includeTechsOnly = true, bool includeHiddenAttachments = false)
		{
			using var cn = DBUtils.GetNewOpenConnection();

			if (includeTechsOnly)
			{
#pragma warning disable CA2100
				// Only the two fixed fragments are spliced into the SQL text. The id is always
				// passed as a parameter.
				return cn.Query<FileAttachment>($@"SELECT *
						FROM hdFileAttachments WHERE {(commentId != 0 ? "CommentID=@id" : "IssueID=@id")}{(includeHiddenAttachments ? "" : " AND HiddenFromTickets=0")}",
#pragma warning restore CA2100
						new
						{
							id = commentId != 0 ? commentId : ticketId
						}).AsList();
			}

#pragma warning disable CA2100
			// The LEFT JOIN keeps ticket-level attachments (no matching comment) and drops those
			// on tech-only comments.
			return cn.Query<FileAttachment>($@"SELECT hdFileAttachments.*
						FROM hdFileAttachments LEFT JOIN hdComments ON hdFileAttachments.CommentID = hdComments.CommentID
						WHERE {(commentId != 0 ? "hdFileAttachments.CommentID=@id" : "hdFileAttachments.IssueID=@id")} AND (hdComments.ForTechsOnly=0 OR hdComments.ForTechsOnly IS NULL){(includeHiddenAttachments ? "" : " AND HiddenFromTickets=0")}",
#pragma warning restore CA2100
					new
					{
						id = commentId != 0 ? commentId : ticketId
					}).AsList();
		}

		public static FileAttachment GetTicketAttachmentByFileName(int ticketId, string fileName)
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.Query<FileAttachment>("SELECT * FROM hdFileAttachments WHERE IssueID=@ticketId AND FileName=@fileName", new
			{
				ticketId,
				fileName
			}).FirstOrDefault();
		}

		public static async Task<List<FileAttachment>> GetTicketAttachmentsWithFileData
			(int ticketId, int commentId = 0, bool includeTechsOnly = true)
		{
			var result = GetTicketAttachments(ticketId, commentId, includeTechsOnly, false);

			if (SaveToDisk || SaveToS3)
			{
				var s3Util = SaveToS3 ? new S3Util() : null;
				foreach (var attachment in result)
				{
					await EnsureFileData(attachment, s3Util);
				}
			}

			return result;
		}

		public static async Task MoveAttchmentsBetweenTickets(int ticketIdFrom, int ticketIdTo, int instanceId,
			int toCommentId = 0,
			IEnumerable<int>? attachments = null, int forCommentId = 0)
		{
			if (attachments == null)
			{
				//if no attachment list specified - get full list (admin's choice)
				await using (var cn = DBUtils.GetNewOpenConnection())
				{
					var sql = "SELECT FileID FROM hdFileAttachments WHERE IssueID=@issueId";

					if (forCommentId != 0)
					{
						sql += " AND CommentID = @commentId";
					}

					attachments = cn.Query<int>(sql,
					new
					{
						issueId = ticketIdFrom,
							commentId = forCommentId
					});
				}
			}

			var s3util = SaveToS3 ? new S3Util() : null;

			//move one-by-one
			foreach (var attId in attachments)
			{
				await MoveAttachmentBetweenTicketsById(attId, ticketIdFrom, ticketIdTo, instanceId, s3util,
					toCommentId);
			}
		}


		public static async Task MoveAttachmentBetweenUsers(int userIdFrom, int userIdTo, int instanceId)
		{
			if (SaveToS3)
			{
				var oldDir = GetS3DirPath(instanceId, userIdFrom);
				var s3util = new S3Util();
				var newDir = GetS3DirPath(instanceId, userIdTo);
				await s3util.MoveDirectory(oldDir, newDir);
			}

			//move files
			if (SaveToDisk)
			{
				var oldDir = GetUploadDirPath(instanceId, userIdFrom);
				var newDir = GetUploadDirPath(instanceId, userIdTo);
				await MoveDirectory(oldDir, newDir, userIdFrom);
			}

			//update db
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute("UPDATE hdFileAttachments SET UserID=@userIdTo WHERE UserID=@userIdFrom", new
				{
					userIdTo,
					userIdFrom
				});
			}
		}

		private static async Task MoveDirectory(string source, string target, int userIdFrom)
		{
			// Trailing backslashes are trimmed so that the Replace below maps prefixes
			// consistently.
			var sourcePath = source.TrimEnd('\\', ' ');
			var targetPath = target.TrimEnd('\\', ' ');

			if (!Directory.Exists(sourcePath))
				return;

			var filesByFolder = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
				.GroupBy(s => Path.GetDirectoryName(s));

			foreach (var folder in filesByFolder)
			{
				var targetFolder = folder.Key.Replace(sourcePath, targetPath);
				Directory.CreateDirectory(targetFolder);

				foreach (var file in folder)
				{
					var dest = Path.Combine(targetFolder, Path.GetFileName(file));
					// A file that already exists at the target is not overwritten: the moved file
					// takes a free name, and its row (still the source user's) that name too.
					if (File.Exists(dest))
					{
						var newFilename = await ChangeFileNameIfAlreadyExistsAsync(Path.GetFileName(file), targetFolder);
						await using (var cn = DBUtils.GetNewOpenConnection())
							cn.Execute("UPDATE hdFileAttachments SET FileName=@newFilename WHERE UserID=@userIdFrom AND IssueID=@issueId AND FileName=@fileName",
								new { newFilename, userIdFrom, issueId = int.TryParse(Path.GetFileName(folder.Key), out var issueId) ? issueId : -1, fileName = Path.GetFileName(file) });
						dest = Path.Combine(targetFolder, newFilename);
					}
					File.Move(file, dest);
				}
			}

			Directory.Delete(source, true);
		}

		private static async Task MoveAttachmentBetweenTicketsById(int attachmentId, int ticketIdFrom, int ticketIdTo,
			int instanceId, S3Util? s3util = null, int toCommentId = 0)
		{
			// Moving within the same ticket would rename the file against itself.
			if (ticketIdFrom == ticketIdTo) return;

			await using var cn = DBUtils.GetNewOpenConnection();

			var attachment =
				cn.Query<FileAttachment>(
					@"SELECT FileID, FileName, IssueID, UserID, GoogleDriveUrl, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments WHERE FileID=@attachmentId AND IssueID=@ticketIdFrom",
					new
					{
						attachmentId,
						ticketIdFrom
					}).FirstOrDefault();

			if (attachment is null) return;

			//do not move TicketEditLogs and ReplyEditLogs - it wont make sense,
			//these will also be removed from another ticket if a ticket's subject/replies are changed meanwhile
			if (attachment.FileName.StartsWith("TicketEditLog") || attachment.FileName.StartsWith("ReplyEditLog"))
			{
				await DeleteAttachmentAsync(attachment, attachment.UserID, true);
				return;
			}

			if (SaveToDisk || SaveToS3)
			{
				if (string.IsNullOrEmpty(attachment.GoogleDriveUrl))
				{
					string oldFullPath, newPath, newFilename;

					if (SaveToS3 && s3util != null)
					{
						// S3 doesn't support renaming, so we must copy+delete
						oldFullPath = GetS3FilePath(attachment);
						newPath = GetS3DirPath(instanceId, attachment.UserID, ticketIdTo); // New ticket folder
						newFilename = await ChangeFileNameIfAlreadyExistsAsync(attachment.FileName, newPath, s3util)
							.ConfigureAwait(false);
						await s3util
							.RenameAsync(oldFullPath,
								newPath + "/" + newFilename)
							.ConfigureAwait(false);
						if (newFilename != attachment.FileName)
						{
							//double check that the moved attachment has a unique filename in the ticket
							cn.Execute("UPDATE hdFileAttachments SET FileName=@newFilename WHERE FileID=@FileID",
								new
								{
									newFilename,
									attachment.FileID
								});
						}
					}

					if (SaveToDisk)
					{
						var oldPath = GetUploadDirPath(instanceId, attachment.UserID, ticketIdFrom);
						// This resolves the current physical file, which may sit in a pre-merge
						// folder, before IssueID is changed below.
						newPath = GetUploadFilePath(attachment);
						var newDirPath = GetUploadDirPath(instanceId, attachment.UserID, ticketIdTo);

						if (!Directory.Exists(newDirPath))
						{
							Directory.CreateDirectory(newDirPath);
						}

						newFilename =
							await ChangeFileNameIfAlreadyExistsAsync(attachment.FileName, newDirPath);

						var newFilePath = Path.Combine(newDirPath, newFilename);

						//if file ISN'T in db or on disk, we don't need to move it, but let's not throw an error
						if (File.Exists(newPath))
						{
							File.Move(newPath, newFilePath);
						}

						//clean-up! remove dir if exists and it's empty now
						if (Directory.Exists(oldPath) && Directory.GetFiles(oldPath).Length == 0)
						{
							Directory.Delete(oldPath);
						}

						//update db
						if (newFilename != attachment.FileName)
						{
							cn.Execute("UPDATE hdFileAttachments SET FileName=@newFilename WHERE FileID=@FileID",
								new { newFilename, attachment.FileID });
						}
					}
				}
			}

			// Both updates re-check IssueID=@ticketIdFrom, so a row already moved by another
			// caller is left alone.
			if (toCommentId != 0)
			{
				cn.Execute(
					@"UPDATE hdFileAttachments SET IssueID=@ticketIdTo, CommentID=@toCommentId WHERE FileID=@attachmentId AND IssueID=@ticketIdFrom",
					new
					{
						ticketIdFrom,
						ticketIdTo,
						attachmentId,
						toCommentId
					});
			}
			else
			{
				cn.Execute(
					@"UPDATE hdFileAttachments SET IssueID=@ticketIdTo WHERE FileID=@attachmentId AND IssueID=@ticketIdFrom",
					new
					{
						ticketIdFrom,
						ticketIdTo,
						attachmentId
					});
			}
		}


		/// <param name="uploadDir">REL PATH ON DISK OR FULL S3 FOLDER PATH</param>
		public static async Task<string> ChangeFileNameIfAlreadyExistsAsync(string shortFileName,
			string uploadDir /* MUST NOT-END-WITH-SLASH*/,
			S3Util? s3util = null)
		{
			shortFileName = ValidateFileName(shortFileName);
			var i = 0;
			// The last dot splits off the extension, so "x.tar.gz" keeps ".gz" and numbers go in
			// before it.
			var dotpos = shortFileName.LastIndexOf('.');
			var namewithoutext = dotpos > -1 ? shortFileName.Substring(0, dotpos) : shortFileName;
			var ext = dotpos > -1 ? shortFileName.Substring(dotpos) : "";

			// S3 is probed only when an S3Util is passed. Without one, the disk check runs if disk
			// storage is on. A name like "a.png" becomes "a[1].png", then "a[2].png", and so on.
			if (SaveToS3 && s3util != null)
			{
				while (await s3util.FileExistsAsync(uploadDir + "/" + shortFileName).ConfigureAwait(false))
				{
					i++;
					shortFileName = namewithoutext + "[" + i + "]" + ext;
				}
			}
			else if (SaveToDisk)
			{
				while (File.Exists(Path.Combine(uploadDir, shortFileName)))
				{
					i++;
					shortFileName = namewithoutext + "[" + i + "]" + ext;
				}
			}

			return shortFileName;
		}

		private static readonly string[] _forbiddenExtensions = { ".bat", ".cmd", ".com", ".dll", ".exe", ".vbs" };
		private static readonly string[] _allowedExtensions = (Startup.StaticConfiguration["AllowedFileExtensions"] ?? "")
			.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

		private static readonly char[] _bidiCharacters = { '\u200e', '\u200f', '\u202a', '\u202b', '\u202c', '\u202d', '\u202e' };

		// bidi characters are currently only in attachment file names, but they can probably occur in some other places
		private static bool HasBidiControlCharacters(string input)
		{
			return input.IndexOfAny(_bidiCharacters) > -1;
		}

		public static string ValidateFileName(string fileName)
		{
			if (HasBidiControlCharacters(fileName))
			{
				fileName = string.Join(string.Empty, fileName.Split(_bidiCharacters));
			}
			// Splitting on the invalid characters and joining with an empty string removes every
			// invalid character.
			return string.Join(string.Empty, fileName.Split(Path.GetInvalidFileNameChars()));
		}

		public static string GetAttachmentImagePath(this IUrlHelper url, FileAttachment attachment)
		{
			if (attachment is null || string.IsNullOrEmpty(attachment.FileName))
			{
				return url.ContentCDN("~/images/icon_na.png");
			}

			var extensionWithDot = Path.GetExtension(attachment.FileName.AsSpan());

			if (extensionWithDot.Length > 0)
			{
				extensionWithDot = extensionWithDot[1..]; //remove leading .
			}
			else
			{
				return url.ContentCDN("~/images/icon_na.png");
			}

			string imageUrl =
				"";

			switch (extensionWithDot.ToString().ToLowerInvariant())
			{
				//images
				case "jpg":
				case "jpeg":
				case "png":
					if (attachment.GoogleDriveUrl != null || (Instance.IsMultiInstanceApp && Startup.IsAppStartingOrShuttingDown()))  // GDrive images give us a thumbnail URL. Until our apps are initialized (multi instance apps) we show generic image icon as we cannot use fetching logic until first instance request creates state for the db/app.
					{
						imageUrl = "~/images/icon_img.png";
					}
					else
					{
						// Not through the CDN: Thumbnail checks who may see the file, by this instance's host and sign-in cookie.
						return url.Content("~/File/Thumbnail/" + attachment.FileID);
					}

					break;
				//excel files
				case "xls":
				case "xlr":
				case "xlsx":
				case "csv":
				case "xml":
					imageUrl = "~/images/icon_excel.png";
					break;
				//pdf files
				case "pdf":
					imageUrl = "~/images/icon_pdf.png";
					break;
				//word files
				case "doc":
				case "txt":
				case "docx":
				case "rtf":
					imageUrl = "~/images/icon_word.png";
					break;
				//powerpoint files
				case "ppt":
				case "pptx":
				case "pptm":
				case "pps":
				case "potx":
				case "potm":
				case "ppam":
				case "ppsx":
				case "ppsm":
					imageUrl = "~/images/icon_ppt.png";
					break;
				//images
				case "bmp":
				case "gif":
				case "psd":
				case "tif":
				case "tiff":
					imageUrl = "~/images/icon_img.png";
					break;

				//audio
				case "wav":
				case "mp3":
				case "wma":
					imageUrl = "~/images/icon_audio.png";
					break;

				//video
				case "mp4":
				case "avi":
				case "mov":
				case "mpg":
				case "mpeg":
				case "wmv":
					imageUrl = "~/images/icon_video.png";
					break;

				//archives
				case "zip":
				case "rar":
				case "7z":
				case "tar":
					imageUrl = "~/images/icon_zip.png";
					break;
				default:
					imageUrl = "~/images/icon_na.png";
					break;
			}

			return url.ContentCDN(imageUrl);
		}

		// Used for multi-file registration uplaods.
		public static async Task AddAttachmentAsync(int issueOrArticleID, int userID, IFormFile postedFile,
			int instanceId, int commentId = 0)
		{
			if (postedFile != null && !string.IsNullOrWhiteSpace(postedFile.FileName))
			{
				// Some browsers send a full client path. Everything up to the last backslash is
				// dropped.
				var fileName = postedFile.FileName[(postedFile.FileName.LastIndexOf('\\') + 1)..];
				var fileData = new byte[postedFile.Length];
				// A single ReadAsync is not guaranteed to fill the buffer, so ReadExactlyAsync
				// keeps reading until every byte has been returned by the stream.
				await postedFile.OpenReadStream().ReadExactlyAsync(fileData, 0, fileData.Length);
				var attachment = new FileAttachment
				{
					FileName = fileName,
					FileData = fileData,
					InstanceID = instanceId
				};
				await AddAttachmentAsync(issueOrArticleID, userID, attachment, commentId);
			}
		}

		public static async Task DeleteAttachmentByCommentIdAsync(int commentId, int ticketId)
		{
			//this comes from CommentUtils.UpdateComment() -- when someone is updating their comment
			await using var cn = DBUtils.GetNewConnection();

			// remove duplicate file records for this comment
			cn.Execute(@"DELETE FROM DuplicateFiles WHERE CommentID=@CommentID", new { CommentID = commentId });

			// remove any leftover attachments for this comment, that aren't duplicates (should not delete attachments for another comment with the same file that once used to be there)
			var all = cn.Query<FileAttachment>(
				@"SELECT FileID, FileName, IssueID, UserID, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments
					WHERE CommentID=@CommentID AND FileID NOT IN (SELECT FileID FROM DuplicateFiles)", new
				{
					CommentID = commentId
				});

			foreach (var attachment in all)
			{
				await DeleteAttachmentAsync(attachment, attachment.UserID, true, true, false);
			}

			// remove any leftover `TicketEditLogs` attachments
			all = cn.Query<FileAttachment>(
				@"SELECT FileID, FileName, IssueID, UserID, HiddenFromKB, HiddenFromTickets, InstanceID FROM hdFileAttachments
					WHERE IssueID=@ticketId AND CommentID<>0 AND CommentID NOT IN (SELECT CommentID FROM hdComments) AND FileID NOT IN (SELECT FileID FROM DuplicateFiles)", new
				{
					ticketId
				});

			foreach (var attachment in all)
			{
				await DeleteAttachmentAsync(attachment, attachment.UserID, true, true, false);
			}
		}

		public static async Task DeleteAllUserAttachments(int userId)
		{
			int instanceId;
			int rows;

			// delete from DB
			await using (var cn = DBUtils.GetNewOpenConnection())
			{
				instanceId = cn.ExecuteScalar<int>("SELECT InstanceID FROM hdUsers WHERE UserID=@userId", new { userId });

				cn.Execute(@"DELETE FROM DuplicateFiles WHERE FileID IN (SELECT FileID FROM hdFileAttachments WHERE UserID=@userId)", new { userId });

				rows = cn.Execute("DELETE FROM hdFileAttachments WHERE UserID=@userId", new { userId });

				//no attachments found for this user? CANCEL
				if (rows == 0)
					return;
			}

			//delete files on disk
			if (SaveToDisk)
			{
				var uploadDir = GetUploadDirPath(instanceId, userId);
				if (Directory.Exists(uploadDir))
					Directory.Delete(uploadDir, true);
			}

			if (SaveToS3)
			{
				var folderPath = GetS3DirPath(instanceId, userId);
				// NOTE: It's not a problem if this fails - since files themselves aren't accessible without a DB record
				await new S3Util().DeleteDirectory(folderPath);
			}
		}

		public static Task DeleteAttachmentAsync(FileAttachment attachment, int userID, bool suppressComment = false,
			bool deleteFromTicket = true, bool deleteFromKb = true)
		{
			var returnTask = Task.CompletedTask;

			if (attachment is null) return returnTask;

			//check input
			if (attachment.FileID == 0)
				return returnTask;

			// A caller that is neither the uploader nor a tech gets a completed task and no
			// change, with no error raised.
			if (attachment.UserID != userID && !UserUtils.IsTech(userID))
				return returnTask; //only tech and the submitter can delete attachments


			// Once a row is hidden from one side, deleting it from the other side removes it
			// fully. Both flags end up true and the row is dropped.
			if (attachment.HiddenFromKB)
				deleteFromKb = true;

			if (attachment.HiddenFromTickets)
				deleteFromTicket = true;

			// If the ID is not found as a ticket - it's a KB article in this context.
			// We need a check for either of these scenarios so we can set deleteFromKb or deleteFromTicket just above,
			// since either might* not be set when we check for HiddenFromKB and HiddenFromTicket flags above
			var findTicketId = attachment.IssueID;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// deleteFromKb is forced to true when no KB article has this ID. Without this, a
				// ticket-only attachment would be kept forever as "hidden from tickets" instead of
				// being deleted.
				if (!deleteFromKb)
				{
					var hasKbToAttachTo =
						cn.ExecuteScalar<int>("SELECT ArticleID FROM KBArticles WHERE ArticleID=@ArticleID",
							new { ArticleID = attachment.IssueID });

					if (hasKbToAttachTo == 0)
					{
						deleteFromKb = true;
					}
				}

				if (!deleteFromTicket && !TicketUtils.TicketExists(findTicketId, attachment.InstanceID, returnDeleted: false))
				{
					deleteFromTicket = true;
				}

				// The database rows go first and the stored file second. If file removal fails,
				// the bytes are orphaned, but no row points to a missing file.
				if (deleteFromKb && deleteFromTicket)
				{
					cn.Execute("DELETE FROM hdFileAttachments WHERE FileID=@FileID", new { attachment.FileID });
					cn.Execute("DELETE FROM DuplicateFiles WHERE FileID=@FileID", new { attachment.FileID });
				}
				else
				{
					cn.Execute("UPDATE hdFileAttachments SET HiddenFromKB=@HiddenFromKB, HiddenFromTickets=@HiddenFromTickets WHERE FileID=@FileID",
						new { attachment.FileID, HiddenFromKB = deleteFromKb, HiddenFromTickets = deleteFromTicket });
					// if it's hidden from tickets -- also delete from duplicate attachments
					if (deleteFromTicket)
						cn.Execute("DELETE FROM DuplicateFiles WHERE FileID=@FileID", new { attachment.FileID });
				}
			}

			// delete it
			if (deleteFromKb && deleteFromTicket)
			{
				//update filesystem
				if (SaveToDisk)
				{
					var uploadDir = GetUploadDirPath(attachment.InstanceID, attachment.UserID, attachment.IssueID);

					//also delete actual file from storage
					var fullPath = GetUploadFilePath(attachment);

					//do some error checking, but no need to throw
					if (File.Exists(fullPath))
					{
						File.Delete(fullPath);
					}

					if (Directory.Exists(uploadDir) && Directory.GetFiles(uploadDir).Length == 0)
					{
						Directory.Delete(uploadDir);
					}
				}

				if (SaveToS3)
				{
					var filePathS3 = GetS3FilePath(attachment);
					// The S3 delete is not awaited here. It is handed back to the caller, so
					// callers that discard the task do not observe S3 failures.
					returnTask = new S3Util().DeleteFileAsync(filePathS3);
				}
			}

			//log it
			if (!suppressComment && deleteFromTicket && attachment.IssueID != 0)
			{
				string desc;
				try
				{
					desc = TicketEventDescription.GetEventDescription(TicketEvents.DelFile, attachment.InstanceID);
				}
				catch
				{
					desc = "";
				}

				CommentBuffer.AddSystemComment(TicketUtils.GetTicketInfoWithBody(attachment.IssueID), userID,
					desc + " " + attachment.FileName);
			}

			return returnTask;
		}

		public class InlineAttachmentsResult
		{
			public bool HasInlineAttachments { get; set; }
			public string UpdatedBody { get; set; }
		}

		public class LocalResourcesResult
		{
			public string UpdatedBody { get; set; }
			public List<LinkedAttachment> LinkedAttachments { get; set; }
		}

		public static async Task<InlineAttachmentsResult> SaveInlineAttachmentsAsync(int ticketId, int userId,
			int instanceId, string body, int commentId = 0)
		{
			var inlineAttachments = ExtractInlineAttachments(instanceId, ref body);

			foreach (var attachment in inlineAttachments)
			{
				var originalFileName = attachment.FileName;
				var id = await AddAttachmentAsync(ticketId, userId, attachment, commentId);
				// The "att:name" placeholder written by ExtractInlineAttachments is swapped for
				// "att"+FileID. A rejected upload gives id 0, which produces "att0".
				body = body.Replace("\"att:" + originalFileName + "\"", "\"att" + id + "\"");
			}

			return new InlineAttachmentsResult
			{
				HasInlineAttachments = inlineAttachments.Any(),
				UpdatedBody = body
			};
		}

		[GeneratedRegex("<img[^>]+src=[\"']?(data:[^\"' >]+)[^>]*>")]
		private static partial Regex ImgWithDataSrcRegex();

		public static List<FileAttachment> ExtractInlineAttachments(
			int instanceId,
			ref string body)
		{
			// NOTE: if we could be sure the encoding is UTF-8 we could work on `byte[]` or `ReadOnlySpan<byte>` to avoid UTF-16 transcoding.
			if (body.StartsWith("<!--html-->"))
			{
				var resultAttachments = new List<FileAttachment>();
				var rng = new Random();

				body = ImgWithDataSrcRegex().Replace(body, m =>
				{
					if (m is null || m.Groups[1] is null) return "";

					// parse the img
					var ext = "";
					byte[]? data = null;

					var dataUrlGroup = m.Groups[1];

					try
					{
						var dataUrl = dataUrlGroup.ValueSpan;

						//only images are accepted
						if (!dataUrl.StartsWith("data:image/".AsSpan())) return "";

						// The content type runs from after "data:" up to the first ';' or ','. For
						// example, "data:image/png;base64,..." gives "image/png".
						var contentType = dataUrl.Slice(5, dataUrl.IndexOfAny(';', ',') - 5); // to skip "data:" at the start
						ext = GetExtensionByContentType(contentType, "bin");
						data = StringUtils.ParseDataUrlSpan(dataUrl);
					}
					catch
					{
						data = null;
					}

					if (data != null && data.Length != 0)
					{
						var a = new FileAttachment
						{
							FileData = data,
							InstanceID = instanceId,
							// The hundreds keep this body's images apart; the random part makes a clash unlikely with a file of an
							// earlier save, whose name a clone or a quoted mail also puts back as an "att:name" placeholder.
							FileName = string.Format("DataImage{0}.{1}", 100 * resultAttachments.Count + rng.Next(1, 100), ext)
						};
						resultAttachments.Add(a);
						return m.Value[0..(dataUrlGroup.Index - m.Index)] + "att:" + a.FileName +
							   m.Value[(dataUrlGroup.Index + dataUrlGroup.Length - m.Index)..];
					}
					return "";
				});

				return resultAttachments;
			}

			return new List<FileAttachment>();
		}

		/// <summary>
		/// Parses known MIME types into (hopefully) correct file extensions.
		/// </summary>
		/// <param name="contentType"></param>
		/// <param name="def">The filetype to return if a lookup fails </param>
		/// <returns></returns>
		public static string GetExtensionByContentType(ReadOnlySpan<char> contentType, string def)
		{
			// Since MimeKit is only used for incoming emails, I think we can avoid adding more deps and keep it to the few used here directly.
			if (contentType.Equals("image/png".AsSpan(), StringComparison.Ordinal)) return "png";
			if (contentType.Equals("image/jpeg".AsSpan(), StringComparison.Ordinal)) return "jpg";
			if (contentType.Equals("image/gif".AsSpan(), StringComparison.Ordinal)) return "gif";
			if (contentType.Equals("application/pdf".AsSpan(), StringComparison.Ordinal)) return "pdf";
			//video/*
			if (contentType.Equals("video/quicktime".AsSpan(), StringComparison.Ordinal)) return "mov";
			if (contentType.Equals("video/mpeg".AsSpan(), StringComparison.Ordinal)) return "mpeg";
			if (contentType.Equals("video/mp4".AsSpan(), StringComparison.Ordinal)) return "mp4";
			return def;
		}


		[GeneratedRegex("<img([^>]+?)src=\"[^>]+?File/Get/(\\d+)\"([^>]*?)>")]
		private static partial Regex FileImgRegex();


		public static async Task<LocalResourcesResult> ConvertToLocalResourcesAsync(string body, List<FileAttachment> attachments, int instanceId, bool redact)
		{
			var res = new LocalResourcesResult
			{
				UpdatedBody = body,
				LinkedAttachments = new List<LinkedAttachment>()
			};

			if (string.IsNullOrEmpty(body)) return res;

			//so we don't attach the same image twice
			var fileIdsAndCIDS = new Dictionary<int, string>();

			body = await FileImgRegex().ReplaceAsync(body, async m =>
			{
				if (m is null || m.Groups[2] is null) return "";

				// When redaction is on, every linked image is replaced by the marker text and no
				// file is loaded.
				if (redact) return "&lt;&lt;redacted by security settings&gt;&gt;";

				var id = m.Groups[2].ValueSpan.IntParseFast();
				string cid;
				if (!fileIdsAndCIDS.TryGetValue(id, out cid))
				{
					var attachment = attachments?.Where(f => f.FileID == id).FirstOrDefault();

					//attachment from memory!
					if (attachment != null) attachments?.Remove(attachment);

					//not found in memory? get/fetch from disk-service/s3/db
					if (attachment is null)
						attachment = await GetAttachmentAsync(id, instanceId).ConfigureAwait(false);

					// Returning an empty string removes the img tag entirely when its file cannot
					// be loaded.
					if (attachment is null || attachment.FileData is null) return "";

					var ext = Path.GetExtension(attachment.FileName);
					var emailAttachment = new LinkedAttachment
					{
						FileData = attachment.FileData,
						FileName = attachment.FileName,
						ContentType = GetImageMimeType(ext),
						ContentId = cid = CryptoUtils.GetUID()
					};

					res.LinkedAttachments.Add(emailAttachment);
					// Repeated images reuse one content ID, so each file is attached only once.
					fileIdsAndCIDS.Add(id, cid);
				}

				return $@"<img{m.Groups[1].ValueSpan}src=""cid:{cid}"" border=""0"" {m.Groups[3].ValueSpan}>";
			}).ConfigureAwait(false);

			res.UpdatedBody = body;
			return res;
		}

		public static string GetImageMimeType(string extension)
		{
			// A null extension returns ".png", which is an extension string, not a MIME type.
			if (extension == null) return ".png";
			if (!extension.StartsWith('.'))
				extension = "." + extension;

			if (!_mimeMappings.TryGetValue(extension, out var result))
				return "application/octet-stream";

			return result;
		}

		/// <summary>
		/// Both flags are read once, at type initialisation. Changing the configuration needs a
		/// restart.
		/// </summary>
		public static bool SaveToDisk { get; private set; } =
			!string.IsNullOrEmpty(Startup.StaticConfiguration["AttachmentsPath"]);

		//save to S3??
		public static bool SaveToS3 { get; private set; } =
			!string.IsNullOrEmpty(Startup.StaticConfiguration["AttachmentsS3Bucket"]);

		/// <summary>
		/// Clears S3 blobs for deleted instances (from hdInstanceData).
		/// Consciously Task-returning, even though this is fire-and-forget (important to allow tests to plug into it).
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public static async Task PurgeS3DeletedInstancesJob(CancellationToken cancellationToken)
		{
			if (!SaveToS3)
				return;

			if (!Instance.IsMultiInstanceApp)
				return;

			//only weekends, when the server is the least loaded
			if (DateTime.UtcNow.DayOfWeek != DayOfWeek.Saturday && DateTime.UtcNow.DayOfWeek != DayOfWeek.Sunday)
				return;

			var s3utils = new S3Util();

			await using var cn = DBUtils.GetNewConnection();

			//foreach id from DeletedInstances
			var instanceIdsToDelete =
				DBUtils.Query<int>(cn, @"SELECT InstanceID FROM DeletedInstances WHERE InstanceID NOT IN (SELECT InstanceID FROM Instances)");

			foreach (var id in instanceIdsToDelete)
			{
				// Each instance's S3 objects sit under a top-level prefix equal to its ID, as
				// GetS3DirPath builds it. The row is removed only after that prefix has been
				// deleted.
				await s3utils.DeleteDirectory(id.ToString(), cancellationToken);

				// If cancelled, the loop stops before removing the row, so the instance is retried
				// on the next run.
				if (cancellationToken.IsCancellationRequested)
					return;

				//remove from DeletedInstances
				cn.Execute("DELETE FROM DeletedInstances WHERE InstanceID=@id", new { id });

				//give DB a little breather (Amazon is pretty slow with O(N) deletions)
				await Task.Delay(5000, cancellationToken);
			}
		}

		private static readonly Dictionary<string, string> _mimeMappings = new(StringComparer.InvariantCultureIgnoreCase)
		{
			{".gif", "image/gif"},
			{".ico", "image/x-icon"},
			{".jpe", "image/jpeg"},
			{".jpeg", "image/jpeg"},
			{".jpg", "image/jpeg"},
			{".png", "image/png"},
			{".tif", "image/tiff"},
			{".tiff", "image/tiff"},
			{".wbmp", "image/vnd.wap.wbmp"}
		};


		private static readonly string[] _skipAVExtensions = { ".txt", ".eml", ".log", ".png", ".jpg", ".gif", ".yaml", ".csv", ".pdf" };
	}
}
