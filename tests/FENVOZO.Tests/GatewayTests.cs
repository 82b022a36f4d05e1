/*
 * Tests the SMS gateway services and the HMS push service with a service provider in which the
 * request service is registered with GatewayHandler and the sent messages are read back from the
 * GatewayOutbox singleton. Provider sets every gateway's options, and setting credentials to false
 * blanks the password, key or client secret in each of them. Every test builds its own provider,
 * so the outbox starts empty. The services themselves are created with ActivatorUtilities, so they
 * need no registration of their own.
 */
using FENVOZO.Infrastructure.Services;
using FENVOZO.Infrastructure.Services.Sms;
using FENVOZO.Interfaces;
using FENVOZO.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace FENVOZO.Tests;

/// <summary>The SMS and HMS services through the gateway stand-in.</summary>
public class GatewayTests
{
    private const string Phone = "79001234567";
    /// <summary>
    /// Non-Latin letters and an ampersand check that the text reaches the outbox unchanged.
    /// </summary>
    private const string Text = "Привет, мир & co";

    /// <summary>
    /// The environment name drives the HMS topic prefix: Development adds dev-, while Production
    /// sends names as given.
    /// </summary>
    private static ServiceProvider Provider(bool credentials = true, string environment = "Development")
    {
        var secret = credentials ? "secret" : string.Empty;
        return new ServiceCollection()
            .AddLogging()
            .AddDistributedMemoryCache()
            .AddSingleton<ILockService, SemaphoreLockService>()
            .AddSingleton<ISerializer, JsonSerializer>()
            .AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = environment })
            .AddSingleton<GatewayOutbox>()
            .AddRequestService<GatewayHandler>()
            .Configure<BeelineOptions>(x => (x.BeelineLogin, x.BeelinePassword, x.BeelineSender) = ("login", secret, "Shop"))
            .Configure<BulksmsOptions>(x => (x.BulksmsLogin, x.BulksmsPassword, x.BulksmsSender) = ("login", secret, "Shop"))
            .Configure<MfmsOptions>(x => (x.MfmsApiKey, x.MfmsSender) = (secret, "Shop"))
            .Configure<MtsOptions>(x => (x.Login, x.Password, x.Sender) = ("login", secret, "Shop"))
            .Configure<QtelecomOptions>(x => (x.QtelecomLogin, x.QtelecomPassword, x.QtelecomSender) = ("login", secret, "Shop"))
            .Configure<SmsRuOptions>(x => (x.SmsRuApiKey, x.SmsRuSender) = (secret, "Shop"))
            .Configure<SmsTrafficOptions>(x => (x.SmsTrafficLogin, x.SmsTrafficPassword, x.SmsTrafficSender) = ("login", secret, "Shop"))
            .Configure<HmsOptions>(x => (x.HmsClientId, x.HmsClientSecret) = ("client", secret))
            .BuildServiceProvider();
    }

    /// <summary>
    /// Builds a type that is not registered, taking its constructor arguments from the provider.
    /// </summary>
    private static T Create<T>(IServiceProvider services) => ActivatorUtilities.CreateInstance<T>(services);

    private static GatewayOutbox Outbox(IServiceProvider services) => services.GetRequiredService<GatewayOutbox>();

    [Theory]
    [InlineData(typeof(BeelineService), "beeline")]
    [InlineData(typeof(BulksmsService), "bulksms")]
    [InlineData(typeof(MfmsService), "mfms")]
    [InlineData(typeof(MtsService), "mts")]
    [InlineData(typeof(QtelecomService), "qtelecom")]
    [InlineData(typeof(SmsRuService), "smsru")]
    [InlineData(typeof(SmsTrafficService), "smstraffic")]
    public async Task SmsService_IsAcceptedWithItsCredentials_AndRefusedWithout(Type type, string gateway)
    {
        await using var accepted = Provider();
        // The phone number is padded with spaces; the expected Sent record holds it trimmed.
        Assert.True(await ((ISmsService)ActivatorUtilities.CreateInstance(accepted, type)).SendAsync($" {Phone} ", Text));
        // Sent is compared by value: gateway name, phone, text and the sender configured in
        // Provider.
        Assert.Equal(new Sent(gateway, Phone, Text, "Shop"), Assert.Single(Outbox(accepted).Messages));

        await using var refused = Provider(credentials: false);
        // With blank credentials SendAsync is expected to return false and put nothing in the
        // outbox.
        Assert.False(await ((ISmsService)ActivatorUtilities.CreateInstance(refused, type)).SendAsync(Phone, Text));
        Assert.Empty(Outbox(refused).Messages);
    }

    [Fact]
    public async Task Mfms_AccountAndSubject()
    {
        await using var services = Provider();
        var mfms = Create<MfmsService>(services);
        await mfms.SendAsync(Phone, Text);

        // The account and subject calls return the raw JSON text, which here reports the one
        // message sent above.
        Assert.Equal("{\"code\":\"ok\",\"sent\":1}", await mfms.AccountAsync());
        Assert.Equal("{\"code\":\"ok\",\"subjects\":[\"Shop\"]}", await mfms.SubjectAsync());
    }

    [Fact]
    public async Task Hms_Send_FetchesTheTokenOnceThenTakesItFromTheCache()
    {
        await using var services = Provider();
        var hms = Create<HmsService>(services);

        var first = await hms.Send(new HmsService.HmsMessage { Token = ["t1", "t2"], Data = "{}" });
        var second = await hms.Send(new HmsService.HmsMessage { Topic = "news", Notification = new() { Title = "T", Body = "B" } });

        Assert.All(first.Concat(second), x => Assert.True(x.IsSuccess));
        // Two sends but a single access token, so the second send is expected to reuse the cached
        // token.
        Assert.Single(Outbox(services).AccessTokens);
        // Tokens are joined with commas into one target, and the topic news gets the dev- prefix
        // outside Production.
        Assert.Equal(["t1,t2", "dev-news"], Outbox(services).Messages.Select(x => x.To));
        Assert.Contains("\"title\":\"T\"", Outbox(services).Messages.Last().Text);
    }

    [Fact]
    public async Task Hms_Send_SplitsTokensIntoBatchesOfAThousand()
    {
        await using var services = Provider();
        var tokens = Enumerable.Range(0, 2500).Select(x => $"t{x}").ToList();

        var results = await Create<HmsService>(services).Send(new HmsService.HmsMessage { Token = tokens });

        Assert.Equal(3, results.Count);
        // 2500 tokens go out in batches of at most 1000, so 1000, 1000 and 500, with the next
        // assertion checking that order is kept.
        Assert.Equal([1000, 1000, 500], Outbox(services).Messages.Select(x => x.To.Split(',').Length));
        Assert.Equal(tokens, Outbox(services).Messages.SelectMany(x => x.To.Split(',')));
    }

    [Fact]
    public async Task Hms_SubscribeAndUnsubscribe_CountSuccessesAndFailures()
    {
        await using var services = Provider();
        var hms = Create<HmsService>(services);

        // The empty token counts as a failure, so three tokens give two successes and one failure.
        var subscribed = Assert.Single(await hms.Subscribe("news", "a", "", "b"));
        Assert.Equal((2, 1), (subscribed.SuccessCount, subscribed.FailureCount));
        // A name that already starts with dev- is not prefixed again, so a is removed from the
        // dev-news topic and only b stays.
        Assert.Single(await hms.Unsubscribe("dev-news", "a"));
        Assert.Equal(["b"], Outbox(services).Topics["dev-news"]);
        // With an empty topic nothing is sent and the result list is empty.
        Assert.Empty(await hms.Subscribe("", "a"));
    }

    [Fact]
    public async Task Hms_DevPrefixOutsideProduction_AndNothingSentWithoutATargetOrToken()
    {
        await using var development = Provider();
        await Create<HmsService>(development).Send(new HmsService.HmsMessage { Condition = "'a' in topics && 'b' in topics" });
        // Every quoted topic inside a condition gets the prefix.
        Assert.Equal("'dev-a' in topics && 'dev-b' in topics", Outbox(development).Messages.Single().To);
        Assert.Empty(await Create<HmsService>(development).Send(new HmsService.HmsMessage { Token = [] }));

        await using var production = Provider(environment: "Production");
        await Create<HmsService>(production).Send(new HmsService.HmsMessage { Topic = "news" });
        Assert.Equal("news", Outbox(production).Messages.Single().To);

        await using var refused = Provider(credentials: false);
        Assert.Empty(await Create<HmsService>(refused).Send(new HmsService.HmsMessage { Topic = "news" }));
        Assert.Empty(Outbox(refused).Messages);
    }
}
