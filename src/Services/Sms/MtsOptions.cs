/*
 * Login and password are required and are checked by the generated validator; Sender has no
 * default, so it may be null.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

public class MtsOptions
{
    public string Sender { get; set; }
    [Required]
    public string Login { get; set; } = string.Empty;
    [Required]
    public string Password { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class MtsOptionsValidator : IValidateOptions<MtsOptions>
{
}
