/*
 * Sends one SMS by posting credentials, sender, the phone and the text as form fields through
 * IRequestService, then reads the XML reply. Success requires a reply that parses, has at least
 * one result/sms element under the root and no errors/error element. Every other outcome is logged
 * with the phone, the raw reply and any exception, and returns false.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using FENVOZO.Models;

namespace FENVOZO.Infrastructure.Services.Sms;

[DiGenerate]
public class BeelineService(
    IOptions<BeelineOptions> options,
    ILogger<BeelineService> logger,
    IRequestService requestService) : ISmsService
{
    public const string Url = "https://a2p-sms-https.beeline.ru/proto/http/";

    public async Task<bool> SendAsync(string phone, string text)
    {
        // Field names come from the anonymous type's property names; a null sender is left out of
        // the body, since the form serializer skips null values, and only spaces are trimmed from
        // the phone.
        var request = new ApiRequest(Url)
        {
            Method = "POST",
            ContentType = "application/x-www-form-urlencoded",
            Params = new
            {
                UserName = options.Value.BeelineLogin,
                UserPassword = options.Value.BeelinePassword,
                Command = "none",
                Operation = "post_sms",
                SourceAddress = options.Value.BeelineSender,
                DestinationAddress = phone.Trim(' '),
                Data = text
            }
        };
        var response = await requestService.Run<string>(request);
        // An empty reply includes a failed request, whose exception Run stored on the request
        // object.
        if (string.IsNullOrEmpty(response))
        {
            LogErrors(phone, response!, request.Exception);
            return false;
        }

        try
        {
            var xDoc = XDocument.Parse(response);
            var elems = xDoc.Root?.XPathSelectElements("result/sms") ?? [];
            var errors = xDoc.Root?.XPathSelectElements("errors/error") ?? [];
            if (!elems.Any() || errors.Any())
            {
                LogErrors(phone, response);
                return false;
            }
        }
        catch (Exception ex)
        {
            LogErrors(phone, response, ex);
            return false;
        }

        return true;
    }

    private void LogErrors(string? phone, string response, Exception? ex = null)
        => logger.LogError(
            "Error sending SMS through Beeline. Phone Number: {phone}{newLine}{response}{newLine}{exception}",
            phone, Environment.NewLine, response, Environment.NewLine, ex);
}
