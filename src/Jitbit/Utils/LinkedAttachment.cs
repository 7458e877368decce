/*
 * Plain data holder for an IFileAttachment: name, bytes, content ID and type.
 */
namespace Jitbit.Utils;

public class LinkedAttachment : IFileAttachment
{
    public string FileName { get; set; }
    public byte[] FileData { get; set; }
    public string ContentId { get; set; }
    public string ContentType { get; set; }
}
