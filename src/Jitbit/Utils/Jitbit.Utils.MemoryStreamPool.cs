/*
 * Turns a stream that cannot seek into one that can by copying it into a pooled recyclable memory
 * stream. The pool keeps up to 500 MB of large buffers and 10 MB of small buffers free.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.IO;

namespace Jitbit.Utils
{
	public static class MemTools
	{
		private static readonly RecyclableMemoryStreamManager _manager = new(new RecyclableMemoryStreamManager.Options()
		{
			MaximumLargePoolFreeBytes = 500_000_000,
			MaximumSmallPoolFreeBytes = 10_000_000,
		});

		private static RecyclableMemoryStream GetPooledMemoryStream() => _manager.GetStream(Guid.Empty);

		/// <summary>
		/// A-la ASP.NET request.Stream
		/// </summary>
		public static async Task<Stream> MakeStreamSeekable(Stream? stream)
		{
			if (stream.CanSeek && stream.CanRead)
				return stream;

			// The source is disposed after the copy, and the position is reset to 0 so readers
			// start at the first byte.
			var dest = GetPooledMemoryStream();

			using (stream)
				await stream.CopyToAsync(dest);

			dest.Position = 0;

			return dest;
		}
	}
}
