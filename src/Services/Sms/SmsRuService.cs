/*
 * Sends one SMS as a form-encoded POST carrying the API key, the trimmed number, the sender and
 * the text. Success is decided only from the start of the plain-text reply. Any other reply,
 * including an empty one, is logged along with the request's exception, and the method returns
 * false.
 */
using FENVOZO.Analyzers;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms
{
    /// <summary>
    /// https://sms.ru/api/
    /// </summary>
    [DiGenerate]
    public class SmsRuService(IOptions<SmsRuOptions> options,
        ILogger<SmsRuService> logger,
        IRequestService requestService) : ISmsService
    {
        public const string Url = "https://sms.ru/sms/send";
        
        public async Task<bool> SendAsync(string phone, string text)
        {
            var request = new ApiRequest(Url)
            {
                Method = "POST",
                ContentType = "application/x-www-form-urlencoded",
                Params = new
                {
                    api_id = options.Value.SmsRuApiKey,
                    to = phone.Trim('+', ' '),
                    from = options.Value.SmsRuSender,
                    json = string.Empty,
                    msg = text
                }
            };
            var res = await requestService.Run<string>(request);
            // The reply must begin with "100"; for example "100\n..." passes, while "200..." or an
            // empty reply fails.
            if (string.IsNullOrEmpty(res) || !res.StartsWith("100"))
            {
                LogErrors(phone, res, request.Exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The response may be null here when the reply was empty.
        /// </summary>
        private void LogErrors(string phone, string response, Exception? ex = null)
        {
            logger.LogError("Error sending SMS through Sms.Ru. Phone Number: {phone}{newLine}{response}{newLine}{exception}",
                phone, Environment.NewLine, response, Environment.NewLine, ex);
        }
    }
}
