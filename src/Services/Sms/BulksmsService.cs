/*
 * Sends one SMS by encoding the text as big-endian UTF-16 hex and posting it, with credentials,
 * sender and phone, as form fields through IRequestService. The reply is split on the Separators
 * strings; success needs at least two parts, the first of which parses to zero. Every failure is
 * logged with the phone, the raw reply and either an error description or the request's exception,
 * and returns false.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using FENVOZO.Models;

namespace FENVOZO.Infrastructure.Services.Sms;

[DiGenerate]
public class BulksmsService(
    IOptions<BulksmsOptions> options,
    ILogger<BulksmsService> logger,
    IRequestService requestService) : ISmsService
{
    public const string Url = "https://api-legacy2.bulksms.com/eapi/submission/send_sms/2/2.0";

    // ReSharper disable once StringLiteralTypo
    private static readonly string[] Separators = ["|", "\\\\n"];

    public async Task<bool> SendAsync(string phone, string text)
    {
        // Encoding.Unicode is little-endian UTF-16, so swapping each byte pair gives big-endian;
        // e.g. 'A' is 41 00, becomes 00 41 and then hex "0041".
        var bytes = System.Text.Encoding.Unicode.GetBytes(text);
        for (var i = 0; i < bytes.Length / 2; i++)
            (bytes[i * 2], bytes[i * 2 + 1]) = (bytes[i * 2 + 1], bytes[i * 2]);
        var msg = Convert.ToHexString(bytes);
        var request = new ApiRequest(Url)
        {
            Method = "POST",
            ContentType = "application/x-www-form-urlencoded",
            Params = new
            {
                Username = options.Value.BulksmsLogin,
                Password = options.Value.BulksmsPassword,
                Source = options.Value.BulksmsSender,
                Destination = phone.Trim(' '),
                MessageType = "16bit",
                Message = msg
            }
        };
        var response = await requestService.Run<string>(request);
        if (string.IsNullOrEmpty(response))
        {
            LogErrors(phone, response!, null, request.Exception);
            return false;
        }

        var respAttrs = response.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two non-empty parts is a failure even if the first is zero, e.g. a bare "0".
        if (respAttrs is not { Length: >= 2 })
        {
            LogErrors(phone, response, null);
            return false;
        }

        // A non-numeric first part gives an unknown-error text, and a nonzero code is reported
        // with the second part; e.g. "0|ok" leaves error null, while "23|bad" logs code 23 with
        // text 'bad'.
        var error = !int.TryParse(respAttrs[0], out var code)
            ? $"unknown error, data: '{response}'"
            : code != 0 ? $"code: {code}, text: '{respAttrs[1]}'" : null;

        if (!string.IsNullOrEmpty(error))
        {
            LogErrors(phone, response, error);
            return false;
        }

        return true;
    }

    private void LogErrors(string? phone, string response, string? errorData = null, Exception? ex = null)
        => logger.LogError(
            "Error sending SMS through Bulksms.Com. Phone Number: {phone}{newLine}{response}{newLine}Error info: {errorData}{newLine}{exception}",
            phone, Environment.NewLine, response, Environment.NewLine, errorData, Environment.NewLine, ex);
}
