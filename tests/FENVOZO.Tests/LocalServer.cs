/*
 * Runs an ASP.NET Core web server on the loopback address so that tests can make real HTTP calls
 * to routes they map themselves.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Tests;

/// <summary>A web server on 127.0.0.1 with the routes a test maps.</summary>
public sealed class LocalServer(WebApplication app) : IAsyncDisposable
{
    /// <summary>
    /// Read when the instance is created, which Start does only after StartAsync, so the url
    /// carries the real port and not 0.
    /// </summary>
    public string Url { get; } = app.Urls.First();

    public static async Task<LocalServer> Start(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port, so parallel tests do not collide.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return new LocalServer(app);
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
