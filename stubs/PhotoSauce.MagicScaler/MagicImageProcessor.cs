// Stands in for the PhotoSauce.MagicScaler package: scales an image with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace PhotoSauce.MagicScaler
{
	public sealed class InterpolationSettings
	{
		internal SKSamplingOptions Sampling { get; }
		private InterpolationSettings(SKSamplingOptions sampling) => Sampling = sampling;
		public static InterpolationSettings NearestNeighbor { get; } = new InterpolationSettings(new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));
	}

	/// <summary>Crop scales the image to cover the Width and Height box and crops it to the box; Max scales it to fit within the box.</summary>
	public enum CropScaleMode { Crop, Max }

	public class ProcessImageSettings
	{
		/// <summary>With both Width and Height the image is scaled as ResizeMode says; 0 keeps the aspect ratio.</summary>
		public int Width { get; set; }
		public int Height { get; set; }
		public CropScaleMode ResizeMode { get; set; }
		public InterpolationSettings Interpolation { get; set; }
	}

	/// <summary>The image formats that can be read and written.</summary>
	public class CodecCollection
	{
		internal HashSet<SKEncodedImageFormat> Formats { get; } = new HashSet<SKEncodedImageFormat>();
	}

	public static class CodecManager
	{
		internal static CodecCollection Codecs { get; } = new CodecCollection();

		public static void Configure(Action<CodecCollection> configure) => configure(Codecs);
	}

	public static class MagicImageProcessor
	{
		/// <summary>Writes the scaled image to outStream, as JPEG when the input is JPEG, else as PNG.</summary>
		public static void ProcessImage(Stream inStream, Stream outStream, ProcessImageSettings settings)
		{
			using var codec = SKCodec.Create(new SKManagedStream(inStream, false)) ?? throw new InvalidDataException("Unknown image format");
			var format = codec.EncodedFormat;
			if (!CodecManager.Codecs.Formats.Contains(format))
				throw new NotSupportedException($"No codec configured for {format}");
			if (format != SKEncodedImageFormat.Jpeg) format = SKEncodedImageFormat.Png;

			using var src = SKBitmap.Decode(codec);
			int w = settings.Width, h = settings.Height;
			if (settings.ResizeMode == CropScaleMode.Max && w > 0 && h > 0)
			{
				double fit = Math.Min((double)w / src.Width, (double)h / src.Height);
				w = (int)Math.Round(src.Width * fit); h = (int)Math.Round(src.Height * fit);
			}
			if (w == 0) w = (int)Math.Round((double)src.Width * h / src.Height);
			if (h == 0) h = (int)Math.Round((double)src.Height * w / src.Width);
			w = Math.Max(w, 1); h = Math.Max(h, 1);

			// crop the centre of the source to the target's aspect ratio
			double scale = Math.Max((double)w / src.Width, (double)h / src.Height);
			int cw = Math.Min(src.Width, (int)Math.Round(w / scale)), ch = Math.Min(src.Height, (int)Math.Round(h / scale));
			using var cropped = new SKBitmap();
			src.ExtractSubset(cropped, SKRectI.Create((src.Width - cw) / 2, (src.Height - ch) / 2, cw, ch));

			var sampling = settings.Interpolation?.Sampling ?? new SKSamplingOptions(SKCubicResampler.Mitchell);
			using var result = cropped.Resize(new SKImageInfo(w, h), sampling);
			using var data = result.Encode(format, 85);
			data.SaveTo(outStream);
		}
	}
}
