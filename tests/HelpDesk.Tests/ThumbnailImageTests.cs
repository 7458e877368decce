using Jitbit.Utils;
using SkiaSharp;
using Xunit;

namespace HelpDesk.Tests
{
	public class ThumbnailImageTests
	{
		[Fact]
		public async Task ThumbnailsAreScaledAndKeepJpegOrPng()
		{
			using var bmp = new SKBitmap(400, 200);
			bmp.Erase(SKColors.Red);

			var thumb = await ThumbnailImage.CreateThumbnail(new MemoryStream(bmp.Encode(SKEncodedImageFormat.Png, 90).ToArray()), 100, 60);
			Assert.Equal("image/png", thumb.ContentType);
			using (var img = SKBitmap.Decode(thumb.ImageData.ToArray()))
				Assert.Equal((100, 60), (img.Width, img.Height));

			var resized = ThumbnailImage.ResizeAndCompress(new MemoryStream(bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray()), 256);
			Assert.Equal("image/jpeg", resized.ContentType);
			using (var img = SKBitmap.Decode(resized.ImageData.ToArray()))
				Assert.Equal((256, 128), (img.Width, img.Height));
		}
	}
}
