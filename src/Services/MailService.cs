/*
 * Builds a MIME message from a MailModel and sends it over SMTP with MailKit, taking host, port,
 * TLS mode and credentials from MailOptions. The short SendAsync overload wraps its arguments in a
 * MailModel with a single recipient. Addresses and attachments that fail to parse are dropped
 * rather than failing the send. The result is true only when connect, authenticate, send and
 * disconnect all complete without an exception.
 */
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using FENVOZO.Models;
using FENVOZO.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace FENVOZO.Infrastructure.Services;

[DiGenerate]
public class MailService : IMailService
{
    private readonly IOptions<MailOptions> _options;
    private readonly ILogger<MailService> _logger;

    public MailService(IOptions<MailOptions> options,
                       ILogger<MailService> logger)
    {
        _options = options;
        _logger = logger;
    }

    public Task<bool> SendAsync(string to,
                                string subject,
                                string body,
                                bool html = false,
                                List<MailAttachment>? attachments = null)
    {
        return SendAsync(new MailModel
        {
            To = [to],
            Subject = subject,
            Body = body,
            Html = html,
            Attachments = attachments ?? [],
        });
    }

    public async Task<bool> SendAsync(MailModel model)
    {
        // Ssl must be the name or number of a SecureSocketOptions member, e.g. StartTls or Auto,
        // matched case-sensitively; any other value makes every send return false without logging.
        if (_options == null || !Enum.TryParse(_options.Value.Ssl, out MailKit.Security.SecureSocketOptions socketOptions))
        {
            return false;
        }

        var message = new MimeMessage();

        // The display name is used only when From is a valid address, so FromName Support gives
        // Support followed by From in angle brackets; otherwise From is used alone.
        AddAddresses(message.From, [
            !string.IsNullOrEmpty(model.FromName) && _options.Value.From.IsValidEmail() 
                ? $"{model.FromName} <{_options.Value.From}>"
                : _options.Value.From
        ]);
        AddAddresses(message.To, model.To);
        AddAddresses(message.Cc, model.Cc);
        AddAddresses(message.Bcc, model.Bcc);
        AddAddresses(message.ReplyTo, model.ReplyTo);
        
        message.Subject = model.Subject;

        var builder = new BodyBuilder();

        // Only one body part is set, HTML or plain text, depending on Html.
        if (model.Html)
        {
            builder.HtmlBody = model.Body;
        }
        else
        {
            builder.TextBody = model.Body;
        }

        model.Attachments?.ForEach(x => AddAttachment(builder.Attachments, x));

        message.Body = builder.ToMessageBody();

        // The client is disposed when the method returns, including after a failure.
        using var client = new MailKit.Net.Smtp.SmtpClient();

        try
        {
            await client.ConnectAsync(_options.Value.Host, _options.Value.Port, socketOptions);
            await client.AuthenticateAsync(_options.Value.Username, _options.Value.Password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending email");
            return false;
        }
    }

    /// <summary>
    /// Adds each value that MailboxAddress can parse and skips the rest; a null or empty list adds
    /// nothing.
    /// </summary>
    private static void AddAddresses(InternetAddressList list, List<string> values)
    {
        if (values?.Any() == true)
        {
            list.AddRange(values.Select(x => MailboxAddress.TryParse(x, out var address) ? address : null).OfType<MailboxAddress>());
        }
    }

    /// <summary>
    /// An attachment whose ContentType string does not parse is left out without any log entry.
    /// </summary>
    private static void AddAttachment(AttachmentCollection attachments, MailAttachment attachment)
    {
        if (ContentType.TryParse(attachment.ContentType, out var type))
        {
            attachments.Add(attachment.Name, attachment.Stream, type);
        }
    }
}
