/*
 * Sends one SMS as a form-encoded POST with the login, password, trimmed phone, text and sender as
 * fields, then checks the XML reply. An empty reply is logged with the request's exception.
 * Otherwise the reply is parsed and the text of the root's code child must be exactly "0". A
 * missing element, any other code or a parse exception logs the raw response and returns false.
 * LogErrors writes the phone, the response and any exception as a single entry.
 */
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;

using FENVOZO.Analyzers;

using Microsoft.Extensions.Options;


namespace FENVOZO.Infrastructure.Services.Sms
{
    /// <summary>
    /// https://smstraffic.ru/multi.xml
    /// </summary>
    [DiGenerate]
    public class SmsTrafficService(IOptions<SmsTrafficOptions> options,
        ILogger<SmsTrafficService> logger,
        IRequestService requestService) : ISmsService
    {
        public const string Url = "https://api.smstraffic.ru/multi.php";
        
        public async Task<bool> SendAsync(string phone, string text)
        {
            var request = new ApiRequest(Url)
            {
                Method = "POST",
                ContentType = "application/x-www-form-urlencoded",
                Params = new
                {
                    login = options.Value.SmsTrafficLogin,
                    password = options.Value.SmsTrafficPassword,
                    phones = phone.Trim('+', ' '),
                    message = text,
                    rus = 5,
                    sender = options.Value.SmsTrafficSender
                }
            };
            var res = await requestService.Run<string>(request);
            if (string.IsNullOrEmpty(res))
            {
                LogErrors(phone, res, request.Exception);
                return false;
            }
            
            try
            {
                // A missing root or code element gives null here, which does not equal "0" and so
                // counts as a failure.
                var codeElement = XDocument.Parse(res).Root?.XPathSelectElement("code");
                if (codeElement?.Value != "0")
                {
                    LogErrors(phone, res);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // XDocument.Parse throws on a reply that is not well-formed XML; that is logged
                // with the raw text and treated as a failure.
                LogErrors(phone, res, ex);
                return false;
            }

            return true;
        }

        private void LogErrors(string phone, string response, Exception? ex = null)
        {
            logger.LogError("Error sending SMS through smstraffic.ru. Phone Number: {phone}{newLine}{response}{newLine}{exception}",
                phone, Environment.NewLine, response, Environment.NewLine, ex);
        }
    }
}
