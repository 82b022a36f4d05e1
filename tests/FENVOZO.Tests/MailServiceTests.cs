/*
 * Sends mail through MailService to a local SMTP server created for each test class instance,
 * which accepts the username and password passed to it, then parses what it received with MimeKit.
 * Mail builds a service pointed at that server's port with a plain connection by default, and
 * Received loads a stored message by its index.
 */
using FENVOZO.Infrastructure.Services;
using FENVOZO.Models;
using FENVOZO.Stubs;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MimeKit;

namespace FENVOZO.Tests;

public class MailServiceTests : IAsyncDisposable
{
    private readonly SmtpStub _smtp = new("mailer", "secret");

    public ValueTask DisposeAsync() => _smtp.DisposeAsync();

    private MailService Mail(string password = "secret", string ssl = "None") => new(Options.Create(new MailOptions
    {
        From = "shop@example.com", Host = "127.0.0.1", Port = _smtp.Port, Ssl = ssl, Username = "mailer", Password = password
    }), NullLogger<MailService>.Instance);

    private MimeMessage Received(int index) => MimeMessage.Load(new MemoryStream(_smtp.Received.ElementAt(index).Data));

    [Fact]
    public async Task SendAsync_DeliversThePlainMailAsSent()
    {
        var attachment = new MailAttachment { Name = "order.txt", Stream = new MemoryStream("order 1"u8.ToArray()), ContentType = "text/plain" };

        Assert.True(await Mail().SendAsync(new MailModel
        {
            FromName = "Shop", To = ["a@example.com", "not an address"], Cc = ["c@example.com"], Subject = "Order", Body = "Thanks", Attachments = [attachment]
        }));

        var envelope = Assert.Single(_smtp.Received);
        Assert.Equal("shop@example.com", envelope.From);
        Assert.Equal(["a@example.com", "c@example.com"], envelope.To);
        var message = Received(0);
        Assert.Equal(("Shop", "shop@example.com"), (message.From.Mailboxes.Single().Name, message.From.Mailboxes.Single().Address));
        Assert.Equal(["a@example.com"], message.To.Mailboxes.Select(x => x.Address));
        // A plain mail has a text body and no HTML body.
        Assert.Equal(("Order", "Thanks", null), (message.Subject, message.TextBody.Trim(), message.HtmlBody));
        var part = Assert.IsAssignableFrom<MimePart>(Assert.Single(message.Attachments));
        using var content = new StreamReader(part.Content.Open());
        Assert.Equal(("order.txt", "order 1"), (part.FileName, content.ReadToEnd()));
    }

    [Fact]
    public async Task SendAsync_HtmlMail()
    {
        Assert.True(await Mail().SendAsync("a@example.com", "Hi", "<b>Hi</b>", true));

        var message = Received(0);
        // No sender name was given, so the From mailbox prints as the bare address.
        Assert.Equal(("shop@example.com", "<b>Hi</b>", null), (message.From.Mailboxes.Single().ToString(), message.HtmlBody, message.TextBody));
    }

    [Fact]
    public async Task SendAsync_IsFalseForAWrongPasswordOrSsl()
    {
        // A wrong password or Ssl set to Tls makes SendAsync return false instead of throwing, and
        // nothing reaches the server.
        Assert.False(await Mail(password: "wrong").SendAsync("a@example.com", "Hi", "Hi"));
        Assert.False(await Mail(ssl: "Tls").SendAsync("a@example.com", "Hi", "Hi"));
        Assert.Empty(_smtp.Received);
    }
}
