/*
 * Sends SMS and reads account and sender data through a JSON HTTP API. Every call goes through
 * Request, which joins the action to the shared Host and adds the configured API key as a header.
 * SendAsync posts one message under a new GUID and returns true only when the reply code is "ok".
 * On any other outcome it logs the phone, code, id and the request's exception, and returns false.
 * AccountAsync and SubjectAsync return the raw reply text.
 */
using FENVOZO.Analyzers;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms
{
    /// <summary>
    /// https://docs.edna.io/reference/overview
    /// </summary>
    [DiGenerate]
    public class MfmsService(IOptions<MfmsOptions> options,
        ILogger<MfmsService> logger,
        IRequestService requestService) : ISmsService
    {
        private class SendResult
        {
            public Guid Id { get; set; }
            public string Code { get; set; }

            /// <summary>
            /// The comparison is case-sensitive, so a code of "OK" counts as a failure.
            /// </summary>
            public bool IsSuccess() => Code == "ok";
        }
        
        public const string Host = "https://app.edna.ru/api/old/";

        /// <summary>
        /// Gets account status (https://docs.edna.io/edna-api-reference/048cfb040e820-gets-account-status)
        /// </summary>
        public Task<string> AccountAsync()
        {
            var request = Request("account", "GET");
            return requestService.Run<string>(request);
        }

        /// <summary>
        /// Gets subject phone number (https://docs.edna.io/edna-api-reference/69e04fb04c26b-gets-subject-sms-number)
        /// </summary>
        public Task<string> SubjectAsync()
        {
            var request = Request("smsSubject", "GET");
            return requestService.Run<string>(request);
        }
        
        public async Task<bool> SendAsync(string phone, string text)
        {
            // Trim only strips the ends: "+7 900 123 " becomes "7 900 123", and the inner spaces
            // stay.
            phone = phone.Trim('+', ' ');
            var request = Request("smsOutMessage", "POST", new
            {
                id = Guid.NewGuid(),
                subject = options.Value.MfmsSender,
                destination = phone,
                channel = "text", 
                content = text,
            });

            var res = await requestService.Run<SendResult>(request);
            // A null reply makes the comparison null == true, which is false, so it falls through
            // to the error log.
            if (res?.IsSuccess() == true)
            {
                return true;
            }
            
            logger.LogError(
                "Error sending SMS through mfms.ru: phone - {phone}, code - {code}, id - {id}, exception - {exception}",
                phone, res?.Code, res?.Id, request.Exception);
            
            return false;
        }
        
        /// <summary>
        /// The GET actions call this without params, so only POST sends carry a body object.
        /// </summary>
        private ApiRequest Request(string action, string method, object? @params = null)
        {
            return new ApiRequest(Host + action)
            {
                Method = method,
                Headers = new Dictionary<string, string>
                {
                    { "X-API-KEY", options.Value.MfmsApiKey },
                },
                Params = @params
            };
        }
    }
}
