/*
 * Holds an attachment's metadata and optional bytes, and works out where its content lives. Url
 * returns the external drive link when one is set, otherwise a download path built from InstanceID
 * and FileID. GetStream tries the in-memory bytes first, then S3, then the local upload path, and
 * returns null if none of them yields data.
 */
using Jitbit.Utils;
using System.Text.Json.Serialization;

namespace HelpDesk.BusinessLayer
{
	public class FileAttachment : IFileAttachment
	{
		public string FileName { get; set; }

		/// <summary>
		/// JsonIgnore keeps the raw bytes and other internal fields out of serialized output.
		/// </summary>
		[JsonIgnore]
		public byte[] FileData { get; set; }
		public int FileID { get; set; }
		public int CommentID { get; set; }
		[JsonIgnore]
		public DateTime? CommentDate { get; set; }
		[JsonIgnore]
		public byte[] FileHash { get; set; }
		public int FileSize { get; set; }
		[JsonIgnore]
		public bool HiddenFromKB { get; set; }
		[JsonIgnore]
		public bool HiddenFromTickets { get; set; }
		public int IssueID { get; set; }
		public int InstanceID { get; set; }
		[JsonIgnore]
		public int? AssetID { get; set; }
		public int UserID { get; set; }

		public string GoogleDriveUrl { get; set; }

		[JsonIgnore]
		public bool CommentIsSystem { get; set; }

		[JsonIgnore]
		public bool? IsDuplicate { get; set; }

		public string Url
        {
			get
            {
				return GetLink();
			}
		}

		//download link to files
		private string GetLink()
		{
			if(!string.IsNullOrEmpty(GoogleDriveUrl))
				return GoogleDriveUrl;

			// For example, FileID 42 gives the instance's application URL followed by File/Get/42.
			return VariousUtils.GetApplicationURL(InstanceID) + "File/Get/" + FileID;
		}

		public async Task<Stream> GetStream()
        {
			//from memory
			if (this.FileData != null)
				return new MemoryStream(this.FileData);

			//from S3
			if(Attachments.SaveToS3)
            {
				var S3FilePath = Attachments.GetS3FilePath(this);
				var dataStream = await new S3Util().GetStreamAsync(S3FilePath);
				// A null S3 result falls through to the disk check instead of ending the search.
				if (dataStream != null)
					return dataStream;
			}

			//from disk
			if (Attachments.SaveToDisk) 
			{
				var physicalPath = Attachments.GetUploadFilePath(this);

				if (File.Exists(physicalPath))
				{
					return File.OpenRead(physicalPath);
				}
			}

			// Reached when no source produced data.
			return null;
		}
	}
}
