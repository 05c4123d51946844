/*
 * Gathers the content and addresses of one HTML mail and builds a MailMessage from them. The
 * subject and body are encoded as KOI8-R, and the sender's display name comes from From.
 */
using System.Net.Mail;
using System.Text;

namespace Core.Connectors.Data;

public sealed class MailParams
{
    private static readonly Encoding cyrillicEncoding = Encoding.GetEncoding("koi8-r");

    public MailAttachment[] Attachments { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// This is only the display name; the actual sender address is the userName passed to
    /// ToMailMessage.
    /// </summary>
    public string From = "Лаборатория андрологии";
    public string[] Recipients { get; set; }
    public string[] HiddenRecipients { get; set; }
    public string Subject { get; set; }

    public MailMessage ToMailMessage(string userName)
    {
        var mailMessage = new MailMessage
        {
            IsBodyHtml = true,
            BodyEncoding = cyrillicEncoding,
            From = new MailAddress(userName, From, Encoding.UTF8),
            Subject = Subject,
            SubjectEncoding = cyrillicEncoding,
            Body = Body
        };

        // Recipients, Attachments and HiddenRecipients are all enumerated, so each must be
        // non-null, though any may be empty; an address that MailAddress cannot parse throws
        // FormatException.
        foreach (var x in Recipients)
        {
            mailMessage.To.Add(new MailAddress(x));
        }

        foreach (var x in Attachments)
        {
            mailMessage.Attachments.Add(x.ToStandardAttachment());
        }

        foreach (var x in HiddenRecipients)
        {
            mailMessage.Bcc.Add(new MailAddress(x));
        }

        return mailMessage;
    }
}
