/*
 * The API key is required and is checked by the generated validator; SmsRuSender has no default
 * and may be null.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

public class SmsRuOptions
{
    public string SmsRuSender { get; set; }
    [Required]
    public string SmsRuApiKey { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class SmsRuOptionsValidator : IValidateOptions<SmsRuOptions>
{
}
