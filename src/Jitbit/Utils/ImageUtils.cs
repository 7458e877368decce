using System.IO;

namespace Jitbit.Utils
{
    public static class ImageUtils
    {
        /// <summary>
        /// Checks the JPEG signature bytes
        /// </summary>
        /// <returns>True if the array is a JPEG</returns>
        public static bool IsJpeg(this byte[]? array) => array != null && array.Length >= 2 && array[0] == 0xFF && array[1] == 0xD8;

        public static bool IsJpeg(MemoryStream stream)
        {
            // Reads the first two bytes and rewinds, so the caller's stream is left at position 0;
            // a stream shorter than two bytes leaves zeros and is not a JPEG.
            byte[] array = new byte[2];
            stream.Position = 0L;
            stream.Read(array, 0, 2);
            stream.Position = 0L;

            return IsJpeg(array);
        }
    }
}
