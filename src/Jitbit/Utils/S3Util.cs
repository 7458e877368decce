/*
 * Wraps one configured S3 bucket for file storage: existence checks, upload, download, delete,
 * rename, and moving or deleting every object under a key prefix. Credentials, client settings and
 * the bucket name are read once from Startup.StaticConfiguration into static fields shared by all
 * instances, while each instance builds its own client. The prefix operations page through
 * ListObjects results by Marker and delete each page in one batch, and RenameAsync and
 * MoveDirectory call FileExistsAsync before copying.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using HelpDesk;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Jitbit.Utils
{
	public class S3Util
	{
		static readonly BasicAWSCredentials _credentials = new(Startup.StaticConfiguration["AttachmentsS3Login"], Startup.StaticConfiguration["AttachmentsS3Password"]);


		/// <summary>
		/// UseHttp follows Instance.IsMultiInstanceApp, requests are signed with HmacSHA1, and
		/// endpoint URLs configured outside this code are ignored in favour of the region setting.
		/// </summary>
		static readonly AmazonS3Config _config = new() 
		{ 
			UseHttp = Instance.IsMultiInstanceApp, 
			SignatureMethod = SigningAlgorithm.HmacSHA1, 
			IgnoreConfiguredEndpointUrls = true,			
			DisableLogging = true,
			RegionEndpoint = RegionEndpoint.GetBySystemName(Startup.StaticConfiguration["AttachmentsS3Region"])
		};

		AmazonS3Client _client;
		readonly static string _bucketName = Startup.StaticConfiguration["AttachmentsS3Bucket"];

		public S3Util()
		{
			// This is a process-wide SDK setting; it is set before the client is built and written
			// again by every construction.
			AWSConfigsS3.DisableDefaultChecksumValidation = true;
			_client = new AmazonS3Client(_credentials, _config);
		}

		public async Task<bool> FileExistsAsync(string filepath)
		{
			try
			{
				// Existence is tested by a HEAD request to a URL presigned for ten minutes, sent
				// through JitbitHttpClient rather than the SDK client.
				var url = _client.GetPreSignedURL(new GetPreSignedUrlRequest()
				{
					Key = filepath,
					BucketName = _bucketName,
					Expires = DateTime.UtcNow.AddMinutes(10),
					Verb = HttpVerb.HEAD
				});

				var response = await JitbitHttpClient.SendAsyncMsg(new HttpMessage()
				{
					Method = HttpMethod.Head,
					RequestUri = new Uri(url),
				});

				// Only 200 counts as present; any other status, such as 403 or 404, yields false.
				return response.StatusCode == HttpStatusCode.OK;
			}
			catch (Exception ex)
			{
				// Exceptions are reported and then mapped to false, the same result as a missing
				// key.
				ExceptionHandler.SendErrorReport(ex);
				return false;
			}
		}


		public async Task UploadAsync(string filename, Stream stream)
		{
			var uploadRequest = new PutObjectRequest
			{
				BucketName = _bucketName,
				Key = filename,
				InputStream = stream
			};
			await _client.PutObjectAsync(uploadRequest);
		}



		public async Task<Stream> GetStreamAsync(string filepath)
		{
			var downloadRequest = new GetObjectRequest
			{
				BucketName = _bucketName,
				Key = filepath
			};

			try
			{
				GetObjectResponse downloadResponse =
				await _client.GetObjectAsync(downloadRequest).ConfigureAwait(false);

				return downloadResponse.ResponseStream;
			}
			catch
			{
				// Any failure, including a missing key, gives null instead of throwing, so callers
				// must check for null.
				return null;
			}
		}


		public async Task DeleteFileAsync(string filepath)
		{
			await _client.DeleteObjectAsync(_bucketName, filepath);
		}


		public async Task RenameAsync(string filepath, string newFilePath)
		{
			// When FileExistsAsync reports the source absent, nothing happens; otherwise the
			// object is copied and only then is the source deleted.
			var e = await FileExistsAsync(filepath);
			if (!e) return;

			await _client.CopyObjectAsync(_bucketName, filepath, _bucketName, newFilePath).ConfigureAwait(false);
			await _client.DeleteObjectAsync(_bucketName, filepath).ConfigureAwait(false);
		}

		public async Task MoveDirectory(string sourceKey, string destinationKey)
		{
			// Ensure the source and destination directories end with a '/'
			if (!sourceKey.EndsWith('/'))
			{
				// The trailing slash keeps the prefix from matching siblings: "a/b" would also
				// list "a/bc/x", while "a/b/" does not.
				sourceKey += "/";
			}
			if (!destinationKey.EndsWith('/'))
			{
				destinationKey += "/";
			}

			ListObjectsRequest listObjectsRequest = new()
			{
				BucketName = _bucketName,
				Prefix = sourceKey
			};

			ListObjectsResponse listObjectsResponse;
			do
			{
				// Retrieve the list of objects in the source directory
				listObjectsResponse = await _client.ListObjectsAsync(listObjectsRequest).ConfigureAwait(false);

				// Construct the delete request
				DeleteObjectsRequest deleteObjectsRequest = new()
				{
					BucketName = _bucketName
				};

				// Iterate through the objects, copy them to the new location, and add them to the delete request
				foreach (S3Object s3Object in listObjectsResponse.S3Objects)
				{
					deleteObjectsRequest.AddKey(s3Object.Key);

					// Every listed key starts with sourceKey (the listing's prefix); only that
					// leading part is swapped for destinationKey.
					string newKey = destinationKey + s3Object.Key.Substring(sourceKey.Length);

					// An existing destination key is left untouched, but the source key has
					// already been queued above and is still deleted.
					if (!await FileExistsAsync(newKey).ConfigureAwait(false))
					{
						// Copy the object to the new location
						var copyObjectRequest = new CopyObjectRequest
						{
							SourceBucket = _bucketName,
							DestinationBucket = _bucketName,
							SourceKey = s3Object.Key,
							DestinationKey = newKey
						};

						await _client.CopyObjectAsync(copyObjectRequest).ConfigureAwait(false);
					}
				}

				// Delete the source objects
				if (deleteObjectsRequest.Objects.Count > 0)
				{
					// Each page is deleted right after its copies, so a failure midway leaves
					// earlier pages moved and later ones still at the source.
					await _client.DeleteObjectsAsync(deleteObjectsRequest).ConfigureAwait(false);
				}

				// If the response is truncated, set the marker to get the next set of objects
				if (listObjectsResponse.IsTruncated)
				{
					listObjectsRequest.Marker = listObjectsResponse.NextMarker;
				}
				else
				{
					listObjectsRequest = null;
				}
			} while (listObjectsRequest != null);
		}




		/// <summary>
		/// Delete a directory with all files inside it. Basically rm -R for S3
		/// </summary>
		public async Task DeleteDirectory(string dir, CancellationToken cancellationToken = default)
		{
			if (!dir.EndsWith('/'))
			{
				dir += "/";
			}

			ListObjectsRequest listObjectsRequest = new ()
			{
				BucketName = _bucketName,
				Prefix = dir
			};

			ListObjectsResponse listObjectsResponse;
			do
			{
				listObjectsResponse = await _client.ListObjectsAsync(listObjectsRequest, cancellationToken).ConfigureAwait(false);
				// Cancellation is checked after listing and after each batch delete; returning
				// early leaves the remaining keys and the folder key in place.
				if (cancellationToken.IsCancellationRequested) return;

				DeleteObjectsRequest deleteObjectsRequest = new()
				{
					BucketName = _bucketName
				};
				foreach (S3Object s3Object in listObjectsResponse.S3Objects)
				{
					deleteObjectsRequest.AddKey(s3Object.Key);
				}

				if (deleteObjectsRequest.Objects.Count > 0)
				{
					await _client.DeleteObjectsAsync(deleteObjectsRequest, cancellationToken).ConfigureAwait(false);
				}

				if (cancellationToken.IsCancellationRequested) return;
				if (listObjectsResponse.IsTruncated)
				{
					listObjectsRequest.Marker = listObjectsResponse.NextMarker;
				}
				else
				{
					listObjectsRequest = null;
				}
			} while (listObjectsRequest != null);

			//there could be an empty folder, also delete it
			var deleteResponse = new DeleteObjectsRequest()
			{
				BucketName = _bucketName,
			};
			// The prefix key itself, e.g. "docs/", may exist as its own object for an empty
			// folder, so it is deleted separately; this call does not take the cancellation token.
			deleteResponse.AddKey(dir);
			await _client.DeleteObjectsAsync(deleteResponse).ConfigureAwait(false);
		}
	}
}
