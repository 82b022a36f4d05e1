// Stand-in for the servers of the SMS gateways (Beeline, Bulksms, Mfms, Mts, Qtelecom, SmsRu, SmsTraffic)
// and of the HMS push gateway (token endpoint and push API). Plugged in with
// services.AddRequestService<GatewayHandler>() beside a singleton GatewayOutbox, it answers their hosts
// in each one's format and passes every other request on. A call without the credentials or key its
// service sends is refused; an accepted message is kept in the outbox. Nothing is delivered.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using System.Xml.Linq;

namespace FENVOZO.Stubs;

/// <summary>One accepted message: its gateway, its recipient (phone, tokens, topic or condition), its text and sender.</summary>
public record Sent(string Gateway, string To, string Text, string? From = null);

public class GatewayOutbox
{
    public ConcurrentQueue<Sent> Messages { get; } = new();

    /// <summary>HMS topics and their tokens.</summary>
    public ConcurrentDictionary<string, HashSet<string>> Topics { get; } = new();

    /// <summary>The HMS access tokens issued.</summary>
    public ConcurrentBag<string> AccessTokens { get; } = [];
}

public class GatewayHandler(GatewayOutbox outbox) : DelegatingHandler
{
    private const string HmsSuccess = "80000000";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var form = HttpUtility.ParseQueryString(body);

