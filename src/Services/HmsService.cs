/*
 * Sends push messages and manages topic subscriptions against a push gateway, making every HTTP
 * call through requestService. Each public operation first calls Auth, which returns an access
 * token from the distributed cache, or fetches a new one under a lock using the client credentials
 * and caches it for the lifetime the gateway reports. Send and TopicManagement then split device
 * tokens into batches of 1000, send one request per batch with the bearer token, and collect the
 * non-null responses. Outside production, topic names and conditions are rewritten with the dev-
 * prefix, so non-production sends only reach dev- topics. Errors inside the batching loops are
 * logged, and the results gathered so far are returned.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace FENVOZO.Infrastructure.Services;

[DiGenerate]
public partial class HmsService(IRequestService requestService,
                        ILockService lockService,
                        IHostEnvironment env,
                        ILogger<HmsService> logger,
                        IDistributedCache cache,
                        IOptions<HmsOptions> options)
{
    /// <summary>
    /// Cache key for the access token, which is shared by every instance using the same distributed
    /// cache.
    /// </summary>
    private const string AccessTokenKey = "HmsAccessToken";
    private const string OauthUrl = "https://oauth-login.cloud.huawei.com/oauth2/v3/token";
    /// <summary>
    /// Format string in which {0} is the client id and {1} the operation, e.g. messages:send,
    /// topic:subscribe or topic:unsubscribe.
    /// </summary>
    private const string PushUrl = "https://push-api.cloud.huawei.com/v1/{0}/{1}";
    /// <summary>
    /// Prefix added to topic names outside production; CheckTopic and CheckCondition both test for
    /// it to avoid adding it twice.
    /// </summary>
    private const string TopicDevPrefix = "dev-";

    /// <summary>
    /// Maximum number of device tokens per request; Send and TopicManagement slice their token
    /// lists to these sizes.
    /// </summary>
    private const int MessageBatchSize = 1000;
    private const int TopicBatchSize = 1000;

    /// <summary>
    /// Returns a bearer token, or null when the token endpoint gives no usable token. The cache is
    /// read before taking the lock and again after it, so when several callers miss at once only
    /// the first fetches a token and the others find it cached once they get the lock.
    /// </summary>
    private async Task<string?> Auth()
    {
        var result = await cache.GetStringAsync(AccessTokenKey);

        if (result is not null)
        {
            return result;
        }

        // The lock is keyed by the service name, so every token refresh that goes through this
        // lock service is serialized.
        var @lock = await lockService.Acquire(nameof(HmsService));

        try
        {
            // Second check, because another caller may have stored a token while this one waited
            // for the lock.
            result = await cache.GetStringAsync(AccessTokenKey);

            if (result is not null)
            {
                return result;
            }
            
            var request = new ApiRequest(OauthUrl)
            {
                ContentType = "application/x-www-form-urlencoded",
                Params = new HmsAuthRequest
                {
                    ClientId = options.Value.HmsClientId,
                    ClientSecret = options.Value.HmsClientSecret
                }
            };

            var response = await requestService.Run<HmsAuthResponse>(request);

            // A missing token or a non-positive lifetime counts as failure: the status and either
            // the exception or the raw response are logged, and null makes the callers send
            // nothing.
            if (string.IsNullOrEmpty(response?.AccessToken) || response.ExpiresIn <= 0)
            {
                logger.LogError("{service} auth error. Response: {code} - {error}", nameof(HmsService), request.StatusCode, request.Exception?.ToString() ?? request.Response);
                return null;
            }

            // The cache entry lives exactly as long as the token, so an expires_in of 3600 gives a
            // one-hour absolute expiration, after which the next call fetches a new token.
            await cache.SetStringAsync(AccessTokenKey, response.AccessToken,
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(response.ExpiresIn)
                });

            return response.AccessToken;
        }
        finally
        {
            // Releases the lock whether the fetch succeeded, failed or threw; when Acquire
            // returned null there is nothing to release.
            if (@lock is not null)
            {
                await @lock.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Sends the message to its tokens, topic or condition and returns one response per batch that
    /// got a reply; test is sent as the validate_only flag. The message object is changed in place:
    /// Topic and Condition may gain the dev- prefix, and Token is left holding the last batch.
    /// </summary>
    public virtual async Task<List<HmsResponse>> Send(HmsMessage message, bool test = false)
    {
        var results = new List<HmsResponse>();

        var accessToken = await Auth();

        // An empty list is returned and nothing is sent when the message has no tokens, no topic
        // and no condition, or when no access token could be obtained.
        if ((message.Token?.Any() != true && string.IsNullOrEmpty(message.Topic) && string.IsNullOrEmpty(message.Condition))
         || string.IsNullOrEmpty(accessToken))
        {
            return results;
        }

        try
        {
            // Default object hash, used only to tie this call's log lines together; it is not
            // guaranteed unique across calls.
            var id = message.GetHashCode();

            message.Topic = CheckTopic(message.Topic);
            message.Condition = CheckCondition(message.Condition);

            var tokens = message.Token;
            // A topic or condition send has no tokens, so count is 1 and the loop runs once with
            // Token null. For 2500 tokens the loop runs at i = 0, 1000 and 2000 and sends slices
            // of 1000, 1000 and 500.
            var count = tokens?.Count > 0 ? tokens.Count : 1;

            logger.LogInformation("Id: {id}. Sending HMS message to {target}", id, message.Topic ?? message.Condition ?? $"{count} tokens");

            for (var i = 0; i < count; i += MessageBatchSize)
            {
                // The full list stays in tokens while each pass replaces message.Token with its
                // slice, so the serialized message carries only that batch.
                message.Token = tokens?.Skip(i).Take(MessageBatchSize).ToList();

                var url = string.Format(PushUrl, options.Value.HmsClientId, "messages:send");

                var request = new ApiRequest(url)
                {
                    Headers = new Dictionary<string, string>
                    {
                        { "Authorization", $"Bearer {accessToken}" }
                    },
                    Params = new
                    {
                        validate_only = test,
                        message
                    },
                };

                // A null result means the call failed; the request object then carries the status
                // code and the exception or response text used in the log.
                var result = await requestService.Run<HmsResponse>(request);

                if (result is not null)
                {
                    results.Add(result);

                    LogResults(id, message, result);
                }
                else
                {
                    logger.LogError("Id: {id}. {service} send error. Response: {code} - {error}", id, nameof(HmsService), request.StatusCode, request.Exception?.ToString() ?? request.Response);
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            // An exception ends the loop, including one partway through the batches, and the
            // responses already collected are returned.
            logger.LogError(ex, "HmsService exception");
            return results;
        }
    }

    /// <summary>
    /// Adds tokens to topic; TopicManagement handles batching, the dev- prefix and the empty-input
    /// rules.
    /// </summary>
    public virtual Task<List<HmsTopicResponse>> Subscribe(string topic, params string[] tokens)
    {
        return TopicManagement(topic, true, tokens);
    }

    public virtual Task<List<HmsTopicResponse>> Unsubscribe(string topic, params string[] tokens)
    {
        return TopicManagement(topic, false, tokens);
    }

    /// <summary>
    /// Subscribes or unsubscribes tokens in batches of TopicBatchSize, following the same rules as
    /// Send. An empty topic, no tokens or no access token returns an empty list, and a failed batch
    /// is logged and skipped.
    /// </summary>
    private async Task<List<HmsTopicResponse>> TopicManagement(string topic, bool subscribe, string[] tokens)
    {
        var results = new List<HmsTopicResponse>();

        var accessToken = await Auth();

        if (string.IsNullOrEmpty(topic) || !tokens.Any() || string.IsNullOrEmpty(accessToken))
        {
            return results;
        }

        try
        {
            // CheckTopic returns null only for null input, which the guard above already rules
            // out; the fallback only keeps the type non-null.
            topic = CheckTopic(topic) ?? string.Empty;

            for (var i = 0; i < tokens.Length; i += TopicBatchSize)
            {
                var batch = tokens.Skip(i).Take(TopicBatchSize).ToList();

                var url = string.Format(PushUrl, options.Value.HmsClientId, subscribe ? "topic:subscribe" : "topic:unsubscribe");

                var request = new ApiRequest(url)
                {
                    Headers = new Dictionary<string, string>
                    {
                        { "Authorization", $"Bearer {accessToken}" }
                    },
                    Params = new HmsTopicRequest
                    {
                        Topic = topic,
                        Tokens = batch
                    }
                };

                var result = await requestService.Run<HmsTopicResponse>(request);

                if (result is not null)
                {
                    results.Add(result);
                }
                else
                {
                    logger.LogError("{service} topic error. Response: {code} - {error}", nameof(HmsService), request.StatusCode, request.Exception?.ToString() ?? request.Response);
                }
            }

            // A summary is logged only for multi-token calls and adds up the counts over all batch
            // responses; e.g. batches reporting 990/10 and 500/0 log success 1490 and error 10.
            if (tokens.Length > 1)
            {
                logger.LogInformation(
                    "HMS topic {topic}: subscribe - {subscribe}, success - {success}, error - {error}", 
                    topic,
                    subscribe,
                    results.Sum(x => x.SuccessCount),
                    results.Sum(x => x.FailureCount));
            }

            return results;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HmsService exception");
            return results;
        }
    }

    /// <summary>
    /// Outside production, a topic without the prefix gains it, so news becomes dev-news while
    /// dev-news stays as it is. Null or empty topics, and every topic in production, pass through
    /// unchanged.
    /// </summary>
    private string? CheckTopic(string? topic)
    {
        if (string.IsNullOrEmpty(topic) || env.IsProduction() || topic.StartsWith(TopicDevPrefix))
        {
            return topic;
        }

        return TopicDevPrefix + topic;
    }

    /// <summary>
    /// Outside production, every quoted topic name in the condition is prefixed, so 'a' in topics
    /// || 'b' in topics becomes 'dev-a' in topics || 'dev-b' in topics. If dev- appears anywhere in
    /// the condition, it is returned untouched.
    /// </summary>
    private string? CheckCondition(string? condition)
    {
        if (string.IsNullOrEmpty(condition) || env.IsProduction() || condition.Contains(TopicDevPrefix))
        {
            return condition;
        }

        return TopicRegex().Replace(condition, $"'{TopicDevPrefix}${{topic}}'");
    }

    /// <summary>
    /// Logs the batch's tokens when there are any, then the gateway's code, message and request id
    /// under the call's id.
    /// </summary>
    private void LogResults(int id, HmsMessage message, HmsResponse result)
    {
        if (message.Token?.Any() == true)
        {
            logger.LogInformation("Id: {id}, Tokens: {tokens}", id, message.Token);
        }

        logger.LogInformation("Id: {id}, Code: {code}, Msg: {msg}, RequestId: {requestId}", id, result.Code, result.Msg, result.RequestId);
    }

    /// <summary>
    /// The lazy match takes each single-quoted span separately, so 'a' and 'b' are two matches
    /// rather than one spanning both, and the inner text is captured as topic.
    /// </summary>
    [GeneratedRegex(@"'(?<topic>.*?)'")]
    private static partial Regex TopicRegex();

    /// <summary>
    /// Credentials sent to the token endpoint, with the grant type fixed to client_credentials.
    /// </summary>
    private class HmsAuthRequest
    {
        [JsonProperty("grant_type")]
        public string GrantType { get; set; } = "client_credentials";

        [JsonProperty("client_id")]
        public string ClientId { get; set; } = string.Empty;

        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reply from the token endpoint; Auth caches the token only when AccessToken is set and
    /// ExpiresIn, in seconds, is positive.
    /// </summary>
    private class HmsAuthResponse
    {
        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string? TokenType { get; set; }
    }

    /// <summary>
    /// Body of a subscribe or unsubscribe call; Tokens is written as tokenArray and holds a single
    /// batch.
    /// </summary>
    private class HmsTopicRequest
    {
        public string Topic { get; set; } = string.Empty;

        [JsonProperty("tokenArray")]
        public List<string> Tokens { get; set; } = [];
    }

    /// <summary>
    /// Topic reply with per-batch counts, which TopicManagement adds up for its summary log.
    /// </summary>
    public class HmsTopicResponse : HmsResponse
    {
        public int SuccessCount { get; set; }
        
        public int FailureCount { get; set; }
    }

    /// <summary>
    /// Push payload; Send does nothing unless Token, Topic or Condition is set, and it rewrites
    /// Token for each batch.
    /// </summary>
    public class HmsMessage
    {
        public List<string>? Token { get; set; }

        public string? Topic { get; set; }

        public string? Condition { get; set; }

        public string? Data { get; set; }

        public HmsNotification? Notification { get; set; }

        public HmsAndroidConfig? Android { get; set; }
    }

    public class HmsNotification
    {
        public string Title { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;

        public string? Image { get; set; }
    }

    public class HmsAndroidConfig
    {
        [JsonProperty("bi_tag")]
        public string? BiTag { get; set; }

        [JsonProperty("collapse_key")]
        public int? CollapseKey { get; set; }

        public string? Data { get; set; }

        [JsonProperty("fast_app_target")]
        public int? FastAppTarget { get; set; }

        [JsonProperty("receipt_id")]
        public string? ReceiptId { get; set; }

        public string? Ttl { get; set; }

        public HmsAndroidNotification Notification { get; set; } = new();
    }

    public class HmsAndroidNotification
    {
        public string? Icon { get; set; }

        public string? Color { get; set; }

        public string? Sound { get; set; }

        [JsonProperty("default_sound")]
        public bool? DefaultSound { get; set; }

        public string? Tag { get; set; }

        [JsonProperty("body_loc_key")]
        public string? BodyLocKey { get; set; }

        [JsonProperty("body_loc_args")]
        public string[]? BodyLocArgs { get; set; }

        [JsonProperty("title_loc_key")]
        public string? TitleLocKey { get; set; }

        [JsonProperty("title_loc_args")]
        public string[]? TitleLocArgs { get; set; }

        [JsonProperty("multi_lang_key")]
        public Dictionary<string, Dictionary<string, string>>? MultiLangKey { get; set; }

        [JsonProperty("channel_id")]
        public string? ChannelId { get; set; }

        [JsonProperty("notify_summary")]
        public string? NotifySummary { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;

        public string? Image { get; set; }

        public int? Style { get; set; }

        [JsonProperty("big_title")]
        public string? BigTitle { get; set; }

        [JsonProperty("big_body")]
        public string? BigBody { get; set; }

        [JsonProperty("notify_id")]
        public int? NotifyId { get; set; }

        public string? Group { get; set; }

        public HmsBadgeNotification? Badge { get; set; }

        public string? Ticker { get; set; }

        public string? When { get; set; }

        public string? Importance { get; set; }

        [JsonProperty("use_default_vibrate")]
        public bool? UseDefaultVibrate { get; set; }

        [JsonProperty("use_default_light")]
        public bool? UseDefaultLight { get; set; }

        [JsonProperty("vibrate_config")]
        public string[]? VibrateConfig { get; set; }

        public string? Visibility { get; set; }

        [JsonProperty("light_settings")]
        public HmsLightSettings? LightSettings { get; set; }

        [JsonProperty("foreground_show")]
        public bool? ForegroundShow { get; set; }

        [JsonProperty("profile_id")]
        public string? ProfileId { get; set; }

        [JsonProperty("inbox_content")]
        public string[]? InboxContent { get; set; }

        public HmsButton[]? Buttons { get; set; }

        [JsonProperty("click_action")]
        public HmsClickAction ClickAction { get; set; } = new();
    }

    public class HmsClickAction
    {
        public int Type { get; set; }

        public string? Intent { get; set; }

        public string? Url { get; set; }

        public string? Action { get; set; }
    }

    public class HmsBadgeNotification
    {
        [JsonProperty("add_num")]
        public int? AddNum { get; set; }

        [JsonProperty("set_num")]
        public string? SetNum { get; set; }

        public string Class { get; set; } = string.Empty;
    }

    public class HmsLightSettings
    {
        public HmsColor Color { get; set; } = new();

        [JsonProperty("light_on_duration")]
        public string LightOnDuration { get; set; } = string.Empty;

        [JsonProperty("light_off_duration")]
        public string LightOffDuration { get; set; } = string.Empty;
    }

    public class HmsColor
    {
        public decimal? Alpha { get; set; }
        
        public decimal? Red { get; set; }
        
        public decimal? Green { get; set; }
        
        public decimal? Blue { get; set; }
    }

    public class HmsButton
    {
        public string Name { get; set; } = string.Empty;

        [JsonProperty("action_type")]
        public int ActionType { get; set; }

        [JsonProperty("intent_type")]
        public int? IntentType { get; set; }

        public string? Intent { get; set; }

        public string? Data { get; set; }
    }

    /// <summary>
    /// Common reply shape; IsSuccess is a plain string comparison of Code with SuccessCode, so a
    /// null or differently formatted code counts as a failure.
    /// </summary>
    public class HmsResponse
    {
        public const string SuccessCode = "80000000";

        public string? Code { get; set; } 
        
        public string? Msg { get; set; } 
        
        public string? RequestId { get; set; }

        public bool IsSuccess => Code == SuccessCode;
    }
}
