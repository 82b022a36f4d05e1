/*
 * Tests the request service against a local server whose /echo route returns what it received: the
 * method, the query, the content type, and either the raw body or the form fields and files. /fail
 * always answers 500 with the text broken. ToEcho builds a request to /echo, so each test can
 * check how parameters were encoded and how the result and status come back.
 */
using System.Text;
using FENVOZO.Infrastructure.Services;
using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace FENVOZO.Tests;

public class RequestServiceTests : IAsyncLifetime
{
    public record Echo(string Method, string Query, string? ContentType, string? Body, Dictionary<string, string>? Form, List<string>? Files);

    private LocalServer _server = null!;

    /// <summary>
    /// The service comes from a provider with logging and the JSON serializer, the dependencies the
    /// request service is registered with here.
    /// </summary>
    private readonly IRequestService _requests = new ServiceCollection()
        .AddLogging()
        .AddSingleton<ISerializer, JsonSerializer>()
        .AddRequestService()
        .BuildServiceProvider()
        .GetRequiredService<IRequestService>();

    public async Task InitializeAsync() => _server = await LocalServer.Start(app =>
    {
        app.Map("/echo", async (HttpRequest request) =>
        {
            // A form body is read as a form, and anything else is read as raw text, so only one of
            // Body and Form is filled.
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            return new Echo(request.Method, request.QueryString.Value ?? string.Empty, request.ContentType,
                form is null ? await new StreamReader(request.Body).ReadToEndAsync() : null,
                form?.ToDictionary(x => x.Key, x => x.Value.ToString()),
                form?.Files.Select(x => $"{x.Name}:{x.FileName}:{x.ContentType}:{x.Length}").ToList());
        });
        app.Map("/fail", () => Results.Text("broken", statusCode: 500));
    });

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    private ApiRequest ToEcho(object? @params, string method = "POST", string contentType = "application/json")
        => new(_server.Url + "/echo") { Method = method, ContentType = contentType, Params = @params };

    [Fact]
    public async Task Get_SendsTheParamsAsQuery()
    {
        // The null property is expected to be skipped, and the space is encoded as a plus sign.
        var request = ToEcho(new { page = 2, name = "a b", skipped = (string?)null }, "GET");

        var echo = await _requests.Run<Echo>(request);

        Assert.Equal(("GET", "?page=2&name=a+b", ""), (echo!.Method, echo.Query, echo.Body));
        Assert.Equal(200, request.StatusCode);
    }

    [Fact]
    public async Task Post_SendsJsonFormOrMultipart()
    {
        // Count is 0, its default, so the JSON holds only the camel-cased name.
        var json = await _requests.Run<Echo>(ToEcho(new { Name = "n", Count = 0 }));
        Assert.Equal(("application/json; charset=utf-8", "{\"name\":\"n\"}"), (json!.ContentType, json.Body));

        var form = await _requests.Run<Echo>(ToEcho(new { name = "a b", city = "Z&Y" }, contentType: "application/x-www-form-urlencoded"));
        Assert.Equal(new Dictionary<string, string> { ["name"] = "a b", ["city"] = "Z&Y" }, form!.Form);

        var bytes = Encoding.UTF8.GetBytes("file body");
        var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "a.txt") { Headers = new HeaderDictionary(), ContentType = "text/plain" };
        // The array is sent as repeated tags[] fields, which the echo joins as x,y; the file goes
        // as its own part and keeps its name, type and 9 bytes.
        var multipart = await _requests.Run<Echo>(ToEcho(new { title = "t", tags = new[] { "x", "y" }, file }, contentType: "multipart/form-data"));
        Assert.Equal(new Dictionary<string, string> { ["title"] = "t", ["tags[]"] = "x,y" }, multipart!.Form);
        Assert.Equal(["file:a.txt:text/plain:9"], multipart.Files);
    }

    [Fact]
    public async Task Run_GivesTheResultAsStringBoolOrStream()
    {
        var request = ToEcho("plain text", contentType: "text/plain");
        Assert.Contains("\"body\":\"plain text\"", await _requests.Run<string>(request));
        // The response text is also kept on the request, so the string result equals
        // request.Response.
        Assert.Equal(request.Response, await _requests.Run<string>(ToEcho("plain text", contentType: "text/plain")));

        // A successful status gives true and the 500 from /fail gives false.
        Assert.True(await _requests.Run<bool>(ToEcho(null)));
        Assert.False(await _requests.Run<bool>(new ApiRequest(_server.Url + "/fail")));

        await using var stream = await _requests.Run<Stream>(ToEcho(null));
        Assert.Contains("\"method\":\"POST\"", await new StreamReader(stream!).ReadToEndAsync());
    }

    [Fact]
    public async Task FailingCall_KeepsStatusResponseOrException()
    {
        var failed = new ApiRequest(_server.Url + "/fail");
        Assert.Equal("broken", await _requests.Run<string>(failed));
        Assert.Equal((500, "broken"), (failed.StatusCode, failed.Response));

        // Nothing listens on port 1, so the call fails before any status: the result is null and
        // the HttpRequestException is stored on the request.
        var refused = new ApiRequest("http://127.0.0.1:1/");
        Assert.Null(await _requests.Run<Echo>(refused));
        Assert.IsType<HttpRequestException>(refused.Exception);
        Assert.Null(refused.StatusCode);
    }
}
