// Stand-in for an SMTP server, on the SmtpServer package: it listens on 127.0.0.1, requires AUTH with
// its one user and password, and keeps each message it receives, envelope and raw MIME. Nothing is
// delivered.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace FENVOZO.Stubs;

public record ReceivedMail(string From, List<string> To, byte[] Data);

public sealed class SmtpStub : IMessageStore, IUserAuthenticator, IAsyncDisposable
{
    private readonly string _user;
    private readonly string _password;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;

    public SmtpStub(string user, string password)
    {
        (_user, _password) = (user, password);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(x => x.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AuthenticationRequired().AllowUnsecureAuthentication())
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add((IMessageStore)this);
        services.Add((IUserAuthenticator)this);
        _running = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    public int Port { get; }

    public ConcurrentQueue<ReceivedMail> Received { get; } = new();

    public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
        => Task.FromResult(user == _user && password == _password);

    public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        // Every message is answered with SmtpResponse.Ok whatever its sender, recipients or size,
        // where a real mail server may refuse a recipient it does not serve.
        Received.Enqueue(new ReceivedMail(transaction.From.AsAddress(), [.. transaction.To.Select(x => x.AsAddress())], buffer.ToArray()));
        return Task.FromResult(SmtpResponse.Ok);
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        try
        {
            await _running;
        }
        catch (OperationCanceledException)
        {
        }
    }
}
