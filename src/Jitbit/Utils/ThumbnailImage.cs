/*
 * Produces resized images with MagicScaler and wraps each output stream with a content type chosen
 * from its first bytes. The static constructor registers the PNG and JPEG native codecs before any
 * resize runs. ResizeAndCompress takes a MemoryStream and fits the image inside a square bound,
 * returning null on any failure without logging. CreateThumbnail first copies any input stream
 * into a seekable one, resizes to the given width and height, and logs failures before returning
 * null. Every returned stream is rewound to position 0.
 */
using System.IO;
using System.Threading.Tasks;
using PhotoSauce.MagicScaler;
using PhotoSauce.NativeCodecs.Libjpeg;
using PhotoSauce.NativeCodecs.Libpng;

namespace Jitbit.Utils
{
    public class ThumbnailImage //do not dispose!!!
    {
        public MemoryStream ImageData { get; private set; }
        public string ContentType { get; private set; }

        public ThumbnailImage(MemoryStream imageData, string contentType)
        {
            ImageData = imageData;
            ContentType = contentType;

            // Rewinds so callers read from the first byte rather than from the end of the freshly
            // written output.
            imageData.Seek(0, SeekOrigin.Begin);
        }

        static ThumbnailImage()
        {
            //run-time initialization code for Photosauce.magicscaler images resizer
            CodecManager.Configure(codecs =>
            {
                codecs.UseLibpng();
                codecs.UseLibjpeg();
            });
        }

        /// <summary>
        /// Scales to fit within the given maximum width and height; any failure returns null without logging.
        /// </summary>
        public static ThumbnailImage ResizeAndCompress(MemoryStream imgData, int maxWidthOrHeight)
        {
            try
            {
                var resultMs = new MemoryStream();
                // CropScaleMode.Max scales to fit inside both limits without cropping, e.g.
                // 2000x1000 with a bound of 500 becomes 500x250.
                MagicImageProcessor.ProcessImage(imgData, resultMs, new ProcessImageSettings
                {
                    Width = maxWidthOrHeight,
                    Height = maxWidthOrHeight,
                    ResizeMode = CropScaleMode.Max,
                    Interpolation = InterpolationSettings.NearestNeighbor
                });
                // Only output starting with the bytes FF D8 is labelled JPEG; anything else is
                // labelled PNG.
                return new ThumbnailImage(resultMs, ImageUtils.IsJpeg(resultMs) ? "image/jpeg" : "image/png");
            }
            catch
            {
                return null;
            }
        }

        public static async Task<ThumbnailImage> CreateThumbnail(Stream imgData, int lnWidth, int lnHeight)
        {
            try
            {
                var resultMs = new MemoryStream();
                // The seekable copy is disposed after processing, but resultMs is not, because it
                // is returned inside the thumbnail.
                using (var seekableStream = await MemTools.MakeStreamSeekable(imgData)) //actuall stream could be non-seekable, so we need to copy it to MemoryStream first
                {
                    MagicImageProcessor.ProcessImage(seekableStream, resultMs, new ProcessImageSettings
                    {
                        Width = lnWidth,
                        Height = lnHeight,
                        Interpolation = InterpolationSettings.NearestNeighbor
                    });
                    return new ThumbnailImage(resultMs, ImageUtils.IsJpeg(resultMs) ? "image/jpeg" : "image/png");
                }
            }
            catch (System.Exception e)
            {
                ExceptionHandler.LogException("error generating thumbnail", e);
                return null;
            }
        }
    }
}
