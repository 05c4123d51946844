/*
 * Holds an attachment's bytes, name and MIME type, and turns them into a System.Net.Mail
 * attachment that reads from a memory stream.
 */
using System.IO;
using System.Net.Mail;

namespace Core.Connectors.Data;

public sealed class MailAttachment
{
    public byte[] Binary { get; set; }
    public string ContentType { get; set; }
    public string Name { get; set; }

    public Attachment ToStandardAttachment()
    {
        return new(new MemoryStream(Binary), Name, ContentType);
    }
}
