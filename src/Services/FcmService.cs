using System.Text.RegularExpressions;
using FENVOZO.Analyzers;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Infrastructure.Services;

[DiGenerate] // Регистрация в DI-контейнере
public partial class FcmService(IHostEnvironment env, ILogger<FcmService> logger)
{
  private const string TopicDevPrefix = "dev-";
  private const int MessageBatchSize = 500;
  private const int TopicBatchSize = 1000;

  public void Register(string configPath)
  {
    lock (nameof(FcmService))
    {
      // Run only once
      if (FirebaseApp.DefaultInstance != null) return;

      FirebaseApp.Create(new AppOptions { Credential = CredentialFactory.FromFile<ServiceAccountCredential>(configPath).ToGoogleCredential() });
    }
  }

  #region Virtual methods
  /// <summary>
  /// Send message to FCM
  /// </summary>
  /// <param name="message"></param>
  /// <param name="test"></param>
  /// <returns>
  /// Message id, begins with 'projects/{project_id}/messages/'<br/>
  /// NULL if message not sent<br/>
  /// Null object if there are not Token, Fid, Topic or Condition parameters set
  /// </returns>
  public virtual async Task<string?> Send(Message message, bool test = false)
  {
    if (string.IsNullOrEmpty(message.Token) &&
        string.IsNullOrEmpty(message.Fid) &&
        string.IsNullOrEmpty(message.Topic) &&
        string.IsNullOrEmpty(message.Condition))
      return null;

    try
    {
      var id = message.GetHashCode();

      message.Topic = CheckTopic(message.Topic);
      message.Condition = CheckCondition(message.Condition);

      logger.LogInformation("Id: {id}. Sending message to {target}", id, message.Token ?? message.Fid ?? message.Topic ?? message.Condition);

      var result = await FirebaseMessaging.DefaultInstance.SendAsync(message, test);

      logger.LogInformation("Id: {id}. Result: {result}", id, result);

      return result;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "FcmService exception");

      return null;
    }
  }

  /// <summary>
  /// Send message to FCM
  /// </summary>
  /// <param name="message"></param>
  /// <param name="test"></param>
  /// <returns>
  /// FCM response<br/>
  /// NULL if message not sent
  /// </returns>
  public virtual Task<List<SendResponse>> Send(MulticastMessage message, bool test = false)
  {
    var messages = (message.Tokens ?? []).Select(x => CopyMulticastMessage(message, x, null)).Concat((message.Fids ?? []).Select(x => CopyMulticastMessage(message, null, x)));

    return Send(messages.ToList(), test);
  }

  /// <summary>
  /// Send messages to FCM
  /// </summary>
  /// <param name="messages"></param>
  /// <param name="test"></param>
  /// <returns>
  /// FCM response<br/>
  /// NULL if message not sent
  /// </returns>
  public virtual async Task<List<SendResponse>> Send(List<Message> messages, bool test = false)
  {
    var results = new List<SendResponse>();

    if (!messages.Any()) return results;

    try
    {
      var id = messages.GetHashCode();

      messages.ForEach(x =>
      {
        x.Topic = CheckTopic(x.Topic);
        x.Condition = CheckCondition(x.Condition);
      });

      logger.LogInformation("Id: {id}. Sending {count} messages", id, messages.Count);

      for (var i = 0; i < messages.Count; i += MessageBatchSize)
      {
        var batch = messages.Skip(i).Take(MessageBatchSize);
        var response = await FirebaseMessaging.DefaultInstance.SendEachAsync(batch, test);

        ProcessResults(response, id, [.. batch.Select(x => x.Token ?? x.Fid ?? x.Topic ?? x.Condition)], results);
      }

      return results;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "FcmService exception");

      return results;
    }
  }
  #endregion

  #region Configs
  /// <summary>
  /// Create AndroidConfig for FCM
  /// </summary>
  /// <param name="analyticsLabel"> Label associated with the message's analytics data.</param>
  /// <returns></returns>
  public AndroidConfig AndroidConfig(string analyticsLabel) => new() { FcmOptions = new AndroidFcmOptions { AnalyticsLabel = analyticsLabel } };

  /// <summary>
  /// Create ApnsConfig for FCM
  /// </summary>
  /// <param name="title"></param>
  /// <param name="subtitle"></param>
  /// <param name="body"></param>
  /// <param name="contentAvailable"></param>
  /// <param name="badge"> The badge to be displayed with the notification.</param>
  /// <param name="analyticsLabel"> Label associated with the message's analytics data.</param>
  /// <returns>Return APN message</returns>
  public ApnsConfig ApnsConfig(string title, string subtitle, string body, string analyticsLabel, bool contentAvailable = false, int? badge = null)
  {
    var apns = new ApnsConfig
    {
      Aps = new Aps { MutableContent = true, ContentAvailable = contentAvailable, Sound = "default", Badge = badge },
      FcmOptions = new ApnsFcmOptions { AnalyticsLabel = analyticsLabel }
    };

    if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(subtitle) || !string.IsNullOrEmpty(body))
      apns.Aps.Alert = new ApsAlert { Title = title, Subtitle = subtitle, Body = body };

    return apns;
  }
  #endregion

  #region Topic management
  /// <summary>
  /// Subscribe tokens to topic
  /// </summary>
  /// <param name="topic"></param>
  /// <param name="tokens"></param>
  /// <returns></returns>
  public virtual Task<List<TopicManagementResponse>> Subscribe(string topic, params string[] tokens) => TopicManagement(topic, true, tokens);

  /// <summary>
  /// Unsubscribe tokens to topic
  /// </summary>
  /// <param name="topic"></param>
  /// <param name="tokens"></param>
  /// <returns></returns>
  public virtual Task<List<TopicManagementResponse>> Unsubscribe(string topic, params string[] tokens) => TopicManagement(topic, false, tokens);

  private async Task<List<TopicManagementResponse>> TopicManagement(string topic, bool subscribe, string[] tokens)
  {
    var results = new List<TopicManagementResponse>();

    if (string.IsNullOrEmpty(topic) || !tokens.Any()) return results;

    try
    {
      topic = CheckTopic(topic);

      for (var i = 0; i < tokens.Length; i += TopicBatchSize)
      {
        var batch = tokens.Skip(i).Take(TopicBatchSize).ToList();

        var response = subscribe ? await FirebaseMessaging.DefaultInstance.SubscribeToTopicAsync(batch, topic) :
                                   await FirebaseMessaging.DefaultInstance.UnsubscribeFromTopicAsync(batch, topic);

        if (response != null) results.Add(response);
      }

      if (tokens.Length > 1)
        logger.LogInformation("Topic {topic}: subscribe - {subscribe}, success - {success}, error - {error}", topic, subscribe, results.Sum(x => x.SuccessCount), results.Sum(x => x.FailureCount));

      return results;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "FcmService exception");

      return results;
    }
  }
  #endregion

  #region Private
  private string? CheckTopic(string? topic)
  {
    return !string.IsNullOrEmpty(topic) && !env.IsProduction() && !topic.StartsWith(TopicDevPrefix)
      ? TopicDevPrefix + topic
      : topic;
  }

  private string? CheckCondition(string? condition)
  {
    return !string.IsNullOrEmpty(condition) && !env.IsProduction() && !condition.Contains(TopicDevPrefix)
      ? TopicRegex().Replace(condition, $"'{TopicDevPrefix}${{topic}}'")
      : condition;
  }

  private void ProcessResults(BatchResponse response, int id, IReadOnlyList<string?> tokens, List<SendResponse> results)
  {
    if (response?.Responses?.Any() != true) return;

    results.AddRange(response.Responses);

    var processCount = Math.Min(tokens.Count, response.Responses.Count);

    for (var i = 0; i < processCount; i++)
      logger.LogInformation("Id: {id}, Token: {token}, MessageId: {messageId}, Error: {error}", id, tokens[i], response.Responses[i].MessageId, response.Responses[i].Exception);
  }

  private static Message CopyMulticastMessage(MulticastMessage message, string? token, string? fid)
  {
    return new Message
    {
      Android = message.Android,
      Apns = message.Apns,
      Data = message.Data,
      Notification = message.Notification,
      Webpush = message.Webpush,
      Token = token,
      Fid = fid
    };
  }

  [GeneratedRegex(@"'(?<topic>.*?)'")]
  private static partial Regex TopicRegex();
  #endregion
}
