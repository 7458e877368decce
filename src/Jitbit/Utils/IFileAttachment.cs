namespace Jitbit.Utils;

/// <summary>
/// What every attachment kind has: a file name and its bytes.
/// </summary>
public interface IFileAttachment
{
    string FileName { get; set; }
    byte[] FileData { get; set; }
}
