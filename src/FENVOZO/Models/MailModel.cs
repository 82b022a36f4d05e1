/*
 * A mail message: sender name; To, Cc, Bcc and Reply-To lists; subject and body, with Html marking
 * the body as HTML; and attachments as named streams with a content type.
 */
namespace FENVOZO.Models;

public class MailModel
{
    public string? FromName { get; set; }

    public List<string> To { get; set; } = [];

    public List<string> Cc { get; set; } = [];

    public List<string> Bcc { get; set; } = [];

    public List<string> ReplyTo { get; set; } = [];

    public string Subject { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public bool Html { get; set; }

    /// <summary>
    /// Unlike the address lists, which start empty, Attachments may be null.
    /// </summary>
    public List<MailAttachment>? Attachments { get; set; }
}

public class MailAttachment
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stream.Null reads as empty, so an attachment whose stream was never set has no content.
    /// </summary>
    public Stream Stream { get; set; } = Stream.Null;

    public string ContentType { get; set; } = "application/octet-stream";
}