        return request.RequestUri!.Host switch
        {
            "a2p-sms-https.beeline.ru" => XmlSms("beeline", form["UserName"], form["UserPassword"], form["DestinationAddress"], form["Data"], form["SourceAddress"]),
            "service.qtelecom.ru" => XmlSms("qtelecom", form["login"], form["password"], form["phone"], form["text"], form["sender"]),
            "api-legacy2.bulksms.com" => Bulksms(form["Username"], form["Password"], form["Destination"], form["Message"], form["Source"]),
            "sms.ru" => SmsRu(form["api_id"], form["to"], form["msg"], form["from"]),
            "api.smstraffic.ru" => SmsTraffic(form["login"], form["password"], form["phones"], form["message"], form["sender"]),
            "app.edna.ru" => Mfms(Header(request, "X-API-KEY"), request.RequestUri.AbsolutePath, body),
            "omnichannel.mts.ru" => Mts(Header(request, "Authorization"), body),
            "oauth-login.cloud.huawei.com" => HmsToken(form["grant_type"], form["client_id"], form["client_secret"]),
            "push-api.cloud.huawei.com" => HmsPush(Header(request, "Authorization"), request.RequestUri.AbsolutePath, body),
            _ => await base.SendAsync(request, cancellationToken)
        };
    }

    private static string? Header(HttpRequestMessage request, string name)
        => request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Credentials are checked only for being present and non-empty: any login, password, API key
    /// or client secret passes, where the real gateways check them against an account, so a wrong
    /// credential is accepted here. The HMS push API is stricter and takes only tokens this outbox
    /// issued.
    /// </summary>
    private static bool Given(params string?[] values) => values.All(x => !string.IsNullOrEmpty(x));

    private static HttpResponseMessage Reply(object content, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(content is JsonNode json ? json.ToJsonString() : content.ToString()!, Encoding.UTF8) };

    private string Keep(string gateway, string to, string text, string? from = null)
    {
        outbox.Messages.Enqueue(new Sent(gateway, to, text, from));
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>Beeline and Qtelecom: XML with result/sms, or errors/error.</summary>
    private HttpResponseMessage XmlSms(string gateway, string? login, string? password, string? phone, string? text, string? from)
    {
        if (!Given(login, password, phone, text))
            return Reply(new XElement("output", new XElement("errors", new XElement("error", "login, password, phone and text are required"))));
        return Reply(new XElement("output", new XElement("result", new XElement("sms", new XAttribute("id", Keep(gateway, phone!, text!, from)), phone))));
    }

    /// <summary>Bulksms: code|description|batch id, the text as hex of UTF-16 big-endian.</summary>
    private HttpResponseMessage Bulksms(string? login, string? password, string? phone, string? message, string? from)
    {
        if (!Given(login, password))
            return Reply("23|invalid credentials (username was: " + login + ")");
        if (!Given(phone, message))
            return Reply("22|internal fatal error");
        return Reply($"0|IN_PROGRESS|{Keep("bulksms", phone!, Encoding.BigEndianUnicode.GetString(Convert.FromHexString(message!)), from)}");
    }

    /// <summary>SmsRu: a status code line, 100 when accepted, then the message id.</summary>
    private HttpResponseMessage SmsRu(string? apiId, string? phone, string? text, string? from)
    {
        if (!Given(apiId))
            return Reply("200");
        return Given(phone, text) ? Reply($"100\n{Keep("smsru", phone!, text!, from)}") : Reply("202");
    }

    /// <summary>SmsTraffic: XML with code 0 when accepted.</summary>
    private HttpResponseMessage SmsTraffic(string? login, string? password, string? phones, string? text, string? from)
    {
        XElement Result(string result, int code, string description)
            => new("reply", new XElement("result", result), new XElement("code", code), new XElement("description", description));

        if (!Given(login, password))
            return Reply(Result("ERROR", 401, "authorization failed"));
        if (!Given(phones, text))
            return Reply(Result("ERROR", 400, "phones and message are required"));
        var list = phones!.Split(',');
        foreach (var phone in list)
            Keep("smstraffic", phone, text!, from);
        return Reply(Result("OK", 0, $"queued {list.Length} messages"));
    }

    /// <summary>Mfms: JSON with code "ok"; account gives the messages sent, smsSubject the subjects used.</summary>
    private HttpResponseMessage Mfms(string? apiKey, string path, string body)
    {
        if (!Given(apiKey))
            return Reply(new JsonObject { ["code"] = "error-auth" }, HttpStatusCode.Unauthorized);

        var sent = outbox.Messages.Where(x => x.Gateway == "mfms").ToList();
        switch (path[(path.LastIndexOf('/') + 1)..])
        {
            case "account":
                return Reply(new JsonObject { ["code"] = "ok", ["sent"] = sent.Count });
            case "smsSubject":
                return Reply(new JsonObject { ["code"] = "ok", ["subjects"] = new JsonArray([.. sent.Select(x => x.From).OfType<string>().Distinct().Select(x => JsonValue.Create(x))]) });
            case "smsOutMessage":
                var message = JsonNode.Parse(body)!;
                var (id, phone, text) = ((string?)message["id"], (string?)message["destination"], (string?)message["content"]);
                if (!Given(id, phone, text))
                    return Reply(new JsonObject { ["id"] = id, ["code"] = "error-invalid-request" });
                Keep("mfms", phone!, text!, (string?)message["subject"]);
                return Reply(new JsonObject { ["id"] = id, ["code"] = "ok" });
            default:
                return Reply(new JsonObject { ["code"] = "error-not-found" }, HttpStatusCode.NotFound);
        }
    }

    /// <summary>Mts: Basic login:password; JSON with one internal id a recipient.</summary>
    private HttpResponseMessage Mts(string? authorization, string body)
    {
        var credentials = authorization?.StartsWith("Basic ") == true
            ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2)
            : [];
        if (credentials.Length != 2 || !Given(credentials))
            return Reply(new JsonObject { ["code"] = 401, ["message"] = "unauthorized" }, HttpStatusCode.Unauthorized);

        var request = JsonNode.Parse(body)!;
        var from = (string?)request["options"]?["from"]?["sms_address"];
        var sms = request["messages"]!.AsArray()
            .SelectMany(message => message!["recipient"]!.AsArray().Select(recipient => (Phone: (string?)recipient!["msisdn"], Text: (string?)message["content"]?["text"])))
            .ToList();
        if (sms.Any(x => !Given(x.Phone, x.Text)))
            return Reply(new JsonObject { ["code"] = 400, ["message"] = "msisdn and text are required" }, HttpStatusCode.BadRequest);
        var results = new JsonArray();
        foreach (var (phone, text) in sms)
            results.Add(new JsonObject { ["internal_id"] = Keep("mts", phone!, text!, from), ["msisdn"] = phone });
        return Reply(new JsonObject { ["messages"] = results });
    }

    /// <summary>HMS token endpoint: client credentials give a bearer token for an hour.</summary>
    private HttpResponseMessage HmsToken(string? grantType, string? clientId, string? clientSecret)
    {
        if (grantType != "client_credentials" || !Given(clientId, clientSecret))
            return Reply(new JsonObject { ["error"] = 1101, ["error_description"] = "invalid request" }, HttpStatusCode.BadRequest);
        var token = Guid.NewGuid().ToString("N");
        outbox.AccessTokens.Add(token);
        return Reply(new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
    }

    /// <summary>HMS push API: messages:send, topic:subscribe and topic:unsubscribe with an issued bearer token.</summary>
    private HttpResponseMessage HmsPush(string? authorization, string path, string body)
    {
        var requestId = Guid.NewGuid().ToString("N");
        JsonObject Result(string code, string msg) => new() { ["code"] = code, ["msg"] = msg, ["requestId"] = requestId };

        // An issued token stays valid for as long as the outbox lives, though HmsToken answers
        // expires_in 3600; the real HMS push API refuses a token once it has expired.
        if (authorization is null || !outbox.AccessTokens.Contains(authorization.Replace("Bearer ", string.Empty)))
            return Reply(Result("80200003", "OAuth token expired"), HttpStatusCode.Unauthorized);

        var request = JsonNode.Parse(body)!;
        var action = path[(path.LastIndexOf('/') + 1)..];
        if (action == "messages:send")
        {
            var message = request["message"]!;
            var tokens = message["token"]?.AsArray().Select(x => (string)x!).ToList() ?? [];
            var targets = new[] { tokens.Count > 0 ? string.Join(",", tokens) : null, (string?)message["topic"], (string?)message["condition"] }.OfType<string>().ToList();
            if (targets.Count != 1)
                return Reply(Result("80100003", "exactly one of token, topic and condition is required"), HttpStatusCode.BadRequest);
            if (request["validate_only"]?.GetValue<bool>() != true)
                Keep("hms", targets[0], message.ToJsonString());
            return Reply(Result(HmsSuccess, "Success"));
        }

        var topic = (string?)request["topic"];
        var tokenArray = request["tokenArray"]?.AsArray().Select(x => (string?)x).ToList() ?? [];
        if (!Given(topic) || action is not ("topic:subscribe" or "topic:unsubscribe"))
            return Reply(Result("80100001", "topic is required"), HttpStatusCode.BadRequest);

        var members = outbox.Topics.GetOrAdd(topic!, _ => []);
        var valid = tokenArray.Where(x => Given(x)).ToList();
        lock (members)
            foreach (var token in valid)
                _ = action == "topic:subscribe" ? members.Add(token!) : members.Remove(token!);

        var result = Result(HmsSuccess, "Success");
        result["successCount"] = valid.Count;
        result["failureCount"] = tokenArray.Count - valid.Count;
        return Reply(result);
    }
}
