// Stands in for the PhotoSauce.NativeCodecs.Libjpeg and .Libpng packages: they enable JPEG and PNG.
using PhotoSauce.MagicScaler;
using SkiaSharp;

namespace PhotoSauce.NativeCodecs.Libjpeg
{
	public static class CodecCollectionExtensions
	{
		public static void UseLibjpeg(this CodecCollection codecs) => codecs.Formats.Add(SKEncodedImageFormat.Jpeg);
	}
}

namespace PhotoSauce.NativeCodecs.Libpng
{
	public static class CodecCollectionExtensions
	{
		public static void UseLibpng(this CodecCollection codecs) => codecs.Formats.Add(SKEncodedImageFormat.Png);
	}
}
