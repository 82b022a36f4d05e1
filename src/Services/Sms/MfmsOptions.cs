/*
 * Settings for the Mfms SMS client: the API key must be set and is checked by the generated
 * options validator, while the sender may stay null.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

public class MfmsOptions
{
    public string? MfmsSender { get; set; }
    [Required]
    public string MfmsApiKey { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class MfmsOptionsValidator : IValidateOptions<MfmsOptions>
{
}
