/*
 * Checks FcmService on a freshly registered app in each test and reads back what
 * FirebaseMessaging.DefaultInstance recorded in Sent and Topics. Outside Production the service
 * prefixes topics and conditions with dev- and rewrites the messages it is given; in Production
 * they stay as they are. A message needs exactly one target. A bad one gives null when sent alone,
 * or an error in its own result within a list.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FENVOZO.Infrastructure.Services;
using FirebaseAdmin.Messaging;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENVOZO.Tests;

public class FcmServiceTests
{
    private const string Prefix = "projects/fenvozo-test/messages/";

    /// <summary>Registers the app once, from a service-account file with a fresh RSA key.</summary>
    private static FcmService Fcm(string environment = "Development")
    {
        var fcm = new FcmService(new HostingEnvironment { EnvironmentName = environment }, NullLogger<FcmService>.Instance);
        // The key file is deleted as soon as Register returns, so Register must read it during the
        // call.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, new JsonObject
        {
            ["type"] = "service_account",
            ["project_id"] = "fenvozo-test",
            ["private_key_id"] = "1",
            ["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "push@fenvozo-test.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "http://127.0.0.1:1/token"
        }.ToJsonString());
        fcm.Register(path);
        File.Delete(path);
        return fcm;
    }

    [Fact]
    public async Task Send_MessageMulticastAndList()
    {
        var fcm = Fcm();

        Assert.StartsWith(Prefix, await fcm.Send(new Message { Token = "t1" }));
        var topic = new Message { Topic = "news" };
        Assert.StartsWith(Prefix, await fcm.Send(topic));
        // Send rewrites the message's own Topic: news becomes dev-news.
        Assert.Equal("dev-news", topic.Topic);

        var multicast = await fcm.Send(new MulticastMessage { Tokens = ["t1", "t2"], Fids = ["f1"], Notification = new Notification { Title = "T" } });
        // Two tokens and one fid give three results, tokens first. The third result carries the
        // shared Notification and the fid.
        Assert.Equal(3, multicast.Count);
        Assert.All(multicast, x => Assert.StartsWith(Prefix, x.MessageId));
        var sent = FirebaseMessaging.DefaultInstance.Sent;
        Assert.Equal("T", sent[multicast[2].MessageId!].Notification!.Title);
        Assert.Equal("f1", sent[multicast[2].MessageId!].Fid);

        var list = await fcm.Send([new Message { Condition = "'a' in topics" }, new Message { Token = "t1", Topic = "news" }]);
        Assert.True(list[0].IsSuccess);
        // The prefix goes inside the quotes: 'a' becomes 'dev-a'.
        Assert.Equal("'dev-a' in topics", sent[list[0].MessageId!].Condition);
        // A message with both a token and a topic fails alone, as an ArgumentException in its
        // result, while the other message is still sent.
        Assert.IsType<ArgumentException>(list[1].Exception);
    }

    [Fact]
    public async Task Send_IsNullWithoutATargetOrWithTwo()
    {
        var fcm = Fcm();

        Assert.Null(await fcm.Send(new Message()));
        // A single message with no target, or with two (token and fid), gives null instead of an
        // id.
        Assert.Null(await fcm.Send(new Message { Token = "t1", Fid = "f1" }));
        Assert.Empty(await fcm.Send(new List<Message>()));
    }

    [Fact]
    public async Task SubscribeAndUnsubscribe_CountAResultPerToken()
    {
        var fcm = Fcm();

        var subscribed = Assert.Single(await fcm.Subscribe("sports", "a", "b", ""));
        // The empty token counts as a failure: a and b succeed, which gives (2, 1) in a single
        // result.
        Assert.Equal((2, 1), (subscribed.SuccessCount, subscribed.FailureCount));
        Assert.Equal(1, Assert.Single(await fcm.Unsubscribe("sports", "a")).SuccessCount);
        // Unsubscribing a leaves only b under the prefixed topic dev-sports.
        Assert.Equal(["b"], FirebaseMessaging.DefaultInstance.Topics["dev-sports"]);
        // An empty topic gives no result at all.
        Assert.Empty(await fcm.Subscribe("", "a"));
    }

    [Fact]
    public async Task Production_KeepsTopicsAndConditionsAsTheyAre()
    {
        var fcm = Fcm("Production");
        var message = new Message { Topic = "news" };
        var condition = new Message { Condition = "'a' in topics" };

        await fcm.Send(message);
        await fcm.Send([condition]);

        Assert.Equal(("news", "'a' in topics"), (message.Topic, condition.Condition));
    }

    [Fact]
    public void Configs_CarryTheLabelAndAlert()
    {
        var fcm = Fcm();

        Assert.Equal("label", fcm.AndroidConfig("label").FcmOptions!.AnalyticsLabel);
        var apns = fcm.ApnsConfig("T", "S", "B", "label", badge: 2);
        Assert.Equal(("T", "S", "B", 2, "label"), (apns.Aps!.Alert!.Title, apns.Aps.Alert.Subtitle, apns.Aps.Alert.Body, apns.Aps.Badge, apns.FcmOptions!.AnalyticsLabel));
        // With title, subtitle and body all empty, no Alert is set.
        Assert.Null(fcm.ApnsConfig("", "", "", "label").Aps!.Alert);
    }
}
