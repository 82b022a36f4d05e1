/*
 * Sends one SMS through an HTTP messaging API using Basic authentication built from the configured
 * login and password. The body puts the text under content, a one-item recipient list holding the
 * trimmed number, and the sender address under options. Success needs a zero code and at least one
 * message result. Any other reply, including a null one, is logged with its code, message and the
 * request's exception, and the method returns false.
 */
using System.Text;

using FENVOZO.Analyzers;

using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

using Newtonsoft.Json;

namespace FENVOZO.Infrastructure.Services.Sms;

/// <summary>
/// https://developers.mts.ru/apibank/documentation/6b98ab5e-fb81-43db-895c-4ec1fef1ff7c 
/// </summary>
[DiGenerate]
public class MtsService(IOptions<MtsOptions> options,
    ILogger<MtsService> logger,
    IRequestService requestService) : ISmsService
{
    public const string Url = "https://omnichannel.mts.ru/http-api/v1/messages";

    private class SendResult
    {
        public List<MessageResult> Messages { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// A zero code with an empty or absent messages list still counts as a failure.
        /// </summary>
        public bool IsSuccess() => Code == 0 && Messages?.Any() == true;
    }
    
    private class MessageResult
    {
        /// <summary>
        /// Maps the snake_case internal_id JSON field onto this property through Newtonsoft.
        /// </summary>
        [JsonProperty("internal_id")]
        public string InternalId { get; set; }

        public string Msisdn { get; set; }
    }
    
    public async Task<bool> SendAsync(string phone, string text)
    {
        phone = phone.Trim('+', ' ');
        // Basic credentials are base64 of "login:password"; for example "a" and "b" give "a:b",
        // which encodes to "YTpi".
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.Value.Login}:{options.Value.Password}"));
        
        var request = new ApiRequest(Url)
        {
            Headers = new Dictionary<string, string>
            {
                { HeaderNames.Authorization, $"Basic {credentials}" }
            },
            Params = new
            {
                messages = new List<object>
                {
                    new
                    {
                        // The anonymous member takes the variable's name, so this serializes as
                        // {"text": ...}.
                        content = new { text },
                        recipient = new List<object>
                        {
                            new { msisdn = phone }
                        }
                    }
                },
                options = new
                {
                    from = new { sms_address = options.Value.Sender }
                }
            }
        };

        var res = await requestService.Run<SendResult>(request);
        if (res?.IsSuccess() == true)
        {
            return true;
        }
        
        logger.LogError(
            "Error sending SMS through Mts: phone - {phone}, code - {code}, message - {message}, exception - {exception}",
            phone, res?.Code, res?.Message, request.Exception);
            
        return false;
    }
}
