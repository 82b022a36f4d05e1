/*
 * Posts one SMS as a form-encoded request carrying the login and password as fields, then judges
 * the XML reply. An empty reply fails at once. Otherwise the reply is parsed and needs at least
 * one result/sms element and no errors/error element under the root. A parse error, an empty
 * result or any error element logs the raw response and returns false. LogErrors writes the phone,
 * the response and any exception as a single log entry.
 */
using System.Xml.Linq;
using System.Xml.XPath;

using FENVOZO.Analyzers;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

[DiGenerate]
public class QtelecomService(IOptions<QtelecomOptions> options,
    ILogger<QtelecomService> logger,
    IRequestService requestService) : ISmsService
{
    public const string Url = "https://service.qtelecom.ru/public/http/";
    
    public async Task<bool> SendAsync(string phone, string text)
    {
        // Only spaces are trimmed from the phone here, so a leading "+" is sent as it is.
        var request = new ApiRequest(Url)
        {
            Method = "POST",
            ContentType = "application/x-www-form-urlencoded",
            Params = new
            {
                login = options.Value.QtelecomLogin,
                password = options.Value.QtelecomPassword,  
                cmd = "none",  
                action = "post_sms",
                sender = options.Value.QtelecomSender,
                phone = phone.Trim(' '),
                text,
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
            var resDoc = XDocument.Parse(res);
            // The XPath is relative to the root element, and a missing root yields an empty
            // sequence instead of null.
            var sms = resDoc.Root?.XPathSelectElements("result/sms") ?? [];
            var error = resDoc.Root?.XPathSelectElements("errors/error") ?? [];
            if (!sms.Any() || error.Any())
            {
                LogErrors(phone, res);
                return false;
            }
        }
        catch (Exception ex)
        {
            // XDocument.Parse throws on a reply that is not well-formed XML; that is logged with
            // the raw text and treated as a failure.
            LogErrors(phone, res, ex);
            return false;
        }

        return true;
    }
    
    private void LogErrors(string phone, string response, Exception? ex = null)
    {
        logger.LogError("Error sending SMS through Qtelecom.Ru. Phone Number: {phone}{newLine}{response}{newLine}{exception}",
            phone, Environment.NewLine, response, Environment.NewLine, ex);
    }
}
