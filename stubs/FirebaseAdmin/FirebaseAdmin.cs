// Stand-in for the FirebaseAdmin package (the served 3.4.0 lacks Message.Fid and MulticastMessage.Fids):
// the types and members that FcmService calls, over a plain in-process stand-in of the FCM service
// that checks each message's target and numbers the messages it accepts. Nothing is delivered.
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin
{
    public class AppOptions
    {
        public GoogleCredential? Credential { get; set; }
    }

    public class FirebaseApp
    {
        private FirebaseApp(AppOptions options) => Options = options;

        public static FirebaseApp? DefaultInstance { get; private set; }

        public AppOptions Options { get; }

        /// <summary>The project id of the service-account credential.</summary>
        public string? ProjectId => (Options.Credential?.UnderlyingCredential as ServiceAccountCredential)?.ProjectId;

        public static FirebaseApp Create(AppOptions options)
        {
            if (DefaultInstance != null)
                throw new ArgumentException("The default FirebaseApp already exists.");
            return DefaultInstance = new FirebaseApp(options);
        }
    }
}

namespace FirebaseAdmin.Messaging
{
    public class Message
    {
        public string? Token { get; set; }
        public string? Fid { get; set; }
        public string? Topic { get; set; }
        public string? Condition { get; set; }
        public IReadOnlyDictionary<string, string>? Data { get; set; }
        public Notification? Notification { get; set; }
        public AndroidConfig? Android { get; set; }
        public ApnsConfig? Apns { get; set; }
        public WebpushConfig? Webpush { get; set; }
    }

    public class MulticastMessage
    {
        public IReadOnlyList<string>? Tokens { get; set; }
        public IReadOnlyList<string>? Fids { get; set; }
        public IReadOnlyDictionary<string, string>? Data { get; set; }
        public Notification? Notification { get; set; }
        public AndroidConfig? Android { get; set; }
        public ApnsConfig? Apns { get; set; }
        public WebpushConfig? Webpush { get; set; }
    }

    public class Notification
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
    }

    public class WebpushConfig;

    public class AndroidConfig
    {
        public AndroidFcmOptions? FcmOptions { get; set; }
    }

    public class AndroidFcmOptions
    {
        public string? AnalyticsLabel { get; set; }
    }

    public class ApnsConfig
    {
        public Aps? Aps { get; set; }
        public ApnsFcmOptions? FcmOptions { get; set; }
    }

    public class ApnsFcmOptions
    {
        public string? AnalyticsLabel { get; set; }
    }

    public class Aps
    {
        public ApsAlert? Alert { get; set; }
        public int? Badge { get; set; }
        public string? Sound { get; set; }
        public bool ContentAvailable { get; set; }
        public bool MutableContent { get; set; }
    }

    public class ApsAlert
    {
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Body { get; set; }
    }

    public class SendResponse
    {
        public string? MessageId { get; init; }
        public Exception? Exception { get; init; }
        public bool IsSuccess => MessageId != null;
    }

    public class BatchResponse(IReadOnlyList<SendResponse> responses)
    {
        public IReadOnlyList<SendResponse> Responses { get; } = responses;
    }

    public class TopicManagementResponse(int successCount, int failureCount)
    {
        public int SuccessCount { get; } = successCount;
        public int FailureCount { get; } = failureCount;
    }

    public class FirebaseMessaging
    {
        private static FirebaseMessaging? _instance;
        private readonly FirebaseApp _app;
        private int _count;

        private FirebaseMessaging(FirebaseApp app) => _app = app;

        public static FirebaseMessaging DefaultInstance => FirebaseApp.DefaultInstance is { } app
            ? _instance ??= new FirebaseMessaging(app)
            : throw new InvalidOperationException("The default FirebaseApp does not exist.");

        /// <summary>Topic subscriptions: topic to tokens.</summary>
        public Dictionary<string, HashSet<string>> Topics { get; } = [];

        /// <summary>The messages accepted, by id; with dryRun a message is checked and not kept.</summary>
        public Dictionary<string, Message> Sent { get; } = [];

        public Task<string> SendAsync(Message message, bool dryRun = false)
        {
            var targets = new[] { message.Token, message.Fid, message.Topic, message.Condition }.Count(x => !string.IsNullOrEmpty(x));
            if (targets != 1)
                throw new ArgumentException("Exactly one of Token, Fid, Topic or Condition is required.");

            // The real client returns the id that the FCM service assigns. Here the id is built
            // from ProjectId and a counter that dry runs also advance, so the ids kept in Sent can
            // skip numbers.
            var id = $"projects/{_app.ProjectId}/messages/{Interlocked.Increment(ref _count)}";
            if (!dryRun)
                lock (Sent) Sent[id] = message;
            return Task.FromResult(id);
        }

        public async Task<BatchResponse> SendEachAsync(IEnumerable<Message> messages, bool dryRun = false)
        {
            var responses = new List<SendResponse>();
            foreach (var message in messages)
            {
                try
                {
                    responses.Add(new SendResponse { MessageId = await SendAsync(message, dryRun) });
                }
                catch (ArgumentException ex)
                {
                    responses.Add(new SendResponse { Exception = ex });
                }
            }
            return new BatchResponse(responses);
        }

        public Task<TopicManagementResponse> SubscribeToTopicAsync(IReadOnlyList<string> tokens, string topic)
            => ManageTopic(tokens, topic, true);

        public Task<TopicManagementResponse> UnsubscribeFromTopicAsync(IReadOnlyList<string> tokens, string topic)
            => ManageTopic(tokens, topic, false);

        /// <summary>
        /// The real client sends the tokens to the FCM topic management service. Here subscriptions
        /// only change the in-memory Topics, and null or empty tokens are counted as failures.
        /// </summary>
        private Task<TopicManagementResponse> ManageTopic(IReadOnlyList<string> tokens, string topic, bool subscribe)
        {
            lock (Topics)
            {
                var members = Topics.TryGetValue(topic, out var set) ? set : Topics[topic] = [];
                var valid = tokens.Where(x => !string.IsNullOrEmpty(x)).ToList();
                foreach (var token in valid)
                    _ = subscribe ? members.Add(token) : members.Remove(token);
                return Task.FromResult(new TopicManagementResponse(valid.Count, tokens.Count - valid.Count));
            }
        }
    }
}
